/*
 * Checks how a chest's floating label and icon are built, placed and restyled from the plug-in's
 * settings. Each test loads the plug-in and aims the player at a chest through the shared base
 * class, names the chest with the edit keys or writes tag data to its ZDO, then calls Host.Frame
 * so the plug-in applies the change before asserting on the label's TextMeshPro and the icon's
 * SpriteRenderer. The tests cover live setting changes, wardrobe placement, icon placement, hiding
 * by distance, headless servers, and font selection and fallback.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ChestTag.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace ChestTag.Tests
{
    public class LabelTests : PluginTest
    {
        [Fact]
        public void TheLabelIsLaidOnTheChestAndFollowsTheSettings()
        {
            Container chest = LookAt();
            Name("Ore");
            TextMeshPro label = Label(chest);
            Assert.True(label.transform.parent == chest.transform);
            // With default settings the label sits 0.35 up and 0.36 forward on the chest and faces
            // back along -z.
            Assert.Equal("(0.00, 0.35, 0.36)", label.transform.localPosition.ToString());
            Assert.Equal("(0.00, 0.00, -1.00)", (label.transform.localRotation * Vector3.forward).ToString());
            Assert.Equal(0.96f, ((RectTransform)label.transform).sizeDelta.x, 4);
            Assert.Equal(0.35f, ((RectTransform)label.transform).sizeDelta.y, 4);
            Assert.Equal(1.2f, label.fontSizeMax);
            Assert.Equal(Palette.Get(0), label.color);
            Assert.Equal(FontStyles.SmallCaps, label.fontStyle);
            Assert.Equal("ChestTag_Outline", label.fontSharedMaterial.name);
            Assert.True(label.fontSharedMaterial.IsKeywordEnabled(ShaderUtilities.Keyword_Outline));
            Assert.Equal(0.56f, label.fontSharedMaterial.GetFloat(ShaderUtilities.ID_OutlineWidth), 4);

            // Each setting is changed before a single frame, so one frame is enough to restyle a
            // label that already exists.
            ChestTagPlugin.OutlineThickness.Value = 0f;
            ChestTagPlugin.Opacity.Value = 0.5f;
            ChestTagPlugin.BoldText.Value = true;
            ChestTagPlugin.GetTypeSettings("piece_chest_wood").OffsetY.Value = 0.4f;
            Host.Frame();
            Assert.False(label.fontSharedMaterial.IsKeywordEnabled(ShaderUtilities.Keyword_Outline));
            Assert.Equal(0.5f, label.color.a);
            // Opacity also reaches the outline colour's alpha, not only the text colour.
            Assert.Equal(0.5f, label.fontSharedMaterial.GetColor(ShaderUtilities.ID_OutlineColor).a);
            Assert.Equal(FontStyles.Bold | FontStyles.SmallCaps, label.fontStyle);
            // An OffsetY of 0.4 for the wood chest type raises the label's local height from 0.35
            // to 0.63, leaving x and z alone.
            Assert.Equal("(0.00, 0.63, 0.36)", label.transform.localPosition.ToString());

            // A name of only whitespace deactivates the label's GameObject instead of showing
            // blank text.
            Name(" ");
            Assert.False(label.gameObject.activeSelf);
        }

        [Fact]
        public void TheWardrobeFrontIsFlipped()
        {
            Container chest = LookAt("piece_chest_warderobe");
            Name("Coats");
            // The wardrobe label sits at -0.36 on z, the opposite side from the wood chest's
            // +0.36, and its font size cap is 1.5 instead of 1.2.
            Assert.Equal("(0.00, 0.35, -0.36)", Label(chest).transform.localPosition.ToString());
            Assert.Equal(1.5f, Label(chest).fontSizeMax);
        }

        [Fact]
        public void TheIconSitsWhereItIsSetAndAloneInTheMiddle()
        {
            Container chest = LookAt();
            // Tag data with an icon and an empty text: the icon takes the label's usual spot and
            // the text component is disabled.
            ChestData.Write(chest.GetComponent<ZNetView>().GetZDO(), TagData.Unpack("", 1, "Wood"));
            Host.Frame();
            Assert.Equal("(0.00, 0.35, 0.36)", Icon(chest).transform.localPosition.ToString());
            Assert.False(Label(chest).enabled);

            Name("Ore");
            // Offsets are icon position minus label position in the chest's local frame, so Left
            // shows up as +x here.
            foreach (var (place, offset) in new[] { (IconPosition.Left, "(0.30, 0.00, 0.00)"), (IconPosition.Right, "(-0.30, 0.00, 0.00)"),
                (IconPosition.Above, "(0.00, 0.27, 0.00)"), (IconPosition.Below, "(0.00, -0.27, 0.00)") })
            {
                ChestTagPlugin.IconPlacement.Value = place;
                Host.Frame();
                Assert.Equal(offset, (Icon(chest).transform.localPosition - Label(chest).transform.localPosition).ToString());
            }
            // The expected scale is the ratio written here, checked after the last placement.
            Assert.Equal(0.329f / 0.64f, Icon(chest).transform.localScale.x, 4);
        }

        [Fact]
        public void FarLabelsAreHiddenUnlessTheDistanceIsZero()
        {
            Container chest = LookAt();
            ChestData.Write(chest.GetComponent<ZNetView>().GetZDO(), TagData.Unpack("Ore", 1, "Wood"));
            // At z = 31 the player is just past the default maximum distance of 30 that LoadTests
            // reads from the config.
            Host.Player.transform.position = new Vector3(0f, 0f, 31f);
            Host.Frame();
            // Only the renderers are switched off; the label and icon objects stay in place.
            Assert.False(Label(chest).GetComponent<MeshRenderer>().enabled);
            Assert.False(Icon(chest).enabled);
            // A maximum distance of zero turns the distance check off, so both show again at the
            // same spot.
            ChestTagPlugin.MaxDistance.Value = 0f;
            Host.Frame();
            Assert.True(Label(chest).GetComponent<MeshRenderer>().enabled);
            Assert.True(Icon(chest).enabled);
        }

        [Fact]
        public void AServerBuildsNoLabel()
        {
            // A Null graphics device stands for a headless server.
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            Container chest = LookAt();
            // With the local peer ID set to 2, the tag arrives through the ChestTag_Set RPC rather
            // than the edit keys.
            ZNetView.LocalPeerID = 2;
            chest.GetComponent<ZNetView>().InvokeRPC("ChestTag_Set", "Ore", 1, "");
            Host.Frame();
            // The tag is still stored on the ZDO even though no label is built.
            Assert.Equal("Ore", Tag(chest).Text);
            Assert.Null(Label(chest));
        }

        [Fact]
        public void TheFontSettingPicksABundledUserOrGameFont()
        {
            Directory.CreateDirectory(FontsFolder);
            // A small file placed in the user fonts folder, picked up by name without its
            // extension.
            File.WriteAllBytes(Path.Combine(FontsFolder, "Mine.ttf"), new byte[] { 0, 1, 0, 0 });
            Container chest = LookAt();
            Name("Ore");
            // Bundled and user fonts get a ChestTag_ prefix on their asset name, while the game
            // font keeps its own name.
            Assert.Equal("ChestTag_Economica-Regular", Label(chest).font.name);
            Assert.Equal("Economica-Regular Atlas", Label(chest).fontSharedMaterial.GetTexture(ShaderUtilities.ID_MainTex).name);
            foreach (var (setting, font) in new[] { ("RussoOne-Regular", "ChestTag_RussoOne-Regular"), ("Mine", "ChestTag_Mine"),
                ("Game font", "Valheim-AveriaSerifLibre") })
            {
                ChestTagPlugin.FontName.Value = setting;
                Host.Frame();
                Assert.Equal(font, Label(chest).font.name);
            }
        }

        [Fact]
        public void AMissingOrBrokenFontIsReported()
        {
            Directory.CreateDirectory(FontsFolder);
            File.WriteAllBytes(Path.Combine(FontsFolder, "Gone.ttf"), new byte[] { 0, 1, 0, 0 });
            File.WriteAllText(Path.Combine(FontsFolder, "Broken.ttf"), "not a font");
            Container chest = LookAt();
            // Gone.ttf exists when the plug-in loads but is deleted before it is selected.
            File.Delete(Path.Combine(FontsFolder, "Gone.ttf"));
            Name("Ore");
            ChestTagPlugin.FontName.Value = "Gone";
            Host.Frame();
            // A second refresh from another setting must not log the missing font again, which the
            // single match below checks.
            ChestTagPlugin.Opacity.Value = 0.5f;
            Host.Frame();
            Assert.Single(Regex.Matches(Log.ToString(), "Font 'Gone' was not found in " + Regex.Escape(FontsFolder)));
            // A font that can't be found falls back to the game's font.
            Assert.Equal("Valheim-AveriaSerifLibre", Label(chest).font.name);
            ChestTagPlugin.FontName.Value = "Broken";
            Host.Frame();
            Assert.Contains("Could not create a font from '" + Path.Combine(FontsFolder, "Broken.ttf"), Log.ToString());
        }

        [Fact]
        public void WithNoGameFontNoLabelIsBuiltUntilOneLoads()
        {
            // All Averia font assets are destroyed before loading, so no game font can be found.
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Where(f => f.name.Contains("Averia")))
                Object.Destroy(font);
            Load();
            ChestTagPlugin.FontName.Value = "Game font";
            Container chest = LookAt();
            Name("Ore");
            Host.Frame();
            Assert.Null(Label(chest));
            // The missing game font is logged once, even across several frames.
            Assert.Single(Regex.Matches(Log.ToString(), "No Valheim TMP font found"));

            // A font asset that appears later is found on the next frame and the label is built
            // with it.
            TMP_FontAsset other = new TMP_FontAsset { name = "AveriaSansLibre-Bold" };
            Host.Frame();
            Assert.Equal("AveriaSansLibre-Bold", Label(chest).font.name);
            // Dispose destroys only GameObjects, so this font asset is destroyed here.
            Object.Destroy(other);
        }
    }
}
