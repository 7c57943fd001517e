// Plays the game's part for the mod: starts the game stand-in with the mod loaded as the game
// would, starts a new game, then turns each typed line into one thing that a player does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace Example
{
    public static class Program
    {
        private const string Help = "Commands: tick N | speed Paused|Normal|Fast|Superfast|Ultrafast | pause | storyteller DEFNAME | page | "
                                    + "click [ORDER] LABEL | type FIELD TEXT | close | relay URL | addmap | removemap | save [FILE] | load [FILE] | menu | quit";

        /// <summary>
        /// save and load write to and read from this file in the temp folder when no file name
        /// follows the command.
        /// </summary>
        private static readonly string SaveFile = Path.Combine(Path.GetTempPath(), "RemoteStoryteller.save.xml");

        public static void Main(string[] args)
        {
            // The first argument, if there is one, is the relay URL. It goes in under the
            // serverUrl key, the same setting handle that the relay command later changes.
            var relayUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            Host.Start(new Dictionary<string, string> { ["serverUrl"] = relayUrl });
            Host.NewGame();
            Console.WriteLine("New game started. " + Help);
            string line;
            // ReadLine gives null at the end of input, for example when a file of commands is
            // piped in. The game then quits just as it does on the quit command.
            while ((line = Console.ReadLine()) != null)
            {
                // A failing command does not end the session: "tick abc" makes int.Parse throw,
                // the message is printed and the next line is read.
                try
                {
                    if (!Run(line.Trim())) break;
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Could not run \"{line}\": {e.Message}");
                }
            }
            // Reached both after quit and at the end of input.
            Host.ApplicationQuit();
            Console.WriteLine("Quit the application");
        }

        /// <summary>Runs one command; false for quit.</summary>
        private static bool Run(string line)
        {
            // Splits only at the first space: "click 2 Accept now" gives the command "click" and
            // the rest "2 Accept now".
            var parts = line.Split(new[] { ' ' }, 2);
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            // Only save and load use file. An empty rest falls back to SaveFile.
            var file = rest == "" ? SaveFile : rest;
            switch (parts[0])
            {
                case "":
                    return true;
                case "quit":
                    return false;
                case "tick":
                    // An empty or non-numeric count throws here, and Main reports it.
                    Host.Tick(int.Parse(rest));
                    Console.WriteLine($"Ran {rest} ticks, now at tick {Find.TickManager.TicksGame}");
                    break;
                case "speed":
                    // Case is ignored, so "fast" works. Enum.Parse also takes numbers, so "2"
                    // gives Fast.
                    Find.TickManager.CurTimeSpeed = (TimeSpeed)Enum.Parse(typeof(TimeSpeed), rest, true);
                    Console.WriteLine($"Game speed is {Find.TickManager.CurTimeSpeed}");
                    break;
                case "pause":
                    // Pausing twice gives back the speed that was set before the first pause, not
                    // always Normal.
                    Find.TickManager.TogglePaused();
                    Console.WriteLine($"Game speed is {Find.TickManager.CurTimeSpeed}");
                    break;
                case "storyteller":
                    // An unknown name gets null from GetNamed, so the command throws at the latest
                    // when the label is read, and Main prints the error.
                    Find.Storyteller.def = DefDatabase<StorytellerDef>.GetNamed(rest);
                    Find.Storyteller.Notify_DefChanged();
                    Console.WriteLine($"Storyteller is {Find.Storyteller.def.label}");
                    break;
                case "page":
                    Find.WindowStack.Add(new Page_SelectStorytellerInGame());
                    // The click, type and close commands also end with one WindowStackOnGUI pass
                    // once the window stack has changed.
                    Find.WindowStack.WindowStackOnGUI();
                    break;
                case "click":
                    var words = rest.Split(new[] { ' ' }, 2);
                    // "click 2 Save" clicks the label "Save" with order 2. "click Save game" and
                    // "click 2" have no leading number followed by a label, so the whole rest is
                    // the label.
                    if (words.Length == 2 && int.TryParse(words[0], out var order))
                        PlayerInput.Click(words[1], order);
                    else
                        PlayerInput.Click(rest);
                    Console.WriteLine($"Clicked \"{rest}\"");
                    Find.WindowStack.WindowStackOnGUI();
                    break;
                case "type":
                    var field = rest.Split(new[] { ' ' }, 2);
                    // A field index is required, and the text may be empty: "type 0" types "" into
                    // field 0.
                    PlayerInput.Type(int.Parse(field[0]), field.Length > 1 ? field[1] : "");
                    Console.WriteLine($"Typed into text field {field[0]}");
                    Find.WindowStack.WindowStackOnGUI();
                    break;
                case "close":
                    // The last window in the list is the topmost one, so it is the one removed.
                    var top = Find.WindowStack.Windows.LastOrDefault();
                    if (top != null) Find.WindowStack.TryRemove(top);
                    else Console.WriteLine("No window is open");
                    Find.WindowStack.WindowStackOnGUI();
                    break;
                case "relay":
                    // Only the first HugsLib mod is changed. SettingsChanged runs after the new
                    // value is set, so it sees that value.
                    var mod = Host.HugsLibMods.First();
                    mod.Settings.Handles["serverUrl"].StringValue = rest;
                    mod.SettingsChanged();
                    Console.WriteLine($"Relay server setting is {rest}");
                    break;
                case "addmap":
                    Console.WriteLine($"Added map {Host.AddMap().GetUniqueLoadID()}");
                    break;
                case "removemap":
                    // Last() throws when there are no maps. Otherwise the newest map is removed.
                    var map = Find.Maps.Last();
                    Host.RemoveMap(map);
                    Console.WriteLine($"Removed map {map.GetUniqueLoadID()}");
                    break;
                case "save":
                    Host.SaveGame(file);
                    Console.WriteLine($"Saved the game to {file}");
                    break;
                case "load":
                    Host.LoadGame(file);
                    Console.WriteLine($"Loaded the game from {file}");
                    break;
                case "menu":
                    Host.GoToMainMenu();
                    Console.WriteLine("Back at the main menu");
                    break;
                default:
                    Console.WriteLine($"Unknown command \"{parts[0]}\". {Help}");
                    break;
            }
            return true;
        }
    }
}
