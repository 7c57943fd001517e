/*
 * HugsLib entry point for the mod. Its constructor publishes the instance and logger and derives
 * the two GUIDs. DefsLoaded creates the settings handles before starting GameStateManager and
 * BackgroundWorker, because the connection reads ServerUrl from them. Later lifecycle overrides
 * forward to GameStateManager or to the current game's RemoteStorytellerGameComponent, which is
 * null whenever no game is loaded.
 */
using System;
using HarmonyLib;
using HugsLib;
using RimWorld;
using RimWorldRemoteStoryteller.Components;
using RimWorldRemoteStoryteller.Helpers;
using RimWorldRemoteStoryteller.Net;
using RimWorldRemoteStoryteller.UI;
using Verse;
using Verse.AI;

namespace RimWorldRemoteStoryteller
{
    public class RemoteStorytellerMod : ModBase
    {
        private HugsLib.Settings.SettingHandle<string> _serverUrlSetting;
        private HugsLib.Settings.SettingHandle<string> _passwordSetting;
        private HugsLib.Settings.SettingHandle<bool> _enableBackgroundThread;


        public static RemoteStorytellerMod Instance { get; private set; }
        public override string ModIdentifier => "prinevik.RemoteStoryteller";

        public RemoteStorytellerGameComponent CurrentStoryteller => Current.Game?.GetComponent<RemoteStorytellerGameComponent>();

        public string PrivateGuid { get; }

        /// <summary>
        /// GUID used for inviting clients to the game
        /// </summary>
        public string PublicGuid { get; }

        public string ModVersion => ModContentPack.ModMetaData.ModVersion;

        public string ServerUrl => _serverUrlSetting.Value;

        public string Password => _passwordSetting.Value;

        public bool EnableBackgroundThread => _enableBackgroundThread.Value;

        public event Action GameQuit;

        /// <summary>
        /// Appends a slash only when one is missing, so a ServerUrl ending in "/relay" or "/relay/"
        /// both give "/relay/game/" followed by PublicGuid.
        /// </summary>
        public string InviteLink
        {
            get
            {
                var endpoint = ServerUrl;
                if(!endpoint.EndsWith("/")) endpoint += "/";
                
                return endpoint + "game/" + PublicGuid;
            }
        }
        
        public RemoteStorytellerMod()
        {
            // Set first so that ModLogger and the static Instance work for anything the rest of
            // startup calls.
            ModLogger.Logger = Logger;
            Instance = this;
            
            // PrivateGuid hashes the Steam persona name joined by a colon to the device
            // identifier; PublicGuid hashes PrivateGuid again and is the value used in InviteLink.
            PrivateGuid = HashHelper.Hash(SteamUtility.SteamPersonaName + ":" + UnityEngine.SystemInfo.deviceUniqueIdentifier);
            PublicGuid = HashHelper.Hash(PrivateGuid);
        }

        public override void DefsLoaded()
        {
            LetterDefCodeScanner.ScanAll();

            _serverUrlSetting = Settings.GetHandle("serverUrl", "RWRS_Settings_RelayServer".Translate(), "", "https://relay.example/rimworldremotestoryteller");
            // The default password comes from RandomString.Next(8), generated on this call.
            _passwordSetting = Settings.GetHandle("password", "RWRS_UI_Password".Translate(), "", RandomString.Next(8));
            _enableBackgroundThread = Settings.GetHandle("enableBackgroundThread", "RWRS_UI_EnableBgThread".Translate(), "Allows slow incident fireability checks to be run on a seperate thread", true);
            GameStateManager.OnModLoaded();
            BackgroundWorker.Start();
        }

        public override void SettingsChanged()
        {
            GameStateManager.OnModSettingsChanged();
        }

        public void SetPassword(string password)
        {
            _passwordSetting.Value = password;
            GameStateManager.OnModSettingsChanged();
        }

        public override void ApplicationQuit()
        {
            // The background worker stops before the connection does.
            BackgroundWorker.Stop();
            GameStateManager.OnGameQuit();
        }

        public override void Update()
        {

        }

        public override void WorldLoaded()
        {
            CurrentStoryteller?.OnWorldLoaded();
        }

        public override void SceneLoaded(UnityEngine.SceneManagement.Scene scene)
        {
            // Raised for any scene load that finds no current game.
            if(Current.Game == null) GameQuit?.Invoke();
        }
    }
}
