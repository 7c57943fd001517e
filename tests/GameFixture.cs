/*
 * Sets up one shared test world: a relay on a free loopback port whose received messages are
 * parsed into a queue, and the mod started and pointed at that relay with a new game loaded.
 * GameTest gives each class in the "Game" collection that fixture, plus helpers to wait for a
 * message of one type, flush the mod's background queue, send from the relay, tick the game and
 * capture console output. Next takes messages off the queue as it checks them, so whatever comes
 * before a match is lost; tests therefore Drain first and wait for messages in the order the mod
 * sends them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LitJson;
using RimWorld;
using RimWorldRemoteStoryteller.Components;
using Verse;
using WebSocketSharp.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The mod's state is static, so all tests share one start-up, one game and one relay on 127.0.0.1.
/// </summary>
public sealed class GameFixture : IDisposable
{
    public readonly int Port = FreePort();
    public readonly WebSocketServer RelayServer;
    /// <summary>
    /// Filled on the relay's threads and emptied by Next and Drain on the test thread; TryTake can
    /// wait with a timeout.
    /// </summary>
    public readonly BlockingCollection<JsonData> Messages = new();

    public GameFixture()
    {
        // Pointed at the queue before the relay starts, so even the init from the mod's first
        // connect lands in Messages rather than on the console.
        Relay.ModService.Received = json => Messages.Add(JsonMapper.ToObject(json));
        RelayServer = Relay.Program.Listen(Port);
        // The URL carries no /mod; the mod adds it, as the relay-move test proves with a recorder
        // on /relay/mod.
        Host.Start(new Dictionary<string, string> { ["serverUrl"] = $"http://127.0.0.1:{Port}/" });
        Host.NewGame();
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free port; the listener is stopped at once so the caller
    /// can bind that port itself.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Host.ApplicationQuit();
        RelayServer.Stop();
    }
}

/// <summary>A relay endpoint of the tests' own that keeps each frame as it came.</summary>
public class FrameRecorder : WebSocketBehavior
{
    /// <summary>
    /// Static because WebSocketSharp creates a new behaviour for each session, so every recorder
    /// server in the process adds to this one collection.
    /// </summary>
    public static readonly BlockingCollection<WebSocketSharp.MessageEventArgs> Frames = new();

    public FrameRecorder()
    {
        // The same sub-protocol as the relay, so the mod's handshake is accepted here too.
        Protocol = "rwrs.mod";
    }

    protected override void OnMessage(WebSocketSharp.MessageEventArgs e) => Frames.Add(e);

    public static WebSocketServer Listen(string path)
    {
        var server = new WebSocketServer(IPAddress.Loopback, GameFixture.FreePort());
        server.AddWebSocketService<FrameRecorder>(path);
        server.Start();
        return server;
    }
}

/// <summary>
/// xUnit builds one GameFixture for every class marked [Collection("Game")] and disposes it after
/// the last of them.
/// </summary>
[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture>
{
}

[Collection("Game")]
public abstract class GameTest
{
    protected readonly GameFixture Fixture;

    protected GameTest(GameFixture fixture)
    {
        Fixture = fixture;
    }

    /// <summary>
    /// Looked up on each use, so after a load or a new game it gives the current game's component.
    /// </summary>
    protected static RemoteStorytellerGameComponent Component => Current.Game.GetComponent<RemoteStorytellerGameComponent>();

    protected static IncidentTargetTracker MapTracker => Component.FindTracker("Map_0");

    /// <summary>The last message that Next gave.</summary>
    protected JsonData LastMessage;

    /// <summary>The types of the messages that the last Next skipped.</summary>
    protected readonly List<string> Skipped = new();

    /// <summary>The Data of the next message of this type that matches, skipping the others.</summary>
    protected JsonData Next(string type, Func<JsonData, bool> match = null)
    {
        Skipped.Clear();
        // One 20-second deadline covers the whole search; each TryTake waits only for what is
        // left, and Math.Max keeps that from going negative.
        var deadline = DateTime.Now.AddSeconds(20);
        while (Fixture.Messages.TryTake(out var message, (int)Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds)))
        {
            if ((string)message["Type"] == type && (match == null || match(message["Data"])))
                return (LastMessage = message)["Data"];
            Skipped.Add((string)message["Type"]);
        }
        throw new Xunit.Sdk.XunitException($"No {type} message came that matches");
    }

    /// <summary>Sends a timeState after all that is queued, and waits for it.</summary>
    protected void Flush()
    {
        var done = new System.Threading.ManualResetEventSlim();
        // The worker runs this after everything it already holds, so once done is set, the work
        // queued before it has run.
        RimWorldRemoteStoryteller.Helpers.BackgroundWorker.Enqueue(done.Set);
        done.Wait(20000);
        // A speed change makes the mod send a timeState; waiting for it consumes every earlier
        // message, and Skipped then lists their types.
        Find.TickManager.CurTimeSpeed = TimeSpeed.Ultrafast;
        Next("timeState", d => (int)d["GameSpeed"] == (int)TimeSpeed.Ultrafast);
        Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;
    }

    /// <summary>
    /// Parses the number's JSON text, so an int such as -75 and a double both come out as a double,
    /// -75.0.
    /// </summary>
    protected static double Number(JsonData number) => double.Parse(number.ToJson(), System.Globalization.CultureInfo.InvariantCulture);

    protected void Drain()
    {
        while (Fixture.Messages.TryTake(out _))
        {
        }
    }

    protected void SendFromRelay(string json) => Fixture.RelayServer.WebSocketServices["/mod"].Sessions.Broadcast(json);

    protected static void TickToMultipleOf(int ticks)
    {
        // Ticks at least once, so from a multiple it goes on to the next: with 6000 at tick 12000
        // it stops at 18000.
        do Host.Tick(1);
        while (Find.TickManager.TicksGame % ticks != 0);
    }

    /// <summary>Runs the action with the console captured, and gives what it printed.</summary>
    protected static string Printed(Action action)
    {
        var original = Console.Out;
        var writer = new StringWriter();
        // Synchronized because the mod's other threads may print while the action runs; finally
        // restores the console even if the action throws.
        Console.SetOut(TextWriter.Synchronized(writer));
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(original);
        }
        return writer.ToString();
    }

    protected static IEnumerable<JsonData> Items(JsonData array) => Enumerable.Range(0, array.Count).Select(i => array[i]);

    /// <summary>
    /// Picks the first group whose comp lists that category name, or whose single incident has that
    /// name; First throws when none matches.
    /// </summary>
    protected static JsonData Group(JsonData target, string categoryOrIncident) => Items(target["IncidentGroups"]).First(g =>
        g["Comp"]["CategoryInfos"] != null && Items(g["Comp"]["CategoryInfos"]).Any(c => (string)c["Name"] == categoryOrIncident)
        || g["Comp"]["Incident"] != null && (string)g["Comp"]["Incident"]["Name"] == categoryOrIncident);

    protected static IncidentDef Incident(string defName) => DefDatabase<IncidentDef>.GetNamed(defName);
}
