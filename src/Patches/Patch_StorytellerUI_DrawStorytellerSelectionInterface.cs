/*
 * Transpiles the storyteller selection screen with two hooks. AddOptions is inserted at the branch
 * target that follows the Current.ProgramState check, and the DrawTexture call that draws the
 * large portrait is redirected to DrawPortrait. Each search throws ApplicationException when the
 * IL lacks the expected shape, failing the patch instead of injecting at a wrong spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RimWorld;
using RimWorldRemoteStoryteller.UI;
using UnityEngine;
using Verse;

namespace RimWorldRemoteStoryteller.Patches
{
    [HarmonyPatch(typeof(StorytellerUI))]
    [HarmonyPatch("DrawStorytellerSelectionInterface")]
    class Patch_StorytellerUI_DrawStorytellerSelectionInterface
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();

            InjectOptionsHook(code);
            InjectPortraitHook(code);
            
            return code;
        }

        private static void InjectOptionsHook(List<CodeInstruction> code)
        {
            var programStateGet = typeof(Current).GetProperty("ProgramState").GetGetMethod();
            
            int index = code.FindIndex(i => i.Calls(programStateGet));
            if (index == -1) throw new System.ApplicationException("Unable to find location of get_ProgramState()");

            // Searches the getter call and the four instructions after it for the first branch;
            // its operand is the label of the target instruction.
            CodeInstruction branch = code.Skip(index).Take(5).FirstOrDefault(i => i.Branches(out _));
            if (branch == null) throw new System.ApplicationException("Unable to find target label");
            
            index = code.FindIndex(i => i.labels.Contains((Label)branch.operand));
            if (index == -1) throw new System.ApplicationException("Unable to find target instruction");

            // Loads argument 4 of the patched method, which AddOptions receives as its
            // Listing_Standard.
            var loadArgIns = new CodeInstruction(OpCodes.Ldarg_S, (byte)4);
            var callIns = CodeInstruction.Call(Expression.Lambda<Action>(
                Expression.Call(null, typeof(StorytellerUIExtension).GetMethod("AddOptions", new[]{typeof(Listing_Standard)}), Expression.Constant(null, typeof(Listing_Standard)))));
            
            code.Insert(index, loadArgIns);
            code.Insert(index + 1, callIns);
            // Labels move from the old target to the inserted load so that jumps run the hook
            // first: if the target sat at 50, the load is now 50, the call 51 and the old target
            // 52, whose labels go to 50.
            loadArgIns.MoveLabelsFrom(code[index + 2]);
        }
        
        private static void InjectPortraitHook(List<CodeInstruction> code)
        {
            var field = typeof(StorytellerDef).GetField("portraitLargeTex");
            int index = code.FindIndex(i => i.LoadsField(field));
            if (index == -1) throw new System.ApplicationException("Unable to find location of portraitLargeTex load");

            // The texture load must be directly followed by GUI.DrawTexture(Rect, Texture2D), the
            // only call shape this redirect handles.
            if(!code[index + 1].Calls(typeof(GUI).GetMethod("DrawTexture", new[]{typeof(Rect), typeof(Texture2D)}))) throw new System.ApplicationException("Unable to find location of DrawTexture");
            

            // DrawPortrait has DrawTexture's parameter types, so replacing the call leaves the
            // stack as it was; only its MethodInfo is taken from this lambda.
            code[index + 1] = CodeInstruction.Call(Expression.Lambda<Action>(
                Expression.Call(null, typeof(StorytellerUIExtension).GetMethod("DrawPortrait", new[]{typeof(Rect), typeof(Texture2D)}), 
                    Expression.Constant(new Rect()), Expression.Constant(null, typeof(Texture2D)))));
        }
    }
}
