using RimWorld;
using UnityEngine;
using Verse;

namespace RimWorldRemoteStoryteller.Helpers;

static class ShipDropChunkCompHelper
{
    private static readonly SimpleCurve MtbDaysByYearsPassed = new()
    {
        points = { new Vector2(0f, 20f), new Vector2(1f, 40f), new Vector2(2f, 80f), new Vector2(2.75f, 135f) }
    };

    /// <summary>
    /// The ship chunk comp's MTB in days: it grows with the years passed, which count as 2.75 once past 10.
    /// </summary>
    public static float ShipChunkDropMTBDays()
    {
        var yearsPassed = Find.TickManager.TicksGame / (float)GenDate.TicksPerYear;
        if (yearsPassed > 10f)
            yearsPassed = 2.75f;
        return MtbDaysByYearsPassed.Evaluate(yearsPassed);
    }
}
