// Stand-in for the game's defs (Verse, RimWorld): the def types that the mod reads, the def
// database, and the loader that reads every Defs/*.xml of a content folder with XmlDocument.Load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using UnityEngine;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;

        public virtual void ResolveReferences() { }
    }

    public class LetterDef : Def
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> Defs = new();

        public static List<T> AllDefsListForReading => Defs;

        public static IEnumerable<T> AllDefs => Defs;

        public static void Add(T def) => Defs.Add(def);

        public static T GetNamed(string defName)
        {
            var def = Defs.FirstOrDefault(d => d.defName == defName);
            if (def == null) Log.Error($"Could not find {typeof(T).Name} named {defName}");
            return def;
        }
    }

    /// <summary>Reaches DefDatabase&lt;T&gt; for a type known only at run time.</summary>
    public static class GenDefDatabase
    {
        public static Def GetDef(Type type, string defName) =>
            (Def)typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamed").Invoke(null, new object[] { defName });

        public static void Add(Def def) =>
            typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
    }

    public static class DirectXmlLoader
    {
        private static readonly List<Action> CrossRefs = new();

        public static void LoadDefs(IEnumerable<ModContentPack> packs)
        {
            var loaded = new List<Def>();
            foreach (var pack in packs)
            {
                var folder = Path.Combine(pack.RootDir, "Defs");
                if (!Directory.Exists(folder)) continue;
                foreach (var file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    // Every child element becomes a def of the type its tag names, and Abstract
                    // and ParentName are never read here. The game, by contrast, copies parent
                    // fields into child defs and keeps abstract defs out of the database.
                    foreach (var element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                    {
                        var def = (Def)ParseObject(element, Host.FindType(element.Name));
                        GenDefDatabase.Add(def);
                        loaded.Add(def);
                    }
                }
            }

            // Def references are resolved once every file is read, in the order they were met.
            CrossRefs.ForEach(resolve => resolve());
            CrossRefs.Clear();
            loaded.ForEach(def => def.ResolveReferences());

            foreach (var type in Host.Types.Where(t => t.IsDefined(typeof(RimWorld.DefOf), false)))
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    field.SetValue(null, GenDefDatabase.GetDef(field.FieldType, field.Name));
            }
        }

        private static object ParseObject(XmlElement element, Type type)
        {
            var className = element.GetAttribute("Class");
            if (className != "") type = Host.FindType(className);
            var result = Activator.CreateInstance(type);
            foreach (var child in element.ChildNodes.OfType<XmlElement>())
            {
                var field = type.GetField(child.Name);
                if (field == null)
                    Log.Error($"{type.Name} has no field {child.Name}");
                else
                    ParseValue(child, field.FieldType, value => field.SetValue(result, value));
            }
            return result;
        }

        /// <summary>Hands the value to set, at once or, for a def reference, once all defs are read.</summary>
        private static void ParseValue(XmlElement element, Type type, Action<object> set)
        {
            var text = element.InnerText.Trim();
            if (typeof(Def).IsAssignableFrom(type))
            {
                CrossRefs.Add(() => set(GenDefDatabase.GetDef(type, text)));
            }
            else if (type == typeof(Type))
            {
                set(Host.FindType(text));
            }
            else if (type == typeof(IntRange))
            {
                var parts = text.Split('~');
                set(new IntRange(int.Parse(parts[0]), int.Parse(parts[1])));
            }
            else if (type == typeof(Vector2))
            {
                var parts = text.Trim('(', ')').Split(',');
                set(new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture)));
            }
            else if (type.IsEnum)
            {
                set(Enum.Parse(type, text));
            }
            else if (type == typeof(string) || type.IsPrimitive)
            {
                set(Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                set(list);
                foreach (var item in element.ChildNodes.OfType<XmlElement>())
                    ParseValue(item, type.GetGenericArguments()[0], value => list.Add(value));
            }
            else
            {
                set(ParseObject(element, type));
            }
        }
    }

    public static class Translator
    {
        private static readonly Dictionary<string, string> Keyed = new();

        public static string Translate(this string key) => Keyed.TryGetValue(key, out var text) ? text : key;

        public static void LoadKeyed(IEnumerable<ModContentPack> packs)
        {
            foreach (var pack in packs)
            {
                var folder = Path.Combine(pack.RootDir, "Languages", "English", "Keyed");
                if (!Directory.Exists(folder)) continue;
                foreach (var file in Directory.GetFiles(folder, "*.xml"))
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    foreach (var element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                        Keyed[element.Name] = element.InnerText;
                }
            }
        }
    }

    public class ModMetaData
    {
        public string ModVersion { get; }

        public ModMetaData(string rootDir)
        {
            var about = Path.Combine(rootDir, "About", "About.xml");
            if (!File.Exists(about)) return;
            var doc = new XmlDocument();
            doc.Load(about);
            ModVersion = doc.DocumentElement["modVersion"]?.InnerText;
        }
    }

    public class ModContentPack
    {
        public string RootDir { get; }

        public ModMetaData ModMetaData { get; }

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            ModMetaData = new ModMetaData(rootDir);
        }
    }

    public abstract class Mod
    {
        public ModContentPack Content { get; }

        protected Mod(ModContentPack content)
        {
            Content = content;
        }
    }

    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (Host.ContentPacks.Any(p => File.Exists(Path.Combine(p.RootDir, "Textures", itemPath + ".png"))))
                return new Texture2D(itemPath) as T;
            if (reportFailure) Log.Error($"Could not load {typeof(T).Name} at {itemPath}");
            return null;
        }
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);

        public static void Warning(string text) => Console.WriteLine("Warning: " + text);

        public static void Error(string text) => Console.WriteLine("Error: " + text);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class SteamUtility
    {
        /// <summary>
        /// Gives the operating system user name in this stub, where the game gives the player's
        /// Steam persona name.
        /// </summary>
        public static string SteamPersonaName => Environment.UserName;
    }
}
