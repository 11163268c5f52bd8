/*
 * Ten named label colours with matching hex values, looked up by index.
 */
using UnityEngine;

namespace ChestTag
{
    internal static class Palette
    {
        internal static readonly string[] Names =
            { "Gold", "Cream", "White", "Red", "Orange",
              "Green", "Teal", "Blue", "Purple", "Pink" };

        private static readonly string[] Hex =
            { "#FFD447", "#FFDE8A", "#FFFFFF", "#FF4F4F", "#F28C28",
              "#12FF12", "#2EC4B6", "#5CC1FF", "#9A26FF", "#FF4FCA" };

        internal static int Count { get { return Names.Length; } }

        internal static Color Get(int index)
        {
            Color color;
            // Out-of-range indexes or unparsable entries give white.
            if (index >= 0 && index < Hex.Length
                && ColorUtility.TryParseHtmlString(Hex[index], out color))
                return color;
            return Color.white;
        }

        internal static byte Step(byte index, int delta)
        {
            // Steps wrap both ways: index 9 plus 1 gives 0, and index 0 minus 1 gives -1 % 10 =
            // -1, then 9.
            int next = (index + delta) % Count;
            if (next < 0) next += Count;
            return (byte)next;
        }
    }
}
