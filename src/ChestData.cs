/*
 * Stores a chest's tag as one versioned byte array under a fixed ZDO key, and cleans player text
 * and icon names. Write always emits the newest layout: version, text, face, color, a reserved
 * zero byte, then icon. Read walks the same order and stops early for older versions. TagData
 * holds the decoded values; its Pack and Unpack carry face and color in one int beside the two
 * strings.
 */
using System.Text;

namespace ChestTag
{
    internal struct TagData
    {
        public string Text;
        public LabelFace Face;
        public byte Color;

        /// <summary>Bare prefab name of the supplied icon item; empty means no icon.</summary>
        public string Icon;

        /// <summary>
        /// An icon alone is enough to show the label.
        /// </summary>
        public bool IsVisible { get { return !string.IsNullOrEmpty(Text) || !string.IsNullOrEmpty(Icon); } }

        internal static TagData Empty
        {
            get
            {
                return new TagData { Text = string.Empty, Face = LabelFace.Front, Color = 0, Icon = string.Empty };
            }
        }

        internal int Pack()
        {
            // Face fills the low byte and Color the next, so Color 3 with face value 1 packs to 1
            // + 768 = 769.
            return (byte)Face | (Color << 8);
        }

        internal static TagData Unpack(string text, int packed, string icon)
        {
            TagData data = Empty;
            data.Text = text;
            data.Icon = icon ?? string.Empty;
            int faceInt = packed & 0xFF;
            // Out-of-range faces fall back to Front, and colors at or above Palette.Count fall
            // back to 0, so a color byte of 12 becomes 0.
            data.Face = (faceInt >= (int)LabelFace.Front && faceInt <= (int)LabelFace.RightSide)
                ? (LabelFace)faceInt : LabelFace.Front;
            int colorInt = (packed >> 8) & 0xFF;
            data.Color = colorInt < Palette.Count ? (byte)colorInt : (byte)0;
            return data;
        }
    }

    internal static class ChestData
    {
        private const string Key = "ChestTag.v1";
        private const byte Version = 4;

        public static TagData Read(ZDO zdo)
        {
            TagData data = TagData.Empty;
            if (zdo == null) return data;
            byte[] raw = zdo.GetByteArray(Key, null);
            if (raw == null || raw.Length == 0) return data;
            try
            {
                ZPackage pkg = new ZPackage(raw);
                byte version = pkg.ReadByte();
                // Unknown versions yield the empty tag rather than a misread layout.
                if (version < 1 || version > Version) return data;
                data.Text = pkg.ReadString();
                if (version >= 2)
                {
                    byte face = pkg.ReadByte();
                    data.Face = (face >= (byte)LabelFace.Front && face <= (byte)LabelFace.RightSide)
                        ? (LabelFace)face : LabelFace.Front;
                }
                if (version >= 3)
                {
                    byte color = pkg.ReadByte();
                    data.Color = color < Palette.Count ? color : (byte)0;
                    pkg.ReadByte(); // reserved
                }
                // Icons are cleaned on read, so a malformed name from any writer becomes empty.
                if (version >= 4) data.Icon = SanitizeIcon(pkg.ReadString());
                return data;
            }
            catch
            {
                // Any read that throws on truncated bytes gives the empty tag, not a partly filled
                // one.
                return TagData.Empty;
            }
        }

        public static void Write(ZDO zdo, TagData data)
        {
            ZPackage pkg = new ZPackage();
            // Field order must match Read; a new field needs a higher Version and a matching
            // version check there.
            pkg.Write(Version);
            pkg.Write(data.Text ?? string.Empty);
            pkg.Write((byte)data.Face);
            pkg.Write(data.Color);
            pkg.Write((byte)0); // reserved
            pkg.Write(data.Icon ?? string.Empty);
            zdo.Set(Key, pkg.GetArray());
        }

        /// <summary>Icon values arrive from any Valheim client; keep just a clean prefab-name
        /// shape so they can never be mistaken for markup or control characters.</summary>
        public static string SanitizeIcon(string raw)
        {
            // A failing value is rejected whole, not stripped.
            if (string.IsNullOrEmpty(raw) || raw.Length > 64) return string.Empty;
            foreach (char c in raw)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return string.Empty;
            return raw;
        }

        /// <summary>Strips markup-forbidden characters and trims to maxLength.</summary>
        public static string Sanitize(string raw, int maxLength)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            StringBuilder sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                if (c == '<' || c == '>') continue;
                if (c == '\r' || c == '\n' || c == '\t') continue;
                sb.Append(c);
            }
            // Stripping comes before trimming and cutting, so ' Ore <1>' followed by a newline
            // becomes 'Ore 1'.
            string result = sb.ToString().Trim();
            if (result.Length > maxLength) result = result.Substring(0, maxLength);
            return result;
        }
    }
}
