// Stand-in for TextMeshPro, Unity's text renderer, which no registry serves: the members the
// plug-in calls. It draws nothing; it keeps what is set on it, estimates the text's size and
// makes a font asset from a TrueType/OpenType file. Not TextMeshPro's code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum TextAlignmentOptions { Center }
    public enum TextWrappingModes { Normal }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, SmallCaps = 2 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material = new Material();
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();

        // Null when the file is not a TrueType or OpenType font.
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            byte[] head = new byte[4];
            using (FileStream file = File.OpenRead(font.Path))
                if (file.Read(head, 0, 4) < 4) return null;
            uint tag = (uint)(head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3]);
            if (tag != 0x00010000 && tag != 0x4F54544F && tag != 0x74727565) return null; // 1.0, "OTTO", "true"
            TMP_FontAsset asset = new TMP_FontAsset { name = Path.GetFileNameWithoutExtension(font.Path) };
            asset.material.name = asset.name + " Material";
            asset.material.SetTexture(ShaderUtilities.ID_MainTex, new Texture { name = asset.name + " Atlas" });
            asset.material.SetFloat(ShaderUtilities.ID_GradientScale, atlasPadding + 1);
            asset.material.SetFloat(ShaderUtilities.ID_TextureWidth, atlasWidth);
            asset.material.SetFloat(ShaderUtilities.ID_TextureHeight, atlasHeight);
            return asset;
        }
    }

    public static class ShaderUtilities
    {
        public static int ID_MainTex = 1, ID_GradientScale = 2, ID_TextureWidth = 3, ID_TextureHeight = 4,
            ID_WeightNormal = 5, ID_WeightBold = 6, ID_OutlineColor = 7, ID_OutlineWidth = 8, ID_FaceDilate = 9,
            ID_OutlineSoftness = 10;
        public static string Keyword_Outline = "OUTLINE_ON";

        // The ids above are fixed; there is no shader to ask.
        public static void GetShaderPropertyIDs() { }

        // Shader ratios only matter to a renderer, and this one draws nothing.
        public static void UpdateShaderRatios(Material mat) { }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : MonoBehaviour
    {
        public string text = string.Empty;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public FontStyles fontStyle;
        public Color color = Color.white;
        public bool enableAutoSizing, richText = true, raycastTarget = true;
        public float fontSize = 36f, fontSizeMin, fontSizeMax = 72f;
        public Bounds textBounds { get; private set; }

        // A plain estimate on one line: a character is half the font size wide and the line is
        // as high as the font size, at 0.1 m per point; auto sizing shrinks it into the box.
        public void ForceMeshUpdate()
        {
            Vector2 box = ((RectTransform)transform).sizeDelta;
            int chars = text.Length;
            float size = fontSize;
            if (enableAutoSizing && chars > 0)
                size = Mathf.Clamp(Math.Min(box.x / (chars * 0.05f), box.y / 0.1f), fontSizeMin, fontSizeMax);
            textBounds = new Bounds(Vector3.zero, new Vector3(Math.Min(chars * 0.05f * size, box.x),
                chars > 0 ? Math.Min(0.1f * size, box.y) : 0f, 0f));
        }
    }
}
