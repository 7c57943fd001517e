/*
 * Keeps, for one incident target, the storyteller comp groups and incidents that can fire on it, a
 * per-comp log of recent fires and a predicted next fire tick for each group. Reload pulls fresh
 * group data from StorytellerReader. On the first call of a new game, Reload also seeds the log
 * from the target's story state; a loaded save supplies the log through ExposeData instead.
 * OnIncidentFired keeps the log and predictions current and notifies GameStateManager.
 */
using RimWorld;
using RimWorld.Planet;
using RimWorldRemoteStoryteller.Helpers;
using RimWorldRemoteStoryteller.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Verse;

namespace RimWorldRemoteStoryteller.Components
{
    public class IncidentTargetTracker
    {
        public IIncidentTarget Target { get; }

        /// <summary>
        /// Null until the first Reload; IncidentGroups and the private lookups read through it, so
        /// none of them may run before Reload.
        /// </summary>
        public IncidentTargetInfo TargetInfo { get; private set; } = null!;

        public IncidentGroupInfo[] IncidentGroups => TargetInfo.IncidentGroups!;

        public Dictionary<string, CompIncidentLogList> IncidentLog => _incidentLog;

        private bool _loaded = false;

        /// <summary>
        /// Keyed by comp id; each list holds at most ten entries, newest first.
        /// </summary>
        private Dictionary<string, CompIncidentLogList> _incidentLog = null!;

        public FireableIncidentInfo[] AllIncidents { get; private set; } = null!;

        public IncidentTargetTracker(IIncidentTarget target)
        {
            Target = target;
        }

        /// <summary>
        /// Requests a world state change, which reloads every tracker, this one included, once the
        /// game component is initialized.
        /// </summary>
        public void Init()
        {
            ModLogger.Message("Tracking {0}", Target.GetUniqueLoadID());

            Verse.Current.Game.GetComponent<RemoteStorytellerGameComponent>().OnWorldStateChanged();
        }

        public void OnRemoved()
        {
            Verse.Current.Game.GetComponent<RemoteStorytellerGameComponent>().OnWorldStateChanged();
        }

        public void Reload()
        {
            // Must come before SyncLastFired, which finds comp ids through the groups read here.
            TargetInfo = StorytellerReader.GetIncidentTargetInfo(Target)!;

            // Skipped after a save has been loaded, so the saved log is not replaced by the
            // one-entry-per-incident story state.
            if (!_loaded)
            {
                ModLogger.Trace("Syncing story state - {0}", Target.GetUniqueLoadID());

                _incidentLog = new();
                SyncLastFired();

                _loaded = true;
            }

            // Groups come fresh from each Reload, so LastFire here comes only from the story state
            // below, not from earlier OnIncidentFired calls.
            AllIncidents = IncidentGroups.SelectMany(g => g.Incidents).ToArray();

            foreach (var fireIncidentInfo in AllIncidents)
            {
                if (Target.StoryState.lastFireTicks.TryGetValue(fireIncidentInfo.IncidentDef, out var ticksSinceFire))
                    fireIncidentInfo.LastFire = ticksSinceFire;
            }

            foreach (var group in IncidentGroups)
            {
                group.NextFireTick = CalculateNextFireTick(group);
            }
        }

        public void OnIncidentFired(FiringIncident firingIncident)
        {
            // Groups are matched by comp instance; a fire from a comp with no group on this target
            // is only warned about and not logged.
            var group = IncidentGroups.FirstOrDefault(g => g.Comp.Comp == firingIncident.source);
            if (group == null)
            {
                ModLogger.Warning("Incident fired with untracked comp {0}", firingIncident.source.GetType().Name);
                return;
            }

            // Logged before the incident lookup, so the fire still counts for the comp's
            // prediction when the incident itself isn't tracked; in that case LastFire,
            // NextFireTick and the notification are skipped.
            AddToLog(group.Comp.Id, firingIncident.def, Find.TickManager.TicksGame);

            var incident = group.Incidents.FirstOrDefault(i => i.IncidentDef == firingIncident.def);
            if (incident == null)
            {
                ModLogger.Warning("Incident fired with untracked incident {0}", firingIncident.def.defName);
                return;
            }

            incident.LastFire = Find.TickManager.TicksGame;
            group.NextFireTick = CalculateNextFireTick(group);

            GameStateManager.OnTrackerChanged(this);
        }

        private void AddToLog(string compId, IncidentDef incidentDef, int ticks)
        {
            if (!_incidentLog.TryGetValue(compId, out var list))
            {
                list = new() { List = new() };
                _incidentLog[compId] = list;
            }

            // The newest entry goes to the front and the loop trims from the back, so an eleventh
            // entry drops the oldest.
            list.List.Insert(0, new() { Incident = incidentDef, Ticks = ticks });
            while (list.List.Count > 10)
            {
                list.List.RemoveAt(list.List.Count - 1);
            }
        }

        private int CalculateNextFireTick(IncidentGroupInfo group)
        {
            // A negative MTB, such as the -1 an on-off cycle comp reports when its accept fraction
            // is zero, yields -1.
            if (group.MtbDays < 0)
                return -1;
            
            if (!_incidentLog.TryGetValue(group.Comp.Id, out var list))
                return 0;

            if (list.List.Count == 0)
                return 0;

            var predictedTicks = new List<float>();

            // MTB in ticks
            var mtbTicks = group.MtbDays * GenDate.TicksPerDay;

            // Predict the next 3 occurances
            for (var i = 0; i < 3; i++)
            {
                if (i >= list.List.Count)
                    break;

                // Entry i is the i-th most recent fire, so it is pushed i+1 intervals ahead. With
                // MtbDays 2 (120000 ticks at 60000 per day) and logged ticks 500000, 400000,
                // 300000, the predictions are 620000, 640000 and 660000, which average to 640000.
                var predicted = list.List[i].Ticks + (i + 1) * mtbTicks;

                predictedTicks.Add(predicted);
            }

            // With fewer than three entries, fewer predictions are averaged; the float average is
            // truncated to an int.
            return (int)predictedTicks.Average();
        }

        private string? FindCompIdForIncident(IncidentDef incidentDef)
        {
            foreach (var group in IncidentGroups)
            {
                foreach (var incident in group.Incidents)
                {
                    // Matched by defName; an incident found in several groups is credited to the
                    // first group's comp.
                    if (incident.IncidentDef.defName == incidentDef.defName)
                        return group.Comp.Id;
                }
            }
            return null;
        }

        /// <summary>
        /// Story state only keeps the last fire per incident, so a fresh log gets at most one entry
        /// per incident. They are added oldest first, so the newest ends up at the front.
        /// </summary>
        private void SyncLastFired()
        {
            var st = Target.StoryState;
            foreach (var kvp in st.lastFireTicks.OrderBy(kvp => kvp.Value))
            {
                // Fires of incidents that belong to no group on this target are left out of the
                // log.
                var compId = FindCompIdForIncident(kvp.Key);

                if (compId == null)
                    continue;

                AddToLog(compId, kvp.Key, kvp.Value);
            }
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref _incidentLog, "incidentLog",
                LookMode.Value, LookMode.Deep);

            // In PostLoadInit the log came from the save, so marking it loaded keeps the first
            // Reload from reseeding it; a save without a log gets an empty one.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                _loaded = true;

                if (_incidentLog == null)
                {
                    _incidentLog = new();
                }
                else
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Loaded incident log:");
                    foreach (var kv in _incidentLog)
                    {
                        sb.AppendFormat("{0} {1}", kv.Key, kv.Value.List.Count);
                        sb.AppendLine();
                    }
                    ModLogger.Message(sb.ToString());
                }
            }
        }

        public bool IsCompEnabledForStoryteller(StorytellerComp comp)
        {
            var g = IncidentGroups.FirstOrDefault(g => g.Comp.Comp == comp);
            // Comps with no group here stay enabled; a grouped comp is enabled only while it isn't
            // remote controlled.
            if (g == null)
                return true;
            
            return !g.RemoteControlled;
        }
    }
}
