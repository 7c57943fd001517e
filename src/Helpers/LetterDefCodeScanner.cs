using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace RimWorldRemoteStoryteller.Helpers;

/// <summary>
/// Finds the letter that an incident's worker sends in its own code, for incidents whose def names none.
/// </summary>
static class LetterDefCodeScanner
{
    private static readonly Dictionary<IncidentDef, LetterDef> Letters = new();

    public static void ScanAll()
    {
        Letters.Clear();
        foreach (var incident in DefDatabase<IncidentDef>.AllDefs)
        {
            var method = AccessTools.Method(incident.workerClass, "TryExecuteWorker");
            if (method == null || method.IsAbstract)
                continue;

            // The first LetterDef that the worker loads from a LetterDefOf field.
            var field = PatchProcessor.GetOriginalInstructions(method)
                .Select(i => i.operand).OfType<FieldInfo>()
                .FirstOrDefault(f => f.DeclaringType == typeof(LetterDefOf));
            if (field?.GetValue(null) is LetterDef letter)
                Letters[incident] = letter;
        }
        ModLogger.Message("Found letters in the code of {0} incident workers", Letters.Count);
    }

    public static LetterDef? GetLetterDef(IncidentDef incident) => Letters.TryGetValue(incident, out var letter) ? letter : null;
}
