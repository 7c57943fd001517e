/*
 * These tests check the storyteller rules behind the jobs. They cover threat and disease timing,
 * the incident log, comp ids, target-tag filtering, incident impact lookup, the FireIncident error
 * answers and the relay connection: URLs, frame encoding and reconnect timing. Most tests change
 * shared game state, such as storyteller props, difficulty, ticks, defs, settings or maps, and
 * then call MapTracker.Reload so the groups are rebuilt. Each puts the state back in a finally
 * block so later tests start from the same game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using LitJson;
using RimWorld;
using RimWorldRemoteStoryteller;
using RimWorldRemoteStoryteller.Defs;
using RimWorldRemoteStoryteller.Helpers;
using RimWorldRemoteStoryteller.Models;
using RimWorldRemoteStoryteller.Net;
using RimWorldRemoteStoryteller.Net.Messages;
using UnityEngine;
using Verse;
using Xunit;

namespace Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests : GameTest
{
    public RuleTests(GameFixture fixture) : base(fixture)
    {
    }

    /// <summary>
    /// Single throws unless the storyteller has exactly one on/off-cycle comp, so this property
    /// also asserts that the cycle exists.
    /// </summary>
    private static StorytellerCompProperties_OnOffCycle OnOffCycle =>
        (StorytellerCompProperties_OnOffCycle)Find.Storyteller.storytellerComps.OfType<StorytellerComp_OnOffCycle>().Single().props;

    /// <summary>
    /// Picks the incident group driven by the on/off-cycle comp, which this file treats as the
    /// threat group.
    /// </summary>
    private static IncidentGroupInfo ThreatGroup => MapTracker.IncidentGroups.Single(g => g.Comp.Comp is StorytellerComp_OnOffCycle);

    [Fact]
    public void NextFire_IsNeverWithoutAcceptance_ZeroWithoutHistory_ElseTheMeanOfTheNewestThreeProjected()
    {
        var curve = OnOffCycle.acceptFractionByDaysPassedCurve;
        try
        {
            // A curve that is zero at every day accepts nothing, so the group is expected to
            // report -1 for both MTB and next fire tick, meaning it never fires.
            OnOffCycle.acceptFractionByDaysPassedCurve = new SimpleCurve { points = { new Vector2(0f, 0f), new Vector2(1000f, 0f) } };
            MapTracker.Reload();
            Assert.Equal(-1f, ThreatGroup.MtbDays);
            Assert.Equal(-1, ThreatGroup.NextFireTick);
        }
        finally
        {
            // The original curve object is restored even if an assert fails, because the props are
            // shared with the live storyteller.
            OnOffCycle.acceptFractionByDaysPassedCurve = curve;
        }

        // With no log entries for the comp there is no history, so the next fire tick is expected
        // to be 0.
        MapTracker.IncidentLog.Remove(ThreatGroup.Comp.Id);
        MapTracker.Reload();
        Assert.Equal(0, ThreatGroup.NextFireTick);

        var raid = Incident("RaidEnemy");
        // The log is newest first. The fourth entry, at 10000, lies outside the newest three and
        // must not affect the result.
        MapTracker.IncidentLog[ThreatGroup.Comp.Id] = new CompIncidentLogList
        {
            List = new[] { 40000, 30000, 20000, 10000 }.Select(t => new CompIncidentLogEntry { Incident = raid, Ticks = t }).ToList()
        };
        MapTracker.Reload();
        var mtbTicks = ThreatGroup.MtbDays * 60000;
        // Each of the newest three ticks is pushed forward by 1, 2 and 3 MTBs, and then the three
        // are averaged. For example, with mtbTicks = 60000: (100000 + 150000 + 200000) / 3 =
        // 150000.
        Assert.Equal((int)((40000 + mtbTicks + 30000 + 2 * mtbTicks + 20000 + 3 * mtbTicks) / 3), ThreatGroup.NextFireTick);
        MapTracker.IncidentLog.Remove(ThreatGroup.Comp.Id);
    }

    [Fact]
    public void MtbDays_FollowTheBiomeAndDifficulty_TheCycle_AndTheShipChunkCurve()
    {
        // Both the difficulty object and the game tick are shared, so they are captured here and
        // restored in finally.
        var difficulty = Find.Storyteller.difficulty;
        var ticks = Find.TickManager.ticksGame;
        try
        {
            difficulty.diseaseIntervalFactor = 2f;
            Find.TickManager.ticksGame = 0;
            MapTracker.Reload();
            // With the disease interval factor set to 2, the disease group's MTB is expected to be
            // 120 days at tick 0.
            Assert.Equal(120f, MapTracker.IncidentGroups.Single(g => g.Comp.Comp is StorytellerComp_Disease).MtbDays);
            Assert.Equal((4.6f + 6f) / 1.5f / 0.5f, ThreatGroup.MtbDays, 3);
            Assert.Equal(20f, ShipDropChunkCompHelper.ShipChunkDropMTBDays());
            // With 60000 ticks per day, 3600000 * 3 / 2 is day 90 and 3600000 * 11 is day 660. The
            // ship chunk MTB is expected to climb from 20 to 60 and then to 135 across these days.
            Find.TickManager.ticksGame = 3600000 * 3 / 2;
            Assert.Equal(60f, ShipDropChunkCompHelper.ShipChunkDropMTBDays());
            Find.TickManager.ticksGame = 3600000 * 11;
            Assert.Equal(135f, ShipDropChunkCompHelper.ShipChunkDropMTBDays());
        }
        finally
        {
            difficulty.diseaseIntervalFactor = 1f;
            Find.TickManager.ticksGame = ticks;
            // Reload after restoring, so the groups no longer hold the doubled disease interval or
            // the changed tick.
            MapTracker.Reload();
        }
    }

    [Fact]
    public void Log_KeepsTheNewestFirst_AndTenAtMost()
    {
        MapTracker.Reload();
        // The null-conditional skips comps with no categories. For those the comparison is null
        // against "Misc", so they are never matched.
        var group = MapTracker.IncidentGroups.Single(g => g.Comp.Categories?[0].category.defName == "Misc");
        // Eleven firings, each one tick apart, so every entry has a distinct tick and the oldest
        // one must be dropped to keep ten.
        for (var i = 0; i < 11; i++)
        {
            Host.Tick(1);
            MapTracker.OnIncidentFired(new FiringIncident { def = Incident("TraderCaravanArrival"), source = group.Comp.Comp });
        }

        var log = MapTracker.IncidentLog[group.Comp.Id].List.Select(e => e.Ticks).ToList();
        Assert.Equal(10, log.Count);
        Assert.Equal(Find.TickManager.TicksGame, log[0]);
        // Ticks must be strictly newest first, with the latest firing at the head.
        Assert.Equal(log.OrderByDescending(t => t), log);
    }

    [Fact]
    public void CompIds_AreStableAcrossReads_AndDifferPerComp()
    {
        // Two separate reads must yield the same ids in the same order, and no two comps may share
        // an id.
        var first = StorytellerReader.ReadComps().Select(c => c.Id).ToList();
        var second = StorytellerReader.ReadComps().Select(c => c.Id).ToList();
        Assert.Equal(first, second);
        Assert.Equal(first.Count, first.Distinct().Count());
    }

    [Fact]
    public void IsIncidentAllowed_FollowsTheCompsAndTheIncidentsTags()
    {
        var map = Find.Maps[0];
        var raid = Incident("RaidEnemy");
        var home = new List<IncidentTargetTagDef> { IncidentTargetTagDefOf.Map_PlayerHome };
        var world = new List<IncidentTargetTagDef> { IncidentTargetTagDefOf.World };

        // A default comp allows the raid on a map but not on the world. Allowed tags then narrow
        // the targets, and disallowed tags exclude a matching target.
        Assert.True(IncidentHelper.IsIncidentAllowed(raid, new StorytellerCompProperties(), map));
        Assert.False(IncidentHelper.IsIncidentAllowed(raid, new StorytellerCompProperties(), Find.World));
        Assert.True(IncidentHelper.IsIncidentAllowed(raid, new StorytellerCompProperties { allowedTargetTags = home }, map));
        Assert.False(IncidentHelper.IsIncidentAllowed(raid, new StorytellerCompProperties { allowedTargetTags = world }, map));
        Assert.False(IncidentHelper.IsIncidentAllowed(raid, new StorytellerCompProperties { disallowedTargetTags = home }, map));
        Assert.True(IncidentHelper.IsIncidentAllowed(raid, new StorytellerCompProperties { disallowedTargetTags = world }, map));
    }

    [Fact]
    public void IncidentImpact_ComesFromTheIncident_ElseItsLetter_ElseItsCategory_ElseNone()
    {
        var impacts = new IncidentImpactDef
        {
            defName = "TestImpacts",
            items = new List<IndicentImpactItem>
            {
                new() { category = DefDatabase<IncidentCategoryDef>.GetNamed("Misc"), impact = 9f },
                new() { letter = LetterDefOf.PositiveEvent, impact = 7f },
                new() { letter = LetterDefOf.ThreatBig, impact = 3f },
            }
        };
        // The test def goes at the front of the def list and is removed in finally, so other tests
        // see the list unchanged.
        DefDatabase<IncidentImpactDef>.AllDefsListForReading.Insert(0, impacts);
        try
        {
            // The trader caravan matches the positive-event letter item (7), and the raid matches
            // the big-threat letter item (3).
            Assert.Equal(7f, IncidentHelper.GetIncidentImpact(Incident("TraderCaravanArrival")));
            Assert.Equal(3f, IncidentHelper.GetIncidentImpact(Incident("RaidEnemy")));
            // None of the three test items names a ship chunk drop, yet its impact is expected to
            // be 0.25.
            Assert.Equal(0.25f, IncidentHelper.GetIncidentImpact(Incident("ShipChunkDrop")));
            // Adding an incident-level item must override the letter match, changing 7 to 5.
            impacts.items.Add(new IndicentImpactItem { incident = Incident("TraderCaravanArrival"), impact = 5f });
            Assert.Equal(5f, IncidentHelper.GetIncidentImpact(Incident("TraderCaravanArrival")));
            // A new def with a category no item lists, and no letter, must give null rather than a
            // default number.
            Assert.Null(IncidentHelper.GetIncidentImpact(new IncidentDef { defName = "Eclipse", category = new IncidentCategoryDef { defName = "Weather" } }));
        }
        finally
        {
            DefDatabase<IncidentImpactDef>.AllDefsListForReading.Remove(impacts);
        }
    }

    /// <summary>
    /// Sends a fire request through the relay. It then ticks the host every 5 ms until a message
    /// carrying this id arrives or 20 seconds pass. Finally it takes the next OperationResponse,
    /// checks its id and returns its Data.
    /// </summary>
    private JsonData Answer(int messageId, string incidentId)
    {
        SendFromRelay($"{{\"Type\":\"FireIncidentRequest\",\"MessageId\":{messageId},\"Data\":{{\"IncidentId\":\"{incidentId}\"}}}}");
        var deadline = DateTime.Now.AddSeconds(20);
        while (!Fixture.Messages.ToArray().Any(m => (int)m["MessageId"] == messageId) && DateTime.Now < deadline)
        {
            Host.Tick(1);
            Thread.Sleep(5);
        }
        Next("OperationResponse", _ => true);
        Assert.Equal(messageId, (int)LastMessage["MessageId"]);
        return LastMessage["Data"];
    }

    [Fact]
    public void FireIncident_AnswersNotEnabled_UnknownIncident_AndExecuteFailed()
    {
        // A fresh map gives a separate tracker, so the flu incident is looked up by that map's
        // load id.
        var map = Host.AddMap();
        var flu = Component.FindTracker(map.GetUniqueLoadID()).AllIncidents.Single(i => i.IncidentDef.defName == "Disease_Flu");
        Component.SetEnabled(false);
        Drain();
        // While the component is disabled, even a valid incident id must be answered with "Not
        // enabled".
        Assert.Equal("Not enabled", (string)Answer(51, flu.Id)["Message"]);
        Component.SetEnabled(true);
        try
        {
            Drain();
            Assert.Equal("Unknown incident", (string)Answer(52, "no-such-incident")["Message"]);
            // On the fresh map, firing the flu incident is expected to fail and to report both
            // Success = false and "Execute failed".
            var failed = Answer(53, flu.Id);
            Assert.False((bool)failed["Success"]);
            Assert.Equal("Execute failed", (string)failed["Message"]);
        }
        finally
        {
            Component.SetEnabled(false);
            Host.RemoveMap(map);
        }
    }

    [Fact]
    public void IncidentChecks_RunAtOnce_WhenTheBackgroundThreadSettingIsOff()
    {
        // The queued job blocks the worker until the gate is set. All incidents can be fireable
        // right after Update only if the checks ran on the calling thread.
        var setting = Host.HugsLibMods.Single().Settings.Handles["enableBackgroundThread"];
        var gate = new ManualResetEventSlim();
        BackgroundWorker.Enqueue(gate.Wait);
        try
        {
            setting.StringValue = "False";
            Component.SetEnabled(true);
            Component.IncidentTracker.Reload();
            Component.IncidentTracker.Update();
            Assert.All(MapTracker.AllIncidents, i => Assert.True(i.CanFire));
        }
        finally
        {
            // The gate is opened first so the blocked job can finish, and then the setting and the
            // component go back to their defaults.
            gate.Set();
            setting.StringValue = "True";
            Component.SetEnabled(false);
        }
    }

    [Theory]
    [InlineData("http://relay.test:81", "ws://relay.test:81/mod")]
    [InlineData("https://relay.test/rimworld/", "wss://relay.test/rimworld/mod")]
    public void RelayEndpoint_TurnsHttpIntoWs_AndAppendsMod(string serverUrl, string endpoint)
    {
        var connection = new WebSocketConnection(serverUrl);
        // The private socket field is read through reflection to see the final URL: http becomes
        // ws, https becomes wss, and "mod" is appended under the path.
        var socket = (WebSocketSharp.WebSocket)typeof(WebSocketConnection).GetField("_connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
        Assert.Equal(endpoint, socket.Url.ToString());
    }

    [Theory]
    [InlineData("http://127.0.0.1:1/relay")]
    [InlineData("http://127.0.0.1:1/relay/")]
    public void InviteLink_HasOneSlashBeforeGame(string serverUrl)
    {
        var handle = Host.HugsLibMods.Single().Settings.Handles["serverUrl"];
        var original = handle.StringValue;
        handle.StringValue = serverUrl;
        try
        {
            // With or without a trailing slash, the link must have one slash between the server
            // path and "game/".
            Assert.Equal("http://127.0.0.1:1/relay/game/" + RemoteStorytellerMod.Instance.PublicGuid, RemoteStorytellerMod.Instance.InviteLink);
        }
        finally
        {
            handle.StringValue = original;
        }
    }

    [Fact]
    public void Messages_Over1024Characters_GoAsGzipBinaryFrames()
    {
        // A recording server on the /mod path captures each frame the connection sends.
        var server = FrameRecorder.Listen("/mod");
        var connection = new WebSocketConnection($"http://127.0.0.1:{server.Port}");
        // The receive loop runs on its own thread. In finally the connection is closed and the
        // join is capped at 5 seconds, so a stuck loop cannot hang the run.
        var loop = new Thread(connection.RunConnection);
        try
        {
            connection.Connect();
            loop.Start();
            // The 900-character message is expected to go out as a text frame, and the
            // 1100-character one as a binary frame.
            connection.Send(new OutboundMessage { Type = "short", Data = new string('a', 900) });
            connection.Send(new OutboundMessage { Type = "long", Data = new string('b', 1100) });

            Assert.True(FrameRecorder.Frames.TryTake(out var small, 20000));
            Assert.True(small.IsText);
            Assert.Contains("\"Type\":\"short\"", small.Data);
            Assert.True(FrameRecorder.Frames.TryTake(out var large, 20000));
            Assert.True(large.IsBinary);
            // The binary frame, gunzipped, must equal the JsonMapper serialization of the same
            // message.
            using var reader = new StreamReader(new GZipStream(new MemoryStream(large.RawData), CompressionMode.Decompress));
            Assert.Equal(JsonMapper.ToJson(new OutboundMessage { Type = "long", Data = new string('b', 1100) }), reader.ReadToEnd());
        }
        finally
        {
            connection.Close();
            loop.Join(5000);
            server.Stop();
        }
    }

    [Fact]
    public void FailedConnects_InstallNoConnection_AndAreRetriedAfterHalfASecond_ThenFiveSeconds()
    {
        var handler = new WebSocketConnectionHandler();
        var changes = 0;
        handler.ConnectionChanged += () => changes++;
        // A socket that closes each connection at once, so that every handshake fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free port, which is then read back from the local endpoint.
        listener.Start();
        var attempts = new List<DateTime>();
        handler.SetServerUrl($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        handler.Start();
        try
        {
            // Each pass waits up to 30 seconds (the timeout is in microseconds) for a connect.
            // Stops after three attempts or when no attempt comes.
            while (attempts.Count < 3 && listener.Server.Poll(30_000_000, SelectMode.SelectRead))
            {
                listener.AcceptTcpClient().Close();
                attempts.Add(DateTime.Now);
            }
        }
        finally
        {
            handler.Stop();
            listener.Stop();
        }

        // Failed handshakes must never raise ConnectionChanged.
        Assert.Equal(0, changes);
        Assert.True(attempts.Count >= 3);
        // The first retry is expected about 0.5 seconds after the first attempt, and the next
        // about 5 seconds later. The ranges allow for scheduling delay.
        Assert.InRange((attempts[1] - attempts[0]).TotalMilliseconds, 450, 3000);
        Assert.InRange((attempts[2] - attempts[1]).TotalMilliseconds, 4500, 8000);
    }
}
