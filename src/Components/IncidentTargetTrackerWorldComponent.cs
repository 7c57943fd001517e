/*
 * Gives the world its own IncidentTargetTracker and forwards the world's init and save/load events
 * to it; unlike the map version, it has no removal hook.
 */
using RimWorld.Planet;
using Verse;

namespace RimWorldRemoteStoryteller.Components
{
    public class IncidentTargetTrackerWorldComponent : WorldComponent
    {
        public IncidentTargetTracker Tracker { get; }

        public IncidentTargetTrackerWorldComponent(World world) : base(world)
        {
            Tracker = new IncidentTargetTracker(world);
        }

        public override void FinalizeInit()
        {
            Tracker.Init();
        }

        public override void ExposeData()
        {
            Tracker.ExposeData();
        }
    }
}
