/*
 * Static forwarder to a HugsLib logger that RemoteStorytellerMod's constructor assigns, so every
 * method here needs that assignment first. Info writes through Logger.Message, at the same level
 * as Message.
 */
using System;

namespace RimWorldRemoteStoryteller
{
    static class ModLogger
    {
        public static HugsLib.Utils.ModLogger Logger { get; set; }
        
        public static void Message(string message, params object[] substitutions)
        {
            Logger.Message(message, substitutions);
        }

        public static void Info(string message, params object[] substitutions)
        {
            Logger.Message(message, substitutions);
        }

        public static void Warning(string message, params object[] substitutions)
        {
            Logger.Warning(message, substitutions);
        }

        public static void Error(string message, params object[] substitutions)
        {
            Logger.Error(message, substitutions);
        }

        /// <summary>
        /// Takes loose objects rather than a format string; TraceFormat is the formatting variant.
        /// </summary>
        public static void Trace(params object[] strings)
        {
            Logger.Trace(strings);
        }

        public static void TraceFormat(string message, params object[] substitutions)
        {
            Logger.TraceFormat(message, substitutions);
        }

        /// <summary>
        /// Every optional argument passes straight through to HugsLib's ReportException.
        /// </summary>
        public static void ReportException(Exception e, string modIdentifier = null, bool reportOnceOnly = false,
            string location = null)
        {
            Logger.ReportException(e, modIdentifier, reportOnceOnly, location);
        }
    }
}
