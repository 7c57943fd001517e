/*
 * Gives each map its own IncidentTargetTracker, created with the component, and forwards the map's
 * init, save/load and removal events to it.
 */
using Verse;

namespace RimWorldRemoteStoryteller.Components
{
    class IncidentTargetTrackerMapComponent : MapComponent
    {
        public IncidentTargetTracker Tracker { get; }

        public IncidentTargetTrackerMapComponent(Map map) : base(map)
        {
            Tracker = new IncidentTargetTracker(map);
        }

        public override void FinalizeInit()
        {
            Tracker.Init();
        }

        public override void ExposeData()
        {
            Tracker.ExposeData();
        }

        public override void MapRemoved()
        {
            Tracker.OnRemoved();
        }
    }
}
