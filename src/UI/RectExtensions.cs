/*
 * Offset helpers measured from a Rect's edges: Left and Top add to x and y, Right and Bottom
 * subtract from the far edges, and Line steps down whole text lines. For Rect(10, 20, 100, 50),
 * Right(5) is 105 and Bottom(5) is 65.
 */
using UnityEngine;
using Verse;

namespace RimWorldRemoteStoryteller.UI
{
    static class RectExtensions
    {
        public static float Left(this Rect rect, float x)
        {
            return rect.x + x;
        }
    
        public static float Right(this Rect rect, float x)
        {
            return rect.x + rect.width - x;
        }
    
        public static float Top(this Rect rect, float y)
        {
            return rect.y + y;
        }
    
        public static float Bottom(this Rect rect, float y)
        {
            return rect.y + rect.height - y;
        }

        public static float Line(this Rect rect, float l)
        {
            return rect.y + Text.LineHeight * l;
        }
    }
    
    
}
