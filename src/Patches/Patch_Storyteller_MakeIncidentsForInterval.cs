/*
 * Prefix on Storyteller.MakeIncidentsForInterval that, while the remote storyteller is enabled,
 * narrows the target list to targets with no tracker or whose tracker enables the given comp. With
 * maps A and B, where B's tracker disables the comp, the method sees only A.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using RimWorldRemoteStoryteller.Helpers;
using Verse;

namespace RimWorldRemoteStoryteller.Patches
{
    [HarmonyPatch(typeof(Storyteller))]
    [HarmonyPatch("MakeIncidentsForInterval", new Type[]{typeof(StorytellerComp), typeof(List<IIncidentTarget>)})]
    class Patch_Storyteller_MakeIncidentsForInterval
    {
        // Reused for every call and cleared first, so the filtered list is valid only until the
        // next call.
        private static List<IIncidentTarget> _tmpTargets = new List<IIncidentTarget>();

        static void Prefix(StorytellerComp comp, ref List<IIncidentTarget> targets)
        {
            try
            {
                if(!(RemoteStorytellerMod.Instance.CurrentStoryteller?.Enabled ?? false)) return;

                _tmpTargets.Clear();
                foreach (var target in targets)
                {
                    var tracker = target.GetIncidentTargetTracker();
                    if (tracker == null || tracker.IsCompEnabledForStoryteller(comp))
                    {
                        _tmpTargets.Add(target);
                    }
                }
                
                // Rebinding the ref parameter changes the list the original method sees without
                // editing the caller's list; if an exception comes first, the original list stays.
                targets = _tmpTargets;
            }
            catch (Exception e)
            {
                ModLogger.ReportException(e);
            }
        }
    }
}
