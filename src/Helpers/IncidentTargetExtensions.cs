using RimWorld;
using RimWorld.Planet;
using RimWorldRemoteStoryteller.Components;
using Verse;

namespace RimWorldRemoteStoryteller.Helpers;

static class IncidentTargetExtensions
{
    /// <summary>
    /// The tracker of a map or of the world; null for any other target, such as a caravan.
    /// </summary>
    public static IncidentTargetTracker? GetIncidentTargetTracker(this IIncidentTarget target)
    {
        return target switch
        {
            Map map => map.GetComponent<IncidentTargetTrackerMapComponent>()?.Tracker,
            World world => world.GetComponent<IncidentTargetTrackerWorldComponent>()?.Tracker,
            _ => null
        };
    }
}
