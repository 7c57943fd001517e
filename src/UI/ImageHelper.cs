/*
 * Declares ImageHelper, whose only member is an empty static GetImage method.
 */
using UnityEngine;
using Verse;

namespace RimWorldRemoteStoryteller.UI
{
    class ImageHelper
    {
        public static void GetImage()
        {
        }
    }
}
