using RimWorld;
using RimWorldRemoteStoryteller.Components;
using RimWorldRemoteStoryteller.Patches;
using UnityEngine;
using Verse;

namespace RimWorldRemoteStoryteller.UI
{
    [StaticConstructorOnStartup]
    public static class StorytellerUIExtension
    {
        private static Texture2D _remoteTexture;
        
        /// <summary>
        /// Called by injected code while the storyteller screen draws. This assumes a game exists,
        /// because Current.Game is used without a null check.
        /// </summary>
        public static void AddOptions(Listing_Standard infoListing)
        {
            infoListing.Gap(20);
            
            RemoteStorytellerGameComponent storyteller = Current.Game.GetComponent<RemoteStorytellerGameComponent>();
            bool rsEnabled = storyteller.Enabled;
            infoListing.CheckboxLabeled("RWRS_UI_Enable".Translate(), ref rsEnabled, "RWRS_UI_Tooltip_Disabled".Translate());
            // Set every frame with the checkbox value, so the component must handle a repeated
            // identical value.
            storyteller.SetEnabled(rsEnabled);

            if (storyteller.Enabled)
            {
                if (infoListing.ButtonText("Options".Translate()))
                {
                    Find.WindowStack.Add(new Page_RemoteStorytellerOptions());
                }
            }
        }

        static StorytellerUIExtension()
        {
            _remoteTexture = ContentFinder<Texture2D>.Get("RemoteStoryteller/Storyteller");
        }

        public static void DrawPortrait(Rect rect, Texture2D texture)
        {
            var storyteller = Current.Game.GetComponent<RemoteStorytellerGameComponent>();
            if (!storyteller.Enabled)
            {
                GUI.DrawTexture(rect, texture);
                return;
            }
            
            GUI.DrawTexture(rect, _remoteTexture);
            
            // The storyteller portrait is drawn at 60% size, centred across and flush with the
            // bottom. For example, a 100x100 rect gives a 60x60 overlay at x+20, y+40.
            int overlayWidth = (int)(rect.width * 0.6f);
            int overlayHeight = (int)(rect.height * 0.6f);

            float x = (rect.width - overlayWidth) / 2;
            float y = rect.height - overlayHeight;

            GUI.DrawTexture(new Rect(rect.x + x, rect.y + y, overlayWidth, overlayHeight), texture);
        }
    }
}
