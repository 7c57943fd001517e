// Stand-in for the game's running state (Verse, RimWorld, RimWorld.Planet): the game, its world,
// maps, pawns, ticks and letters, with its components filled by reflection as the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace RimWorld
{
    public interface IIncidentTarget
    {
        int Tile { get; }

        StoryState StoryState { get; }

        IEnumerable<IncidentTargetTagDef> IncidentTargetTags();

        string GetUniqueLoadID();
    }

    public class Faction
    {
        public string Name { get; set; }
    }

    public class FactionManager
    {
        public Faction OfPlayer { get; } = new() { Name = "New Arrivals" };
    }
}

namespace RimWorld.Planet
{
    public abstract class WorldComponent : Verse.IExposable
    {
        public World world;

        protected WorldComponent(World world)
        {
            this.world = world;
        }

        public virtual void FinalizeInit() { }

        public virtual void ExposeData() { }
    }

    public class WorldInfo
    {
        public string name = "Stand-in World";
    }

    public class Tile
    {
        public BiomeDef biome;
        public Vector2 longLat;
    }

    public class WorldGrid
    {
        public readonly List<Tile> tiles = new();

        public Tile this[int tileID] => tiles[tileID];

        public Vector2 LongLatOf(int tileID) => tiles[tileID].longLat;
    }

    public class MapParent
    {
        public string Label { get; set; }
    }

    public class Caravan : IIncidentTarget
    {
        public string Name { get; set; }
        public List<Verse.Pawn> pawns = new();
        public int Tile { get; set; }
        public StoryState StoryState { get; } = new();

        public IEnumerable<IncidentTargetTagDef> IncidentTargetTags() => new[] { IncidentTargetTagDefOf.Caravan };

        public string GetUniqueLoadID() => "Caravan_" + Name;
    }

    public class WorldObjectsHolder
    {
        public List<Caravan> Caravans { get; } = new();
    }

    public class World : IIncidentTarget
    {
        public WorldInfo info = new();
        public WorldGrid grid = new();
        public WorldObjectsHolder worldObjects = new();
        public FactionManager factionManager = new();
        public List<WorldComponent> components;

        public World()
        {
            components = Verse.Host.MakeComponents<WorldComponent>(this);
        }

        public int Tile => -1;

        public StoryState StoryState { get; } = new();

        public IEnumerable<IncidentTargetTagDef> IncidentTargetTags() => new[] { IncidentTargetTagDefOf.World };

        public string GetUniqueLoadID() => "World";

        public T GetComponent<T>() where T : WorldComponent => components.OfType<T>().FirstOrDefault();
    }
}

namespace Verse
{
    public enum ProgramState
    {
        Entry,
        Playing
    }

    public static class Current
    {
        public static Game Game { get; set; }

        public static ProgramState ProgramState { get; set; }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }

        public virtual void FinalizeInit() { }

        public virtual void ExposeData() { }
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;

        protected MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void FinalizeInit() { }

        public virtual void MapRemoved() { }

        public virtual void ExposeData() { }
    }

    public class Name
    {
        public Name(string full)
        {
            ToStringFull = full;
        }

        public string ToStringFull { get; }
    }

    public class Pawn
    {
        public Name Name;
        public string KindLabel = "colonist";
        public Faction Faction;

        public string GetUniqueLoadID() => "Thing_Human_" + Name.ToStringFull.Replace(' ', '_');
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawns = new();

        public IEnumerable<Pawn> PawnsInFaction(Faction faction) => AllPawns.Where(p => p.Faction == faction);
    }

    public class Map : IIncidentTarget
    {
        public int uniqueID;
        public MapParent Parent;
        public MapPawns mapPawns = new();
        public List<MapComponent> components;

        public Map(int uniqueID, int tile)
        {
            this.uniqueID = uniqueID;
            Tile = tile;
            Parent = new MapParent { Label = "Settlement " + uniqueID };
            components = Host.MakeComponents<MapComponent>(this);
        }

        public int Tile { get; }

        public StoryState StoryState { get; } = new();

        /// <summary>
        /// Every map gives only Map_PlayerHome here, unlike the game, where a map takes its tags
        /// from the world object it belongs to.
        /// </summary>
        public IEnumerable<IncidentTargetTagDef> IncidentTargetTags() => new[] { IncidentTargetTagDefOf.Map_PlayerHome };

        public string GetUniqueLoadID() => "Map_" + uniqueID;

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();
    }

    public enum TimeSpeed
    {
        Paused,
        Normal,
        Fast,
        Superfast,
        Ultrafast
    }

    public class TickManager
    {
        /// <summary>
        /// A fixed offset between game and absolute ticks in this stub. The game works this offset
        /// out when a game starts.
        /// </summary>
        private const int GameStartAbsTick = 300000;
        public int ticksGame;
        private TimeSpeed _curTimeSpeed = TimeSpeed.Normal;
        private TimeSpeed _prePauseTimeSpeed = TimeSpeed.Normal;

        public int TicksGame => ticksGame;

        public int TicksAbs => ticksGame + GameStartAbsTick;

        public TimeSpeed CurTimeSpeed
        {
            get => _curTimeSpeed;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _curTimeSpeed = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TogglePaused()
        {
            if (_curTimeSpeed != TimeSpeed.Paused)
            {
                _prePauseTimeSpeed = _curTimeSpeed;
                _curTimeSpeed = TimeSpeed.Paused;
            }
            else
            {
                _curTimeSpeed = _prePauseTimeSpeed;
            }
        }

        /// <summary>
        /// Only the game components and the storyteller tick in this stub. The game also ticks the
        /// world, each map and the things on those maps.
        /// </summary>
        public void DoSingleTick()
        {
            ticksGame++;
            foreach (var component in Current.Game.components)
                component.GameComponentTick();
            Find.Storyteller.StorytellerTick();
        }
    }

    public class Letter
    {
        public int ID;
        public LetterDef def;
        public string Label;
        public int arrivalTick;

        public void Received() => Console.WriteLine($"Letter received: {Label} ({def?.defName})");
    }

    public class ChoiceLetter : Letter
    {
        public string title;
        public string Text;
    }

    public class LetterStack
    {
        private readonly List<Letter> _letters = new();
        private int _nextId = 1;

        public List<Letter> LettersListForReading => _letters;

        /// <summary>
        /// debugInfo, delayTicks and playSound are ignored in this stub, where playSound lets the
        /// game play the letter's arrival sound.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveLetter(Letter let, string debugInfo = null, int delayTicks = 0, bool playSound = true)
        {
            let.ID = _nextId++;
            let.arrivalTick = Find.TickManager.TicksGame;
            _letters.Add(let);
            let.Received();
        }
    }

    public class Game : IExposable
    {
        public TickManager tickManager = new();
        public LetterStack letterStack = new();
        public Storyteller storyteller;
        public World World;
        public List<Map> Maps = new();
        public Map CurrentMap;
        public List<GameComponent> components;
        private int _nextMapId;

        /// <summary>
        /// Builds a fixed world here: four tiles, one map with three colonists and one caravan. The
        /// game instead generates the world and the colony from its setup pages.
        /// </summary>
        public Game(StorytellerDef storytellerDef)
        {
            Current.Game = this;
            storyteller = new Storyteller(storytellerDef, DefDatabase<DifficultyDef>.AllDefs.First());
            World = new World();
            var biome = DefDatabase<BiomeDef>.AllDefs.First();
            foreach (var longLat in new[] { new Vector2(-75f, 40f), new Vector2(20f, 50f), new Vector2(140f, -30f), new Vector2(0f, 0f) })
                World.grid.tiles.Add(new Tile { biome = biome, longLat = longLat });
            var player = World.factionManager.OfPlayer;
            var map = MakeMap();
            foreach (var name in new[] { "Ada Lane", "Bo Reyes", "Cy Marsh" })
                map.mapPawns.AllPawns.Add(new Pawn { Name = new Name(name), Faction = player });
            World.worldObjects.Caravans.Add(new Caravan
            {
                Name = "Caravan 1", Tile = 3,
                pawns = { new Pawn { Name = new Name("Dee Ford"), Faction = player } }
            });
            components = Host.MakeComponents<GameComponent>(this);
        }

        public Map MakeMap()
        {
            var map = new Map(_nextMapId, _nextMapId % World.grid.tiles.Count);
            _nextMapId++;
            Maps.Add(map);
            CurrentMap ??= map;
            return map;
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Saves far less than the game: only ticks, storyteller, map count, components and story
        /// states. On load, MakeMap rebuilds missing maps without their pawns.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.ticksGame, "ticksGame");
            Scribe_Defs.Look(ref storyteller.def, "storyteller");
            if (Scribe.mode == LoadSaveMode.LoadingVars) storyteller.InitializeStorytellerComps();
            var mapCount = Maps.Count;
            Scribe_Values.Look(ref mapCount, "mapCount");
            while (Maps.Count < mapCount) MakeMap();
            Scribe.LookEach("components", components);
            Scribe.LookEach("world", World.components.Append<IExposable>(World.StoryState));
            for (var i = 0; i < Maps.Count; i++) Scribe.LookEach("map" + i, Maps[i].components.Append<IExposable>(Maps[i].StoryState));
        }
    }

    public static class Find
    {
        public static Storyteller Storyteller => Current.Game?.storyteller;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static World World => Current.Game?.World;
        public static List<Map> Maps => Current.Game?.Maps;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static WorldGrid WorldGrid => World?.grid;
        public static WorldObjectsHolder WorldObjects => World?.worldObjects;
        public static FactionManager FactionManager => World?.factionManager;
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static WindowStack WindowStack { get; } = new();
    }
}
