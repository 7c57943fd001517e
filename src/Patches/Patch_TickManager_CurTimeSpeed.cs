/*
 * Postfix on the TickManager.CurTimeSpeed setter that sends the time state after every assignment,
 * including ones that leave the speed unchanged; exceptions are reported, not thrown.
 */
using System;
using HarmonyLib;
using RimWorld;
using Verse;

namespace RimWorldRemoteStoryteller.Patches
{
    [HarmonyPatch(typeof(TickManager))]
    [HarmonyPatch(nameof(TickManager.CurTimeSpeed), MethodType.Setter)]
    class Patch_TickManager_CurTimeSpeed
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
