/*
 * Per-game controller for the remote storyteller. It saves the enabled flag, reloads every target
 * tracker and the shared IncidentTracker when the storyteller or world changes, and pushes
 * periodic updates to GameStateManager. Remote fire requests are queued by FireIncident, run later
 * from GameComponentTick, and reported back by request id. Nothing reloads or updates until
 * OnWorldLoaded has run OnStorytellerChanged with initializing set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.Sound;
using RimWorld;
using RimWorldRemoteStoryteller.Models;
using RimWorldRemoteStoryteller.Helpers;

namespace RimWorldRemoteStoryteller.Components
{
    public class RemoteStorytellerGameComponent : Verse.GameComponent, IDisposable
    {
        public bool Enabled => _enabled;
        private bool _enabled;

        public Helpers.IncidentTracker IncidentTracker { get; } = new Helpers.IncidentTracker();

        /// <summary>
        /// Holds request and incident ids until the game tick drains them; the concurrent queue
        /// allows enqueueing from any thread.
        /// </summary>
        private readonly ConcurrentQueue<(int reqId, string incidentId)> _incidentFireQueue = new();

        public RemoteStorytellerGameComponent(Game game)
        {
            // Dispose removes this subscription again, so a later game doesn't call into this
            // instance.
            RemoteStorytellerMod.Instance.GameQuit += Dispose;
        }

        public void SetEnabled(bool enabled)
        {
            if (_enabled == enabled)
                return;

            _enabled = enabled;
            GameStateManager.OnModSettingsChanged();

            // At the main menu there is no game to reload, so only the settings notification is
            // sent.
            if (Current.ProgramState == ProgramState.Entry)
                return;

            if (_enabled)
            {
                Reload();
            }
            else
            {
                GameStateManager.OnRemoteStorytellerReloaded();
            }
        }

        public void OnWorldLoaded()
        {
            OnStorytellerChanged(true);
        }

        public void OnWorldStateChanged()
        {
            if (!_initialized)
                return;

            Reload();
        }

        public override void GameComponentTick()
        {
            if (Find.TickManager.TicksGame % 10 != 0 && _incidentFireQueue.Count > 0)
            {
                while (_incidentFireQueue.TryDequeue(out var info))
                {
                    FireIncidentInternal(info.reqId, info.incidentId);
                }
            }

            // Besides explicit reloads, listeners get an update once every 1000 ticks.
            if (Find.TickManager.TicksGame % 1000 != 0)
                return;

            Update();
        }

        private bool _initialized = false;

        public void OnStorytellerChanged(bool initializing = false)
        {
            ModLogger.Message("Reading Storyteller data");

            StorytellerReader.ReadComps();
            StorytellerReader.GetUniqueIncidents();
            
            // Comp data is always re-read, but trackers reload only once initialized or while
            // initializing; the flag is set after that first Reload, so its Update call still
            // returns early.
            if (_initialized || initializing)
                Reload();
            if (initializing)
                _initialized = true;
        }

        public void Reload()
        {
            ModLogger.Message("Reloading");

            foreach (var tracker in GetAllTrackers())
            {
                tracker.Reload();
            }
            IncidentTracker.Reload();
            GameStateManager.OnRemoteStorytellerReloaded();

            Update();
        }

        public void Update()
        {
            if (!_initialized)
                return;

            // The IncidentTracker is only updated while enabled, but listeners are notified either
            // way.
            if (Enabled)
            {
                IncidentTracker.Update();
            }

            GameStateManager.OnRemoteStorytellerUpdated();
        }

        public IEnumerable<IncidentTargetTracker> GetAllTrackers()
        {
            // The world's tracker always comes first, then one per map in Find.Maps order.
            yield return Find.World.GetIncidentTargetTracker();

            foreach (var map in Find.Maps)
            {
                yield return map.GetIncidentTargetTracker();
            }
        }

        public IncidentTargetTracker FindTracker(string targetId)
        {
            return GetAllTrackers().FirstOrDefault(t => t.Target.GetUniqueLoadID() == targetId);
        }

        public void FireIncident(int reqId, string incidentId)
        {
            // A disabled storyteller rejects the request at once; otherwise the result is reported
            // when the tick drains the queue.
            if (!Enabled)
            {
                GameStateManager.OnRequestComplete(reqId, false, "Not enabled");
                return;
            }

            _incidentFireQueue.Enqueue((reqId, incidentId));
        }

        private void FireIncidentInternal(int reqId, string incidentId)
        {
            ModLogger.Trace("FireIncident requested: {0}", incidentId);

            if (!IncidentTracker.TryGetIncident(incidentId, out var incident))
            {
                ModLogger.Warning("Fire incident request for unknown incident {0}", incidentId);
                GameStateManager.OnRequestComplete(reqId, false, "Unknown incident");
                return;
            }

            // Parameters come from the incident's own comp and target; only the worker's boolean
            // result decides success.
            var p = incident.Comp.Comp.GenerateParms(incident.IncidentDef.category, incident.Target);
            var result = incident.IncidentDef.Worker.TryExecute(p);
            if (result)
            {
                ModLogger.Message("Fired incident");
                GameStateManager.OnRequestComplete(reqId, true, null);
            }
            else
            {
                ModLogger.Warning("Unable to fire");
                GameStateManager.OnRequestComplete(reqId, false, "Execute failed");
            }
        }

        public override void ExposeData()
        {
            // Defaults to false; the last argument writes the value even when it equals the
            // default.
            Scribe_Values.Look(ref _enabled, "enabled", false, true);
            
        }


        public void Dispose()
        {
            ModLogger.Message("Disposing");
            RemoteStorytellerMod.Instance.GameQuit -= Dispose;
            // Clearing the flag makes Update and OnWorldStateChanged do nothing until
            // OnWorldLoaded runs again.
            _initialized = false;
            GameStateManager.OnRemoteStorytellerDisposed();
        }
    }
}
