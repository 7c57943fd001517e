/*
 * Options window that shows the invite link and edits the password. PreOpen copies the stored
 * password into _password, and the window edits that copy each frame. PreClose saves it through
 * SetPassword, which also reapplies the server URL and sends an init message on every close, even
 * when nothing changed.
 */
using RimWorldRemoteStoryteller.Helpers;
using UnityEngine;
using Verse;

namespace RimWorldRemoteStoryteller.UI
{
    public class Page_RemoteStorytellerOptions: RimWorld.Page
    {
        private string _password;
        public override string PageTitle => "RWRS_Mod_Title".Translate();

        public override Vector2 InitialSize => new Vector2(650f, 190f);

        public Page_RemoteStorytellerOptions()
        {
            this.doCloseButton = true;
            this.doCloseX = true;
        }

        public override void DoWindowContents(Rect rect)
        {
            this.DrawPageTitle(rect);

            var mrect = GetMainRect(rect);
            
            Widgets.Label(new Rect(mrect.x, mrect.y, 750f, Text.LineHeight), "RWRS_UI_Invite_Link".Translate());
            // The returned text is ignored, so edits are dropped each frame and the field only
            // displays the link; with a 600-wide rect the field spans x+85 to x+495 and Copy
            // starts at x+500.
            Widgets.TextField(new Rect(mrect.x+85, mrect.y, mrect.width-85-105, Text.LineHeight), RemoteStorytellerMod.Instance.InviteLink);
            if (Widgets.ButtonText(new Rect(mrect.x+mrect.width-100f, mrect.y, 95, Text.LineHeight), "Copy"))
            {
                GUIUtility.systemCopyBuffer = RemoteStorytellerMod.Instance.InviteLink;
            }
            
            // This row sits one text line below the first through RectExtensions.Line.
            Widgets.Label(new Rect(mrect.x, mrect.Line(1), 750f, Text.LineHeight), "RWRS_UI_Password".Translate());
            _password = Widgets.TextField(new Rect(mrect.x+85, mrect.Line(1), 200, Text.LineHeight), _password);
            if (Widgets.ButtonText(new Rect(mrect.Left(290), mrect.Line(1), 95, Text.LineHeight), "Random".Translate()))
            {
                _password = RandomString.Next(8);
            }

            if (Widgets.ButtonText(new Rect(mrect.Left(390), mrect.Line(1), 95, Text.LineHeight), "Copy".Translate()))
            {
                GUIUtility.systemCopyBuffer = _password;
            }
        }

        public override void PreOpen()
        {
            base.PreOpen();
            _password = RemoteStorytellerMod.Instance.Password;
        }

        public override void PreClose()
        {
            base.PreClose();
            RemoteStorytellerMod.Instance.SetPassword(_password);
        }
    }
}
