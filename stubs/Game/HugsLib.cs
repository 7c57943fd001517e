// Stand-in for HugsLib: the mod base class, its settings and its logger. Settings are not kept in
// a file here: the host hands in the stored values.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using HugsLib.Settings;
using UnityEngine.SceneManagement;
using Verse;

namespace HugsLib
{
    public abstract class ModBase
    {
        public abstract string ModIdentifier { get; }

        protected Utils.ModLogger Logger { get; }

        public ModSettingsPack Settings { get; internal set; }

        public ModContentPack ModContentPack { get; internal set; }

        protected ModBase()
        {
            Logger = new Utils.ModLogger(ModIdentifier);
        }

        public virtual void DefsLoaded() { }

        public virtual void SettingsChanged() { }

        public virtual void ApplicationQuit() { }

        public virtual void Update() { }

        public virtual void WorldLoaded() { }

        public virtual void SceneLoaded(Scene scene) { }
    }
}

namespace HugsLib.Settings
{
    public class ModSettingsPack
    {
        private readonly IDictionary<string, string> _stored;

        public Dictionary<string, SettingHandle> Handles { get; } = new();

        public ModSettingsPack(IDictionary<string, string> stored)
        {
            _stored = stored ?? new Dictionary<string, string>();
        }

        public SettingHandle<T> GetHandle<T>(string settingName, string title, string description, T defaultValue = default)
        {
            var handle = new SettingHandle<T> { Title = title, Value = defaultValue };
            if (_stored.TryGetValue(settingName, out var stored)) handle.StringValue = stored;
            Handles[settingName] = handle;
            Log.Message($"Setting {settingName}: \"{title}\" = {handle.StringValue}");
            return handle;
        }
    }

    public abstract class SettingHandle
    {
        public string Title { get; set; }

        public abstract string StringValue { get; set; }
    }

    public class SettingHandle<T> : SettingHandle
    {
        public T Value { get; set; }

        public override string StringValue
        {
            get => Convert.ToString(Value, CultureInfo.InvariantCulture);
            set => Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }
    }
}

namespace HugsLib.Utils
{
    public class ModLogger
    {
        private readonly string _prefix;

        public ModLogger(string prefix)
        {
            _prefix = prefix;
        }

        /// <summary>
        /// Prints to the console with a text level tag, whereas HugsLib's logger writes to the
        /// game's log at the log's own message, warning and error levels.
        /// </summary>
        private void Write(string level, string message, object[] substitutions)
        {
            if (substitutions != null && substitutions.Length > 0) message = string.Format(message, substitutions);
            Console.WriteLine($"[{_prefix}] {level}{message}");
        }

        public void Message(string message, params object[] substitutions) => Write("", message, substitutions);

        public void Warning(string message, params object[] substitutions) => Write("Warning: ", message, substitutions);

        public void Error(string message, params object[] substitutions) => Write("Error: ", message, substitutions);

        public void Trace(params object[] strings) => Write("Trace: ", string.Join(" ", strings), null);

        public void TraceFormat(string message, params object[] substitutions) => Write("Trace: ", message, substitutions);

        public void ReportException(Exception e, string modIdentifier = null, bool reportOnceOnly = false, string location = null)
        {
            // The modIdentifier and reportOnceOnly arguments are ignored, so a repeated exception
            // is written every time.
            Write("Exception: ", $"{location} {e}", null);
        }
    }
}
