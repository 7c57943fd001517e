/*
 * Central static bridge between the game and a remote server. OnModLoaded wraps a
 * WebSocketConnectionHandler in a ModConnectionHandler, points it at the configured URL and starts
 * it. Harmony patches and mod callbacks then call the other On methods, which turn game events
 * into typed messages built by MessageFactory. Every connection change triggers a full resync.
 * UpdateRemoteControlled runs the other way, applying a remote request to tracker groups and
 * echoing each changed tracker back. Every sender except OnGameQuit dereferences _connection
 * directly, so OnModLoaded has to have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorldRemoteStoryteller.Components;
using RimWorldRemoteStoryteller.Models;
using RimWorldRemoteStoryteller.Net;
using RimWorldRemoteStoryteller.Net.Messages;
using Verse;

namespace RimWorldRemoteStoryteller
{
    static class GameStateManager
    {
        /// <summary>
        /// Set once by OnModLoaded and null until then.
        /// </summary>
        private static ModConnectionHandler _connection;

        public static ModConnectionHandler ConnectionHandler => _connection;
    
        public static void OnModLoaded()
        {
            ModLogger.Trace("OnModLoaded");
            
            // Start Message Handling
            _connection = new ModConnectionHandler(new WebSocketConnectionHandler());
            // ServerUrl reads a settings handle that RemoteStorytellerMod.DefsLoaded creates just
            // before calling this method.
            _connection.Connection.SetServerUrl(RemoteStorytellerMod.Instance.ServerUrl);
            // Subscribing before Start means a connection change raised once the connection starts
            // still reaches ConnectionChanged.
            _connection.ConnectionChanged += ConnectionChanged;
            _connection.Connection.Start();
        }

        /// <summary>
        /// On every connection change the full world, storyteller and target state is sent again, then
        /// the time state.
        /// </summary>
        private static void ConnectionChanged()
        {
            ModLogger.Message("Syncing game state");
            OnRemoteStorytellerReloaded();
            // This runs even without a loaded game, where OnRemoteStorytellerReloaded sends
            // nothing, so the time state is still sent.
            OnRemoteStorytellerUpdated();
        }

        public static void OnModSettingsChanged()
        {
            ModLogger.Trace("OnModSettingsChanged");
            
            // Reached from HugsLib settings changes and from SetPassword, so a password edit also
            // reapplies the URL and sends an init message.
            _connection.Connection.SetServerUrl(RemoteStorytellerMod.Instance.ServerUrl);
            _connection.SendInitMessage();
        }

        public static void OnGameQuit()
        {
            ModLogger.Trace("OnGameQuit");
            // Null-conditional because ApplicationQuit can run before DefsLoaded has created the
            // connection.
            _connection?.Connection.Stop();
        }

        /// <summary>
        /// Sends nothing when no game is loaded, since every message here needs the storyteller
        /// component.
        /// </summary>
        public static void OnRemoteStorytellerReloaded()
        {
            ModLogger.Trace("OnRemoteStorytellerReloaded");

            var storyteller = RemoteStorytellerMod.Instance.CurrentStoryteller;
            if (storyteller == null) return;

            _connection.SendMessage("world", MessageFactory.CreateWorldStateMessage());
            _connection.SendMessage("storyteller", MessageFactory.CreateStorytellerInfoMessage());
            // The full tracker list goes out here as targets; later single-tracker changes go as
            // targetUpdate through OnTrackerChanged.
            _connection.SendMessage("targets", MessageFactory.CreateStorytellerTargetsMessage(storyteller.GetAllTrackers()));
        }

        public static void OnRemoteStorytellerDisposed()
        {
            ModLogger.Trace("OnRemoteStorytellerDisposed");
            
            _connection.SendMessage("timeState", MessageFactory.CreateTimeStateMessage());
        }

        public static void OnRemoteStorytellerUpdated()
        {
            ModLogger.Trace("OnRemoteStorytellerUpdated");
            
            _connection.SendMessage("timeState", MessageFactory.CreateTimeStateMessage());
        }

        public static void OnTrackerChanged(IncidentTargetTracker tracker)
        {
            ModLogger.Trace("OnTrackerChanged");
            
            _connection.SendMessage("targetUpdate", MessageFactory.CreateIncidentTargetDto(tracker));
        }

        public static void OnFireableIncidentChanged(FireableIncidentInfo fireableIncident)
        {
            ModLogger.Trace("OnFireableIncidentChanged");
            
            _connection.SendMessage("incidentUpdate", MessageFactory.CreateFireableIncidentDto(fireableIncident));
        }

        public static void OnGameSpeedChanged()
        {
            ModLogger.Trace("OnGameSpeedChanged");
            
            _connection.SendMessage("timeState", MessageFactory.CreateTimeStateMessage());
        }

        public static void OnLetterReceived(Letter letter)
        {
            ModLogger.Trace("OnLetterReceived");
            
            _connection.SendMessage("LetterReceived", MessageFactory.CreateLetterMessage(letter));
        }

        public static void OnRequestComplete(int reqId, bool success, string message)
        {
            // reqId is handed to SendMessage as a third argument, which no other sender here
            // supplies.
            _connection.SendMessage("OperationResponse", new OperationResponse
            {
                Success = success,
                Message = message
            }, reqId);
        }

        /// <summary>
        /// Sets RemoteControlled on each group named by the message's target and group ids, then
        /// sends one targetUpdate per tracker touched. With no game loaded nothing happens and
        /// nothing is logged.
        /// </summary>
        public static void UpdateRemoteControlled(SetRemoteControlledMessage message)
        {
            var storyteller = RemoteStorytellerMod.Instance.CurrentStoryteller;
             if (storyteller == null) return;

             List<IncidentTargetTracker> modified = new List<IncidentTargetTracker>();
             foreach (TargetGroupPath path in message.TargetGroups)
             {
                 // Unknown targets and groups are logged and skipped, so one bad path does not
                 // stop the rest.
                 var target = storyteller.FindTracker(path.Target);
                 if (target == null)
                 {
                     ModLogger.Warning("Got remote update message for untracked target: {0}", path.Target);
                     continue;
                 }
                 
                 // Groups are matched by their comp's Id, and only the first match is changed if
                 // several share it.
                 var group = target.IncidentGroups.FirstOrDefault(g=>g.Comp.Id == path.Group);
                 if (group == null)
                 {
                     ModLogger.Warning("Got remote update message for untracked group: {0} {1}", path.Target, path.Group);
                     continue;
                 }

                 group.RemoteControlled = message.Enabled;
                 // Deduplicated so a tracker with several changed groups is sent once: paths
                 // (A,g1), (A,g2), (B,g1) give two updates, for A then B.
                 if(!modified.Contains(target)) modified.Add(target);
             }

             // Updates go out after the loop, so each message already holds every change from this
             // request.
             foreach (var target in modified)
             {
                 OnTrackerChanged(target);
             }
        }
    }
}
