// Stand-in for the game's interface (Verse, RimWorld). There is no screen: drawing prints what is
// drawn, one line an item, and the player's clicks and typing come from the host (PlayerInput) and
// take effect in the next drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace Verse
{
    /// <summary>What the player does next: a click on a labelled button or checkbox, or text typed into a field.</summary>
    public static class PlayerInput
    {
        private static string _clickLabel;
        private static int _clickOrder;
        private static int _typeField;
        private static string _typedText;
        private static readonly Dictionary<string, int> Seen = new();
        private static int _fields;

        /// <summary>Clicks the order-th control with this label (counted from 1).</summary>
        public static void Click(string label, int order = 1)
        {
            _clickLabel = label;
            _clickOrder = order;
        }

        /// <summary>Types into the field-th text field of a window (counted from 1).</summary>
        public static void Type(int field, string text)
        {
            _typeField = field;
            _typedText = text;
        }

        internal static void BeginWindow()
        {
            Seen.Clear();
            _fields = 0;
        }

        internal static bool Clicked(string label)
        {
            Seen.TryGetValue(label, out var count);
            Seen[label] = ++count;
            if (label != _clickLabel || count != _clickOrder) return false;
            _clickLabel = null;
            return true;
        }

        internal static string Typed(string text, out int field)
        {
            field = ++_fields;
            if (field != _typeField) return text;
            _typeField = 0;
            return _typedText;
        }
    }

    public static class Text
    {
        public static float LineHeight => 22f;
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label) => Console.WriteLine($"  Label \"{label}\"");

        public static string TextField(Rect rect, string text)
        {
            text = PlayerInput.Typed(text, out var field);
            Console.WriteLine($"  TextField {field}: \"{text}\"");
            return text;
        }

        public static bool ButtonText(Rect rect, string label)
        {
            Console.WriteLine($"  Button [{label}]");
            return PlayerInput.Clicked(label);
        }
    }

    public class Listing_Standard
    {
        /// <summary>
        /// Adds no space; RimWorld's Listing_Standard.Gap moves the listing's cursor down by the
        /// gap.
        /// </summary>
        public void Gap(float gapHeight = 12f) { }

        public void Label(string label) => Widgets.Label(default, label);

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (PlayerInput.Clicked(label)) checkOn = !checkOn;
            Console.WriteLine($"  Checkbox [{(checkOn ? "x" : " ")}] \"{label}\" (tooltip: {tooltip})");
        }

        public bool ButtonText(string label) => Widgets.ButtonText(default, label);

        /// <summary>
        /// Does nothing; RimWorld's End closes the GUI group that Begin opened, and this stub has
        /// no Begin.
        /// </summary>
        public void End() { }
    }

    public abstract class Window
    {
        public bool doCloseButton;
        public bool doCloseX;

        public virtual Vector2 InitialSize => new(500f, 500f);

        public abstract void DoWindowContents(Rect inRect);

        public virtual void PreOpen() { }

        public virtual void PreClose() { }
    }

    public class WindowStack
    {
        public List<Window> Windows { get; } = new();

        public void Add(Window window)
        {
            window.PreOpen();
            Windows.Add(window);
            Console.WriteLine($"Opened window {window.GetType().Name}");
        }

        public void TryRemove(Window window)
        {
            if (!Windows.Contains(window)) return;
            window.PreClose();
            Windows.Remove(window);
            Console.WriteLine($"Closed window {window.GetType().Name}");
        }

        public void WindowStackOnGUI()
        {
            foreach (var window in Windows.ToList())
            {
                PlayerInput.BeginWindow();
                Console.WriteLine($"Window {window.GetType().Name}:");
                window.DoWindowContents(new Rect(0f, 0f, window.InitialSize.x, window.InitialSize.y));
                // The stack draws a Close button after the contents and removes the window when it
                // is clicked; in RimWorld the window draws its own close button.
                if (window.doCloseButton && Widgets.ButtonText(default, "Close")) TryRemove(window);
            }
        }
    }
}

namespace RimWorld
{
    public abstract class Page : Window
    {
        public virtual string PageTitle => null;

        protected void DrawPageTitle(Rect rect) => Widgets.Label(new Rect(rect.x, rect.y, rect.width, 45f), PageTitle);

        protected Rect GetMainRect(Rect rect) => new(rect.x, rect.y + 45f, rect.width, rect.height - 45f - 38f);
    }

    public static class StorytellerUI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawStorytellerSelectionInterface(Rect rect, ref StorytellerDef chosenStoryteller, ref DifficultyDef difficulty,
            ref Difficulty difficultyValues, Listing_Standard infoListing)
        {
            GUI.DrawTexture(new Rect(rect.x, rect.y, 290f, 290f), chosenStoryteller.portraitLargeTex);
            if (Current.ProgramState == ProgramState.Entry)
            {
                foreach (var def in DefDatabase<StorytellerDef>.AllDefs)
                {
                    if (Widgets.ButtonText(rect, def.label)) chosenStoryteller = def;
                }
            }
            infoListing.Label($"{chosenStoryteller.label}, {difficulty.label}");
            infoListing.End();
        }
    }

    /// <summary>The storyteller page that the game opens while playing.</summary>
    public class Page_SelectStorytellerInGame : Page
    {
        public override string PageTitle => "Storyteller";

        public override void DoWindowContents(Rect rect)
        {
            DrawPageTitle(rect);
            var storyteller = Find.Storyteller;
            var before = storyteller.def;
            StorytellerUI.DrawStorytellerSelectionInterface(GetMainRect(rect), ref storyteller.def, ref storyteller.difficultyDef,
                ref storyteller.difficulty, new Listing_Standard());
            if (storyteller.def != before) storyteller.Notify_DefChanged();
        }
    }
}
