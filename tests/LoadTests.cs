/*
 * Checks loading and unloading of the plug-in. Loading binds the config file with its sections and
 * defaults, writes the bundled fonts and licences next to user files, warns when a conflicting mod
 * is present and adds ChestLabel to chest prefabs. Stored values outside their limits are pulled
 * back to a limit or a default. Destroying the plug-in's GameObject undoes labels, components and
 * input patches.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ChestTag.Example;
using UnityEngine;
using Xunit;

namespace ChestTag.Tests
{
    public class LoadTests : PluginTest
    {
        [Fact]
        public void LoadingBindsSettingsWritesFontsAndPatchesChests()
        {
            Directory.CreateDirectory(FontsFolder);
            // A licence file that already exists must be left as it is, which the check on its
            // text below confirms.
            File.WriteAllText(Path.Combine(FontsFolder, "OFL-RussoOne.txt"), "mine");
            // A user font with an upper-case extension must survive the writing of the bundled
            // fonts.
            File.WriteAllBytes(Path.Combine(FontsFolder, "Mine.TTF"), new byte[] { 0, 1, 0, 0 });
            // Registering this GUID as a loaded plug-in triggers the conflict warning checked
            // below.
            Chainloader.PluginInfos["ExampleModder.chest_label"] = new PluginInfo();
            Load();

            string config = File.ReadAllText(Path.Combine(Folder, "config", "LansaNor.ChestTag.cfg"));
            foreach (string key in new[] { "[00-General]", "modifierKey = LeftAlt", "editKey = E", "faceKey = Q", "iconKey = G",
                "useMouseWheel = True", "lastColor = Gold", "maxLabelLength = 32", "[01-Display]", "bold = False", "smallCaps = True",
                "font = Economica-Regular", "outlineThickness = 2.8", "opacity = 1", "maxDistance = 30", "iconPosition = Below",
                "[Type: Wood chest]", "[Type: Wardrobe]", "[Type: Other (unknown or modded chests)]" })
                Assert.Contains(key, config);
            // There are eight chest-type sections in all, three of them named above.
            Assert.Equal(8, config.Split('\n').Count(l => l.StartsWith("[Type: ")));
            Assert.Equal(new[] { "Economica-Regular.ttf", "Mine.TTF", "OFL-Economica.txt", "OFL-RussoOne.txt", "RussoOne-Regular.ttf" },
                Directory.GetFiles(FontsFolder).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(FontsFolder, "OFL-RussoOne.txt")));
            Assert.StartsWith("Copyright (c) 2012, Vicente Lamonaca", File.ReadAllText(Path.Combine(FontsFolder, "OFL-Economica.txt")));
            // A user font's name is an accepted value, unlike the unknown name in the next test.
            ChestTagPlugin.FontName.Value = "Mine";
            Assert.Equal("Mine", ChestTagPlugin.FontName.Value);
            Assert.Contains("[Warning:Chest Tag] The 'Chest Label' mod is installed", Log.ToString());
            Assert.NotNull(Host.Chest("piece_chest_wood").GetComponent<ChestLabel>());
        }

        [Fact]
        public void StoredSettingsAreKeptWithinTheirLimits()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "config"));
            // The stored max length is too large, the colour and font are unknown names and the
            // opacity is too low. The edit key is valid.
            File.WriteAllText(Path.Combine(Folder, "config", "LansaNor.ChestTag.cfg"),
                "[00-General]\nmaxLabelLength = 100\nlastColor = Mauve\neditKey = R\n[01-Display]\nfont = Nowhere\nopacity = 0\n");
            Load();
            // The length is clamped to 64, unknown names go back to their defaults and an opacity
            // of 0 is raised to 0.1.
            Assert.Equal(64, ChestTagPlugin.MaxLength.Value);
            Assert.Equal("Gold", ChestTagPlugin.LastColor.Value);
            Assert.Equal(KeyCode.R, ChestTagPlugin.EditKey.Value);
            Assert.Equal("Economica-Regular", ChestTagPlugin.FontName.Value);
            Assert.Equal(0.1f, ChestTagPlugin.Opacity.Value);
            ChestTagPlugin.LastColor.Value = "Teal";
            Assert.Equal("Teal", ChestTagPlugin.LastColor.Value);
        }

        [Fact]
        public void UnloadingRemovesPatchesAndLabels()
        {
            Container named = LookAt();
            Name("Ore");
            // While loaded, the chest's name replaces its type in the hover text.
            Assert.Equal("Ore\n( empty )", named.GetHoverText());
            Object.Destroy(Plugin.gameObject);

            Assert.Null(Label(named));
            Assert.Null(named.GetComponent<ChestLabel>());
            // After unloading, the game's own hover text returns with the type name and its key
            // hints.
            Assert.StartsWith("Wood chest\n( empty )\n[<color=yellow>", named.GetHoverText());
            Assert.Null(Host.Chest("piece_chest_wood").GetComponent<ChestLabel>());
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            // With the modifier key held, the scroll wheel again reaches ZInput unchanged.
            Host.Frame(KeyCode.LeftAlt);
            Assert.Equal(1f, ZInput.GetMouseScrollWheel());
        }
    }
}
