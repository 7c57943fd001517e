/*
 * Transpiles LetterStack.ReceiveLetter so that the first call to Letter.Received becomes a call to
 * LetterReceived, which still calls Received and then reports the letter through GameStateManager.
 * Patching fails with an ApplicationException if no Received call is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace RimWorldRemoteStoryteller.Patches
{
    [HarmonyPatch(typeof(LetterStack))]
    [HarmonyPatch("ReceiveLetter", new Type[]{typeof(Letter), typeof(string), typeof(int), typeof(bool)})]
    class Patch_LetterStack
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();

            var recvMeth = typeof(Letter).GetMethod("Received");

            int index = code.FindIndex(i => i.Calls(recvMeth));
            if (index == -1) throw new ApplicationException("Unable to find location of Letter.Received()");
            
            var insMethod = typeof(Patch_LetterStack).GetMethod("LetterReceived", BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(Letter) }, null);
            var callExpression = Expression.Call(null, insMethod, Expression.Constant(null, typeof(Letter))); 
            // CodeInstruction.Call reads LetterReceived's MethodInfo from this lambda; the lambda
            // itself is never run.
            var callIns = CodeInstruction.Call(Expression.Lambda<Action>(callExpression));

            // Swapping in place keeps the IL stack intact, because the static method takes the
            // same Letter that the instance call consumed.
            code[index] = callIns;

            return code;
        }

        static void LetterReceived(Letter letter)
        {
            letter.Received();
            // Notification failures are reported rather than thrown, so ReceiveLetter carries on
            // after Received.
            try
            {
                GameStateManager.OnLetterReceived(letter);
            }
            catch (Exception e)
            {
                ModLogger.ReportException(e);
            }
        }
    }
}
