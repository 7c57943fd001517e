/*
 * Runs as a Mod constructor and patches every public XmlDocument method whose name starts with
 * Load, so each document later loaded through them gets a postfix. The postfix walks the tree and,
 * in text directly under label, labelNoun or description elements, rewrites Brain to Brian and
 * brain to brian. For example, "Brain damage" becomes "Brian damage".
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace RimWorldRemoteStoryteller
{
    class PreMod: Mod
    {
        public PreMod(ModContentPack modContentPack) : base(modContentPack)
        {
            Log.Message("rwrs pre init");

            var harmony = new Harmony("rwrsPreInit");

            var methods = typeof(System.Xml.XmlDocument).GetMethods().Where(m => m.Name.StartsWith("Load"));
            foreach (var method in methods)
            {
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(PreMod).GetMethod(nameof(Postfix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
        }
        
        static void Postfix(System.Xml.XmlDocument __instance)
        {
            try
            {

                // Any exception from the walk is discarded, so the load itself still completes
                // normally.
                foreach (System.Xml.XmlNode node in __instance.ChildNodes)
                {
                    WalkNode(node);
                }
                
            }
            catch (Exception)
            {
            }
        }

        static void WalkNode(System.Xml.XmlNode node)
        {
            // Only leaves are examined; an element holding text has the text node as its child, so
            // recursion reaches it.
            if (node.ChildNodes.Count > 0)
            {
                foreach (System.Xml.XmlNode childNode in node.ChildNodes)
                {
                    WalkNode(childNode);
                }
            }
            else
            {
                if (node.Name != "#text") return;
                
                // The parent check limits edits to these three element names wherever they appear
                // in the document.
                if(node.ParentNode.Name == "label" || node.ParentNode.Name == "labelNoun" || node.ParentNode.Name == "description")
                {
                    string value = node.InnerText;
                    if (value.IndexOf("brain", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        
                        node.InnerText = value.Replace("Brain", "Brian").Replace("brain", "brian");    
                    }
                }
                
            }
        }
    }
}
