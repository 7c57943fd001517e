// Stand-in for the game's save system (Verse): Scribe writes values, defs and deep objects to an
// XML file and reads them back, in the modes that the game's saving and loading go through.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    /// <summary>
    /// There is no ResolvingCrossRefs mode, unlike Verse, whose loading passes through it between
    /// LoadingVars and PostLoadInit.
    /// </summary>
    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        PostLoadInit
    }

    public enum LookMode
    {
        Value,
        Deep,
        Def
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        private static XmlElement _current;

        /// <summary>Runs body with node as the element that looks write into or read from.</summary>
        public static void Within(XmlElement node, Action body)
        {
            var previous = _current;
            _current = node;
            try
            {
                body();
            }
            finally
            {
                _current = previous;
            }
        }

        /// <summary>Exposes each object under a child element named by its type.</summary>
        public static void LookEach<T>(string label, IEnumerable<T> items) where T : IExposable
        {
            var node = Node(label);
            foreach (var item in items)
            {
                var child = mode == LoadSaveMode.Saving ? Add(node, item.GetType().Name) : node?[item.GetType().Name];
                if (child != null) Within(child, item.ExposeData);
            }
        }

        internal static void LookItem<T>(ref T value, string label, LookMode lookMode, T defaultValue = default)
        {
            if (mode == LoadSaveMode.Saving && value != null)
            {
                Save(_current, label, value, lookMode);
            }
            else if (mode == LoadSaveMode.LoadingVars)
            {
                var element = _current?[label];
                value = element == null ? defaultValue : (T)Load(element, typeof(T), lookMode);
            }
        }

        internal static XmlElement Node(string label) => mode == LoadSaveMode.Saving ? Add(_current, label) : _current?[label];

        internal static XmlElement Add(XmlElement parent, string name) =>
            (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));

        internal static void Save(XmlElement parent, string name, object item, LookMode lookMode)
        {
            var element = Add(parent, name);
            if (lookMode == LookMode.Deep)
                Within(element, ((IExposable)item).ExposeData);
            else
                element.InnerText = item is Def def ? def.defName : Convert.ToString(item, CultureInfo.InvariantCulture);
        }

        internal static object Load(XmlElement element, Type type, LookMode lookMode)
        {
            if (lookMode == LookMode.Deep)
            {
                var item = (IExposable)Activator.CreateInstance(type, true);
                Within(element, item.ExposeData);
                return item;
            }
            if (lookMode == LookMode.Def) return GenDefDatabase.GetDef(type, element.InnerText);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(element.InnerText);
        }
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// forceSave is ignored and any non-null value is saved even when it equals defaultValue,
        /// unlike Verse, which leaves such a value out unless forceSave is set.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false) =>
            Scribe.LookItem(ref value, label, LookMode.Value, defaultValue);
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def => Scribe.LookItem(ref value, label, LookMode.Def);
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Value)
        {
            if (Scribe.mode == LoadSaveMode.Saving && list != null)
            {
                var node = Scribe.Node(label);
                foreach (var item in list) Scribe.Save(node, "li", item, lookMode);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                list = Scribe.Node(label)?.ChildNodes.OfType<XmlElement>().Select(li => (T)Scribe.Load(li, typeof(T), lookMode)).ToList();
            }
        }

        public static void Look<TKey, TValue>(ref Dictionary<TKey, TValue> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving && dict != null)
            {
                var node = Scribe.Node(label);
                foreach (var pair in dict)
                {
                    // Each pair becomes one li with key and value children, whereas Verse saves a
                    // dictionary as separate keys and values lists.
                    var li = Scribe.Add(node, "li");
                    Scribe.Save(li, "key", pair.Key, keyLookMode);
                    Scribe.Save(li, "value", pair.Value, valueLookMode);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                dict = Scribe.Node(label)?.ChildNodes.OfType<XmlElement>().ToDictionary(
                    li => (TKey)Scribe.Load(li["key"], typeof(TKey), keyLookMode),
                    li => (TValue)Scribe.Load(li["value"], typeof(TValue), valueLookMode));
            }
        }
    }
}
