/*
 * Postfix on StoryState.Notify_IncidentFired that passes each fired incident to the
 * incident-target tracker of its target. Incidents lacking parms, a target or a tracker are
 * ignored, and exceptions are reported instead of thrown.
 */
using System;
using HarmonyLib;
using RimWorld;
using RimWorldRemoteStoryteller.Helpers;
using Verse;

namespace RimWorldRemoteStoryteller.Patches
{
    [HarmonyPatch(typeof(StoryState))]
    [HarmonyPatch("Notify_IncidentFired")]
    class Patch_StoryState_Notify_IncidentFired
    {
        static void Postfix(FiringIncident fi)
        {
            try
            {
                var parms = fi.parms;
                if (parms == null) return;

                var target = parms.target;
                if (target == null) return;

                target.GetIncidentTargetTracker()?.OnIncidentFired(fi);
            }
            catch (Exception e)
            {
                ModLogger.ReportException(e);
            }
        }
    }
}
