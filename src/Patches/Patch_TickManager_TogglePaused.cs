/*
 * Postfix on TickManager.TogglePaused that sends the same time state as a speed change, so pausing
 * and unpausing both go out.
 */
using System;
using HarmonyLib;
using RimWorld;

namespace RimWorldRemoteStoryteller.Patches
{
    [HarmonyPatch(typeof(Verse.TickManager))]
    [HarmonyPatch("TogglePaused")]
    class Patch_TickManager_TogglePaused
    {
        static void Postfix()
        {
            try
            {
                GameStateManager.OnGameSpeedChanged();
            }
            catch (Exception e)
            {
                ModLogger.ReportException(e);
            }
        }
    }
}
