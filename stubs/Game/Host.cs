// Stand-in for what the game and HugsLib do around a mod: start-up (content folders, Verse.Mod
// subclasses, defs, translations, HugsLib mods with their Harmony patches), a new game, maps,
// ticks, the main menu, saving, loading and quitting. The example and the tests both drive it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using HarmonyLib;
using HugsLib;
using HugsLib.Settings;
using RimWorld;
using UnityEngine.SceneManagement;

namespace Verse
{
    public static class Host
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static List<ModContentPack> ContentPacks { get; } = new();

        public static List<Type> Types { get; } = new();

        public static List<ModBase> HugsLibMods { get; } = new();

        /// <summary>The mod's folder: the nearest folder above this program that holds About/About.xml.</summary>
        public static string ModFolder
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>Starts the game with its own content and the mod; settings are HugsLib's stored values.</summary>
        public static void Start(IDictionary<string, string> settings)
        {
            // Each HugsLib mod's assembly is patched unconditionally, whereas HugsLib skips
            // patching for a mod whose HarmonyAutoPatch is false.
            var gameContent = new ModContentPack(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Host).Assembly.CodeBase).LocalPath), "Content"));
            var modContent = new ModContentPack(ModFolder);
            ContentPacks.AddRange(new[] { gameContent, modContent });
            Types.AddRange(typeof(Host).Assembly.GetTypes());
            var modTypes = new List<Type>();
            foreach (var dll in Directory.GetFiles(Path.Combine(modContent.RootDir, "Assemblies"), "*.dll"))
            {
                Assembly assembly;
                try
                {
                    // One already on the program's own path is taken as is, as the game keeps one copy.
                    assembly = Assembly.Load(Path.GetFileNameWithoutExtension(dll));
                }
                catch (FileNotFoundException)
                {
                    assembly = Assembly.LoadFrom(dll);
                }
                modTypes.AddRange(assembly.GetTypes());
            }
            Types.AddRange(modTypes);

            foreach (var type in modTypes.Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                Activator.CreateInstance(type, AnyInstance, null, new object[] { modContent }, null);

            DirectXmlLoader.LoadDefs(ContentPacks);
            Translator.LoadKeyed(ContentPacks);
            foreach (var type in Types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);

            foreach (var type in modTypes.Where(t => typeof(ModBase).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var mod = (ModBase)Activator.CreateInstance(type, true);
                mod.ModContentPack = modContent;
                mod.Settings = new ModSettingsPack(settings);
                new Harmony(mod.ModIdentifier).PatchAll(type.Assembly);
                HugsLibMods.Add(mod);
                mod.DefsLoaded();
            }
        }

        public static Type FindType(string name) => Types.FirstOrDefault(t => t.FullName == name || t.Name == name)
                                                    ?? throw new ArgumentException("No type named " + name);

        /// <summary>One of each non-abstract subclass of T in the loaded assemblies, built for owner.</summary>
        public static List<T> MakeComponents<T>(object owner) =>
            Types.Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (T)Activator.CreateInstance(t, AnyInstance, null, new[] { owner }, null)).ToList();

        public static void NewGame()
        {
            new Game(DefDatabase<StorytellerDef>.AllDefs.First());
            StartGame();
        }

        private static void StartGame()
        {
            var game = Current.Game;
            game.components.ForEach(c => c.FinalizeInit());
            game.World.components.ForEach(c => c.FinalizeInit());
            game.Maps.ForEach(m => m.components.ForEach(c => c.FinalizeInit()));
            Current.ProgramState = ProgramState.Playing;
            HugsLibMods.ForEach(m => m.WorldLoaded());
        }

        public static void Tick(int count)
        {
            for (var i = 0; i < count; i++) Find.TickManager.DoSingleTick();
        }

        public static Map AddMap()
        {
            var map = Current.Game.MakeMap();
            map.components.ForEach(c => c.FinalizeInit());
            return map;
        }

        public static void RemoveMap(Map map)
        {
            var game = Current.Game;
            game.Maps.Remove(map);
            if (game.CurrentMap == map) game.CurrentMap = game.Maps.FirstOrDefault();
            map.components.ForEach(c => c.MapRemoved());
        }

        public static void GoToMainMenu()
        {
            Current.Game = null;
            Current.ProgramState = ProgramState.Entry;
            HugsLibMods.ForEach(m => m.SceneLoaded(new Scene()));
        }

        public static void SaveGame(string path)
        {
            var doc = new XmlDocument();
            var root = (XmlElement)doc.AppendChild(doc.CreateElement("savegame"));
            Scribe.mode = LoadSaveMode.Saving;
            // The game's data sits straight under the savegame root here, whereas the game's own
            // saves put a meta element and a game element beneath that root.
            Scribe.Within(root, Current.Game.ExposeData);
            Scribe.mode = LoadSaveMode.Inactive;
            doc.Save(path);
        }

        public static void LoadGame(string path)
        {
            if (Current.Game != null) GoToMainMenu();
            var doc = new XmlDocument();
            doc.Load(path);
            var game = new Game(DefDatabase<StorytellerDef>.AllDefs.First());
            // Only two passes run, whereas the game also runs a cross-reference resolving pass
            // between these two.
            foreach (var mode in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.PostLoadInit })
            {
                Scribe.mode = mode;
                Scribe.Within(doc.DocumentElement, game.ExposeData);
            }
            Scribe.mode = LoadSaveMode.Inactive;
            StartGame();
        }

        public static void ApplicationQuit() => HugsLibMods.ForEach(m => m.ApplicationQuit());
    }
}

// Only so that the mod's using directives for these namespaces resolve.
namespace Verse.AI
{
    public class Job
    {
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
    }
}
