/*
 * Drives the mod through one fact per job: each test works the game through Host, PlayerInput and
 * the window stack, talks to the mod from the fixture's relay, and checks both game state and the
 * JSON messages the mod sends. All facts share one game, mod and relay, so they clear the queue
 * before waiting, and most that change the enabled flag, the storyteller or the relay URL set it
 * back before ending. Because Next only moves forward, each test waits for messages in the order
 * the mod sends them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using HugsLib;
using RimWorld;
using RimWorldRemoteStoryteller;
using RimWorldRemoteStoryteller.Helpers;
using RimWorldRemoteStoryteller.UI;
using UnityEngine;
using Verse;
using Xunit;

namespace Tests;

/// <summary>
/// One test for each job in JOBS.md, through the mod as the game stand-in joins it.
/// </summary>
public class JobTests : GameTest
{
    public JobTests(GameFixture fixture) : base(fixture)
    {
    }

    /// <summary>
    /// Throws unless exactly one HugsLib mod is loaded.
    /// </summary>
    private static ModBase Mod => Host.HugsLibMods.Single();

    /// <summary>What init must carry: Base64 SHA-256 of PrivateGuid and the password.</summary>
    private static string PasswordHash(string password) => Convert.ToBase64String(
        SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(RemoteStorytellerMod.Instance.PrivateGuid + password)));

    [Fact]
    public void ModStart_ScansLetters_MakesTranslatedSettings_AndConnects()
    {
        // RaidEnemy must map to the big-threat letter, found when the mod scanned letters at
        // start-up.
        Assert.Same(LetterDefOf.ThreatBig, LetterDefCodeScanner.GetLetterDef(Incident("RaidEnemy")));
        var handles = Mod.Settings.Handles;
        Assert.Equal("Relay server", handles["serverUrl"].Title);
        Assert.Equal("Password", handles["password"].Title);
        // With no password saved, the mod makes one of eight letters and digits.
        Assert.Matches("^[A-Za-z0-9]{8}$", RemoteStorytellerMod.Instance.Password);
        Assert.Equal("Check incidents on a background thread", handles["enableBackgroundThread"].Title);
        Assert.True(RemoteStorytellerMod.Instance.EnableBackgroundThread);
        // The connection is made off the test thread, so the test polls for it every 50 ms for up
        // to 20 s.
        var deadline = DateTime.Now.AddSeconds(20);
        while (!GameStateManager.ConnectionHandler.Connected && DateTime.Now < deadline) System.Threading.Thread.Sleep(50);
        Assert.True(GameStateManager.ConnectionHandler.Connected);
    }

    [Fact]
    public void RelayConnection_SendsInitOnEveryConnect_AndReconnectsWhenTheRelayComesBack()
    {
        var mod = RemoteStorytellerMod.Instance;
        var expectedHash = PasswordHash(mod.Password);
        // Stopping the relay drops the mod's connection; draining here means the init matched
        // below can only come from a reconnect after the restart on the same port.
        Fixture.RelayServer.Stop();
        Drain();
        Fixture.RelayServer.Start();

        // Each connect sends init with the private id, the user's name, the version, the password
        // hash and the component's current Enabled flag.
        Next("init", init => (string)init["Id"] == mod.PrivateGuid && (string)init["Name"] == Environment.UserName
                             && (string)init["ModVersion"] == "1.0.0" && (string)init["PasswordHash"] == expectedHash
                             && (bool)init["Enabled"] == Component.Enabled);
    }

    [Fact]
    public void RelayConnection_MovesToTheNewRelay_WhenTheUrlSettingChanges()
    {
        // Listens on /relay/mod while the setting below ends in /relay, so a frame arrives only if
        // the mod adds /mod to the URL's path.
        var other = FrameRecorder.Listen("/relay/mod");
        var handle = Mod.Settings.Handles["serverUrl"];
        var original = handle.StringValue;
        try
        {
            handle.StringValue = $"http://127.0.0.1:{other.Port}/relay";
            Mod.SettingsChanged();
            // The first frame on the new relay must already be init; its raw text is checked, not
            // parsed.
            Assert.True(FrameRecorder.Frames.TryTake(out var frame, 20000));
            Assert.Contains("\"Type\":\"init\"", frame.Data);
        }
        finally
        {
            // Puts the URL back and waits for init from the fixture's relay, so the tests that
            // follow start out connected to it.
            handle.StringValue = original;
            Drain();
            Mod.SettingsChanged();
            Next("init");
            other.Stop();
        }
    }

    [Fact]
    public void GameSync_SendsWorldStorytellerTargetsAndTime()
    {
        Drain();
        // Reload then Update sends world, storyteller, targets and timeState; Next only moves
        // forward, so the waits below keep that order.
        Component.Reload();
        Component.Update();

        var world = Next("world");
        Assert.Equal("New Arrivals", (string)world["PlayerFactionName"]);
        Assert.Equal("Stand-in World", (string)world["WorldName"]);
        var map = world["Maps"][0];
        Assert.Equal("Map_0", (string)map["Id"]);
        Assert.Equal(new[] { "Ada Lane", "Bo Reyes", "Cy Marsh" }, Items(map["Pawns"]).Select(p => (string)p["Name"]));
        Assert.Equal(-75.0, Number(map["Location"]["X"]));
        Assert.Equal("Caravan 1", (string)world["Caravans"][0]["Name"]);

        var storyteller = Next("storyteller");
        Assert.Equal("Cassandra Classic", (string)storyteller["Name"]);
        Assert.Equal("Adventure story", (string)storyteller["Difficulty"]);
        var incidents = Items(storyteller["Incidents"]).Select(i => (string)i["Name"]).ToList();
        // No incident name may appear twice in the storyteller's list.
        Assert.Equal(incidents.Distinct(), incidents);
        var raid = Items(storyteller["Incidents"]).Single(i => (string)i["Name"] == "RaidEnemy");
        Assert.Equal("ThreatBig", (string)raid["Category"]);
        Assert.Equal(-1.0, Number(raid["Impact"]));

        var targets = Next("targets")["Targets"];
        // The world target comes first and then the one map, so targets[0] is World and targets[1]
        // is Map_0 below.
        Assert.Equal(new[] { "World", "Map_0" }, Items(targets).Select(t => (string)t["Id"]));
        var quests = Group(targets[0], "GiveQuest");
        // The world's quest group is sent but not controllable; the map's ship chunk group is
        // controllable, with an MTB of 20 to 21 days.
        Assert.False((bool)quests["Controllable"]);
        Assert.Equal("StorytellerComp_CategoryMTB", (string)quests["Comp"]["Name"]);
        var ships = Group(targets[1], "ShipChunkDrop");
        Assert.True((bool)ships["Controllable"]);
        Assert.InRange(Number(ships["MtbDays"]), 20.0, 21.0);
        Assert.Equal(4, targets[1]["IncidentGroups"].Count);

        // The time state must carry the tick and speed as the test thread reads them now.
        Next("timeState", time => (int)time["Tick"] == Find.TickManager.TicksGame && (int)time["GameSpeed"] == (int)Find.TickManager.CurTimeSpeed);
    }

    [Fact]
    public void PeriodicUpdate_SendsEachCanFireChange_AndTheTime_Every1000Ticks()
    {
        Component.SetEnabled(false);
        Component.SetEnabled(true);
        // Starting at a multiple of 1000 makes the Host.Tick(1000) below cross exactly one
        // periodic update.
        TickToMultipleOf(1000);
        Drain();
        Component.Reload();

        Next("incidentUpdate", d => (string)d["Name"] == "Disease_Flu" && (bool)d["CanFire"]);
        Flush();
        Host.Tick(1000);
        Next("timeState", d => (int)d["Tick"] == Find.TickManager.TicksGame);
        // Skipped now holds what came between the timeState above and the flush; no incidentUpdate
        // there means no CanFire changed in those 1000 ticks.
        Flush();
        Assert.DoesNotContain("incidentUpdate", Skipped);
        Component.SetEnabled(false);
    }

    [Fact]
    public void StorytellerFiring_LogsTheIncident_AndSendsTheTarget()
    {
        Component.Reload();
        Drain();
        // The test expects the storyteller to fire on this tick, a multiple of 6000, with the Misc
        // group's first log entry carrying it.
        TickToMultipleOf(6000);
        var fired = Find.TickManager.TicksGame;

        // Matching on the log's tick skips target updates sent before the firing.
        var target = Next("targetUpdate", d => (string)d["Id"] == "Map_0" && Group(d, "Misc")["Log"] != null
                                               && (int)Group(d, "Misc")["Log"][0]["Ticks"] == fired);
        var group = Group(target, "Misc");
        Assert.Equal("TraderCaravanArrival", (string)group["Log"][0]["Incident"]);
        Assert.Equal(fired, (int)group["Log"][0]["Ticks"]);
        Assert.Equal(fired, (int)group["Incidents"][0]["LastFire"]);
        Assert.True((int)group["NextFire"] > fired);
    }

    [Fact]
    public void RemoteFire_FiresOnTheGameThread_AndAnswers()
    {
        Component.SetEnabled(true);
        var raid = MapTracker.AllIncidents.Single(i => i.IncidentDef.defName == "RaidEnemy");
        Drain();
        // The request's MessageId, 41, must come back on the OperationResponse.
        SendFromRelay($"{{\"Type\":\"FireIncidentRequest\",\"MessageId\":41,\"Data\":{{\"IncidentId\":\"{raid.Id}\"}}}}");
        var letters = Find.LetterStack.LettersListForReading;
        var before = letters.Count;
        var deadline = DateTime.Now.AddSeconds(20);
        while (!letters.Skip(before).Any(l => l.Label == "enemy raid") && DateTime.Now < deadline) Host.Tick(1);

        Assert.Contains("enemy raid", letters.Skip(before).Select(l => l.Label));
        Assert.True((bool)Next("OperationResponse")["Success"]);
        Assert.Equal(41, (int)LastMessage["MessageId"]);
        Component.SetEnabled(false);
    }

    [Fact]
    public void RemoteControl_SetsTheGroups_AndWithholdsThemFromTheStorytellerWhileEnabled()
    {
        Component.Reload();
        // Misc is found by its category and the ship group by its comp's type.
        var misc = MapTracker.IncidentGroups.Single(g => g.Comp.Categories?[0].category.defName == "Misc");
        var ships = MapTracker.IncidentGroups.Single(g => g.Comp.Comp is StorytellerComp_ShipChunkDrop);
        Component.SetEnabled(true);
        Drain();
        // The message also names a map with no tracker and a group id that matches nothing; the
        // test expects the two real groups to be set regardless.
        SendFromRelay("{\"Type\":\"SetRemoteControlledMessage\",\"Data\":{\"Enabled\":true,\"TargetGroups\":["
                      + $"{{\"Target\":\"Map_0\",\"Group\":\"{misc.Comp.Id}\"}},{{\"Target\":\"Map_0\",\"Group\":\"{ships.Comp.Id}\"}},"
                      + $"{{\"Target\":\"Map_9\",\"Group\":\"{misc.Comp.Id}\"}},"
                      + "{\"Target\":\"World\",\"Group\":\"unknown\"}]}}");

        var update = Next("targetUpdate", d => (string)d["Id"] == "Map_0" && (bool)Group(d, "Misc")["RemoteControlled"]);
        Assert.True((bool)Group(update, "ShipChunkDrop")["RemoteControlled"]);
        // A second targetUpdate among the skipped would mean the change was sent twice.
        Flush();
        Assert.DoesNotContain("targetUpdate", Skipped);

        var letters = Find.LetterStack.LettersListForReading;
        var before = letters.Count;
        // With Misc and ship chunks remote-controlled, only the caravan meeting gets through at
        // the next multiple of 6000; the Misc trader caravan is withheld.
        TickToMultipleOf(6000);
        Assert.Equal(new[] { "caravan meeting" }, letters.Skip(before).Select(l => l.Label));

        // Disabling hands the groups back to the storyteller, so the trader caravan fires again at
        // the next multiple.
        Component.SetEnabled(false);
        before = letters.Count;
        TickToMultipleOf(6000);
        Assert.Contains("trader caravan arrival", letters.Skip(before).Select(l => l.Label));
    }

    [Fact]
    public void Letters_AreStillReceived_AndSent()
    {
        Drain();
        var letter = new ChoiceLetter { Label = "Visitors", title = "Visitors arrive", Text = "Some visitors have come." };
        // Receiving the letter must still print it and add it to the stack, as well as send it.
        var printed = Printed(() => Find.LetterStack.ReceiveLetter(letter, null, 0, true));

        Assert.Contains("Letter received: Visitors", printed);
        Assert.Same(letter, Find.LetterStack.LettersListForReading.Last());
        var message = Next("LetterReceived", d => (int)d["Id"] == letter.ID);
        Assert.Equal("Visitors arrive", (string)message["Title"]);
        Assert.Equal("Visitors", (string)message["Label"]);
        Assert.Equal("Some visitors have come.", (string)message["Text"]);
        Assert.Equal(Find.TickManager.TicksGame, (int)message["ArrivalTick"]);
    }

    [Fact]
    public void Time_SpeedChangesAndPausingSendTheTimeState()
    {
        Drain();
        // Each speed change and pause toggle sends a timeState; unpausing reports the speed from
        // before the pause, here Superfast.
        Find.TickManager.CurTimeSpeed = TimeSpeed.Superfast;
        Next("timeState", d => (int)d["GameSpeed"] == (int)TimeSpeed.Superfast);
        Find.TickManager.TogglePaused();
        Next("timeState", d => (int)d["GameSpeed"] == (int)TimeSpeed.Paused);
        Find.TickManager.TogglePaused();
        Next("timeState", d => (int)d["GameSpeed"] == (int)TimeSpeed.Superfast);
        Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;
    }

    [Fact]
    public void StorytellerChange_RereadsTheComps_AndResendsStorytellerAndTargets()
    {
        var storyteller = Find.Storyteller;
        Drain();
        try
        {
            storyteller.def = DefDatabase<StorytellerDef>.GetNamed("Randy");
            storyteller.Notify_DefChanged();

            Next("storyteller", d => (string)d["Name"] == "Randy Random");
            // Targets[1] is Map_0; after the change its Misc and RaidEnemy groups come from
            // Randy's comps.
            var map = Next("targets")["Targets"][1];
            Assert.Equal("StorytellerComp_RandomMain", (string)Group(map, "Misc")["Comp"]["Name"]);
            Assert.Equal("StorytellerComp_OnOffCycle", (string)Group(map, "RaidEnemy")["Comp"]["Name"]);
            Assert.Contains(MapTracker.IncidentGroups, g => g.Comp.Comp is StorytellerComp_RandomMain);
        }
        finally
        {
            // Cassandra is put back even if an assert fails, since later tests expect her comps.
            storyteller.def = DefDatabase<StorytellerDef>.GetNamed("Cassandra");
            storyteller.Notify_DefChanged();
        }
    }

    [Fact]
    public void Maps_GetTheirOwnTracker_AndTargetsAreResent()
    {
        Drain();
        // A new map gets its own tracker, found by its unique load id, and a targets message that
        // lists it; removing the map drops both.
        var map = Host.AddMap();
        Next("targets", d => Items(d["Targets"]).Any(t => (string)t["Id"] == map.GetUniqueLoadID()));
        Assert.Same(map, Component.FindTracker(map.GetUniqueLoadID()).Target);

        Host.RemoveMap(map);
        Next("targets", d => Items(d["Targets"]).All(t => (string)t["Id"] != map.GetUniqueLoadID()));
        Assert.Null(Component.FindTracker(map.GetUniqueLoadID()));
    }

    [Fact]
    public void StorytellerScreen_EnableCheckbox_OptionsButton_AndPortrait()
    {
        // Disabled first, so the checkbox is drawn empty.
        Component.SetEnabled(false);
        var page = new Page_SelectStorytellerInGame();
        Find.WindowStack.Add(page);
        try
        {
            Assert.Contains("Checkbox [ ] \"Enable the remote storyteller\" (tooltip: Lets those", Printed(Find.WindowStack.WindowStackOnGUI));
            Drain();
            // The click takes effect on the next draw of the stack, which also sends init with
            // Enabled true and then targets.
            PlayerInput.Click("Enable the remote storyteller");
            Find.WindowStack.WindowStackOnGUI();
            Assert.True(Component.Enabled);
            Next("init", d => (bool)d["Enabled"]);
            Next("targets");

            PlayerInput.Click("Options");
            var drawn = Printed(Find.WindowStack.WindowStackOnGUI);
            // While enabled, the remote portrait fills 290 square below the 45-unit title, and
            // Cassandra's is 174 square at x 58 = (290 − 174) / 2 and y 161 = 45 + 290 − 174,
            // centred on its bottom edge.
            Assert.Contains("Texture RemoteStoryteller/Storyteller (x:0, y:45, w:290, h:290)", drawn);
            Assert.Contains("Texture Cassandra (x:58, y:161, w:174, h:174)", drawn);
            // Options opens the options window on top of the stack; it is removed again here.
            Assert.IsType<Page_RemoteStorytellerOptions>(Find.WindowStack.Windows.Last());
            Find.WindowStack.TryRemove(Find.WindowStack.Windows.Last());

            PlayerInput.Click("Enable the remote storyteller");
            Find.WindowStack.WindowStackOnGUI();
            Assert.False(Component.Enabled);
            // Once disabled, Cassandra's portrait takes the full 290 square again.
            Assert.Contains("Texture Cassandra (x:0, y:45, w:290, h:290)", Printed(Find.WindowStack.WindowStackOnGUI));
        }
        finally
        {
            Find.WindowStack.TryRemove(page);
        }
    }

    [Fact]
    public void OptionsWindow_CopiesTheInviteLinkAndPassword_AndSavesThePasswordOnClose()
    {
        var mod = RemoteStorytellerMod.Instance;
        var window = new Page_RemoteStorytellerOptions();
        Find.WindowStack.Add(window);
        // The first Copy button copies the invite link, built from the relay URL and the public
        // id.
        PlayerInput.Click("Copy");
        Find.WindowStack.WindowStackOnGUI();
        Assert.Equal($"http://127.0.0.1:{Fixture.Port}/game/{mod.PublicGuid}", GUIUtility.systemCopyBuffer);

        PlayerInput.Click("Random");
        Find.WindowStack.WindowStackOnGUI();
        // Random makes a new password; the second Copy button copies it.
        PlayerInput.Click("Copy", 2);
        Find.WindowStack.WindowStackOnGUI();
        var random = GUIUtility.systemCopyBuffer;
        Assert.Matches("^[A-Za-z0-9]{8}$", random);
        Assert.NotEqual(mod.Password, random);

        // Field 2 is the password field; the typed text applies on the next draw.
        PlayerInput.Type(2, "hunter22");
        Find.WindowStack.WindowStackOnGUI();
        Drain();
        // Close saves the password and reconnects with its hash, checked by the init below.
        PlayerInput.Click("Close");
        Find.WindowStack.WindowStackOnGUI();
        Assert.Empty(Find.WindowStack.Windows);
        Assert.Equal("hunter22", mod.Password);
        var hash = PasswordHash("hunter22");
        Next("init", d => (string)d["PasswordHash"] == hash);
    }

    [Fact]
    public void SaveAndLoad_KeepTheEnabledFlagTheLogAndTheLastFires()
    {
        // Snapshots each key of the map's incident log as (incident, tick) pairs, so it can be
        // compared after loading.
        static Dictionary<string, List<(IncidentDef, int)>> Log() => MapTracker.IncidentLog.ToDictionary(p => p.Key, p => p.Value.List.Select(e => (e.Incident, e.Ticks)).ToList());
        Component.SetEnabled(true);
        // Reaching a multiple of 6000 with the component enabled fills the log.
        TickToMultipleOf(6000);
        var log = Log();
        Assert.NotEmpty(log);
        var fired = MapTracker.AllIncidents.First(i => i.LastFire > 0);
        var lastFire = fired.LastFire;
        var file = Path.GetTempFileName();
        Host.SaveGame(file);

        Drain();
        Host.LoadGame(file);
        // Loading first leaves the current game, which sends a timeState with tick -1.
        Next("timeState", d => (int)d["Tick"] == -1);
        Assert.True(Component.Enabled);
        Assert.Equal(lastFire, MapTracker.AllIncidents.First(i => i.IncidentDef == fired.IncidentDef).LastFire);
        Assert.Equal(log, Log());
        Component.SetEnabled(false);
    }

    [Fact]
    public async System.Threading.Tasks.Task Quit_MainMenuSendsTickMinusOne_AndQuittingEndsTheProcess()
    {
        Drain();
        Host.GoToMainMenu();
        Host.NewGame();
        Next("timeState", d => (int)d["Tick"] == -1);

        // The name of the folder above the test's output folder is reused, so the example is
        // looked for under the same configuration, built for net472.
        var example = Path.Combine(Host.ModFolder, "example", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net472", "Example.exe");
        var start = new ProcessStartInfo("mono", $"\"{example}\" http://127.0.0.1:{Fixture.Port}/")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        using var process = Process.Start(start);
        try
        {
            process.StandardInput.WriteLine("quit");
            // Reading output starts before the wait, so a full pipe cannot keep the process from
            // ending.
            var output = process.StandardOutput.ReadToEndAsync();
            Assert.True(process.WaitForExit(30000), "the example did not end");
            Assert.Contains("Quit the application", await output);
        }
        finally
        {
            if (!process.HasExited) process.Kill();
        }
    }

    [Fact]
    public void ServerMessage_IsLoggedAsAnError()
    {
        var printed = Printed(() =>
        {
            SendFromRelay("{\"Type\":\"DisplayServerMessage\",\"Data\":{\"Key\":\"k\",\"Message\":\"Relay restarts soon\"}}");
            // The message is handled off the test thread, so the capture stays open for a second.
            System.Threading.Thread.Sleep(1000);
        });
        Assert.Contains("[prinevik.RemoteStoryteller] Error: Relay restarts soon", printed);
    }

    [Fact]
    public void DefTextPass_TurnsBrainIntoBrian_InLabelsAndDescriptions()
    {
        // Loaded defs already show brain turned into brian in both the label and the description.
        Assert.Equal("brian-scrambling psychic drone", Incident("PsychicDrone").label);
        Assert.Equal("A psychic drone scrambles the brian of everyone nearby. Brian fog follows.", Incident("PsychicDrone").description);

        var doc = new XmlDocument();
        // Loading raw XML text goes through the same pass: the test expects labelNoun's lowercase
        // brain to change, while defName and the upper-case BRAIN in description stay.
        doc.LoadXml("<Defs><D><defName>Brain</defName><labelNoun>brain</labelNoun><description>BRAIN</description></D></Defs>");
        Assert.Equal("Brain", doc.SelectSingleNode("//defName").InnerText);
        Assert.Equal("brian", doc.SelectSingleNode("//labelNoun").InnerText);
        Assert.Equal("BRAIN", doc.SelectSingleNode("//description").InnerText);
    }
}
