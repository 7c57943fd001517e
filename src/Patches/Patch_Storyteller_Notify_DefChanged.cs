/*
 * Postfix on Storyteller.Notify_DefChanged that calls OnStorytellerChanged(false) on the current
 * game's remote storyteller component when there is one; exceptions are reported rather than
 * thrown.
 */
using System;
using HarmonyLib;
using RimWorld;
using RimWorldRemoteStoryteller.Helpers;
using Verse;

namespace RimWorldRemoteStoryteller.Patches
{
    [HarmonyPatch(typeof(Storyteller))]
    [HarmonyPatch("Notify_DefChanged")]
    class Patch_Storyteller_Notify_DefChanged
    {
        static void Postfix()
        {
            try
            {
                RemoteStorytellerMod.Instance.CurrentStoryteller?.OnStorytellerChanged(false);
            }
            catch (Exception e)
            {
                ModLogger.ReportException(e);
            }
        }
    }
}
