/*
 * Adds player-editable labels to Valheim chests through BepInEx and Harmony. Awake binds the
 * general keys and display options, plus one calibration section for each known chest prefab and
 * an Other fallback. It also extracts the bundled fonts and patches the game, and every visual
 * setting bumps ChestLabel.ConfigVersion so labels are recalculated on their next refresh. Each
 * frame Update runs ChestLabel.Tick and then the hotkey checks, which read a chest's TagData,
 * change it and pass it to Write. Write stores the data directly when this client owns or can
 * claim the chest's ZDO, and otherwise sends an RPC that the owning client validates in OnSetRpc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ChestTag
{
    /// <summary>
    /// Byte-backed label face whose values start at 1; NextFace cycles Front, LeftSide, RightSide,
    /// and any other value, including 0, goes back to Front.
    /// </summary>
    public enum LabelFace : byte
    {
        Front = 1,
        LeftSide = 2,
        RightSide = 3
    }

    /// <summary>
    /// Where the icon sits relative to the label text, taken from the single global iconPosition
    /// setting rather than from each chest.
    /// </summary>
    public enum IconPosition
    {
        Left,
        Right,
        Above,
        Below
    }

    /// <summary>
    /// Plugin entry point, loaded only into the valheim.exe process. Every config entry is a
    /// static, so the patches, the receiver and ChestLabel can read settings without holding the
    /// plugin instance.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInProcess("valheim.exe")]
    public class ChestTagPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "LansaNor.ChestTag";
        public const string ModName = "Chest Tag";
        public const string ModVersion = "1.0.0";

        /// <summary>
        /// Set first in Awake, because BindType reads Instance.Config; binding any type section
        /// before this assignment would dereference null.
        /// </summary>
        internal static ChestTagPlugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<KeyCode> ModifierKey;
        internal static ConfigEntry<KeyCode> EditKey;
        internal static ConfigEntry<KeyCode> FaceKey;
        internal static ConfigEntry<int> MaxLength;
        internal static ConfigEntry<KeyCode> IconKey;
        internal static ConfigEntry<bool> BoldText;
        internal static ConfigEntry<bool> SmallCapsText;
        internal static ConfigEntry<bool> UseMouseWheel;
        internal static ConfigEntry<float> OutlineThickness;
        internal static ConfigEntry<float> Opacity;
        internal static ConfigEntry<float> MaxDistance;
        /// <summary>
        /// Holds a palette name, not an index. CheckKeys writes it after each color change, and
        /// SetText turns it back into an index with Array.IndexOf.
        /// </summary>
        internal static ConfigEntry<string> LastColor;
        internal static ConfigEntry<IconPosition> IconPlacement;

        // Slider limits.
        internal const float MaxOffset = 0.2f;
        // The icon (only the icon, the text stays) can move further than the text.
        internal const float MaxIconOffset = 0.5f;
        /// <summary>
        /// The vertical range is asymmetric: a label may move up by 0.4 of the face height but down
        /// by only 0.3.
        /// </summary>
        internal const float MinOffsetY = -0.3f;
        internal const float MaxOffsetY = 0.4f;
        // Upper limit of the outline thickness slider.
        internal const float MaxOutline = 2.8f;
        /// <summary>
        /// Pseudo font option that always appears in the dropdown next to the font files found in
        /// the folder; it has no matching file.
        /// </summary>
        internal const string GameFont = "Game font";
        internal const string DefaultFont = "Economica-Regular";
        // Files extracted into the "fonts" folder next to the DLL. Every *.ttf/*.otf
        // there becomes a font option, so adding your own fonts needs no config: drop
        // files into the folder, restart, pick from the dropdown. The license notes
        // ship alongside.
        private static readonly string[] BundledFiles = { "Economica-Regular.ttf", "OFL-Economica.txt",
            "RussoOne-Regular.ttf", "OFL-RussoOne.txt" };
        /// <summary>
        /// Set in Awake from the plugin DLL's folder. ExtractBundledFiles and FindFontFile both
        /// build paths from it, so neither can be used before Awake has run.
        /// </summary>
        internal static string FontsDir;
        internal static ConfigEntry<string> FontName;

        /// <summary>
        /// Fallback calibration returned for any prefab name not present in Types; bound in Awake
        /// after the known types.
        /// </summary>
        private static TypeSettings _other;

        private Harmony _harmony;

        /// <summary>
        /// Binds all settings, builds the font list and then patches the game. A Harmony failure
        /// returns early: the settings stay bound, but the check for a conflicting label mod never
        /// runs.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            ModifierKey = Config.Bind("00-General", "modifierKey", KeyCode.LeftAlt,
                "Hold this key while looking at a chest, then press the edit key or the face key.");
            EditKey = Config.Bind("00-General", "editKey", KeyCode.E,
                "Modifier + this key opens the text box to name the chest.");
            FaceKey = Config.Bind("00-General", "faceKey", KeyCode.Q,
                "Modifier + this key cycles the label face: Front, L Side, R Side.");
            IconKey = Config.Bind("00-General", "iconKey", KeyCode.G,
                "With a chest open, hover an item (in the chest or in your inventory) and press this key to use it as the chest icon. Press it again on the same item to remove the icon.");
            UseMouseWheel = Config.Bind("00-General", "useMouseWheel", true,
                "Modifier + mouse wheel while looking at a chest changes the label color. While it is active the camera zoom is disabled so the wheel does not do both. Turn it off and the color cannot be changed.");
            // The default is the first palette name, and the entry is restricted to the names in
            // Palette.Names.
            LastColor = Config.Bind("00-General", "lastColor", Palette.Names[0],
                new ConfigDescription("Color given to chests you label for the first time. It updates by itself whenever you change a chest's color.",
                    new AcceptableValueList<string>(Palette.Names)));
            MaxLength = Config.Bind("00-General", "maxLabelLength", 32,
                new ConfigDescription("Maximum label length.", new AcceptableValueRange<int>(4, 64)));

            BoldText = Config.Bind("01-Display", "bold", false,
                "Bold label text. Applies to every chest.");
            SmallCapsText = Config.Bind("01-Display", "smallCaps", true,
                "Small caps label text. Applies to every chest.");
            FontsDir = Path.Combine(Path.GetDirectoryName(Info.Location), "fonts");
            // The default and the game font are listed first. The Contains check stops a file stem
            // from appearing twice, for example the bundled Economica-Regular file, or a .ttf and
            // an .otf sharing one name.
            List<string> fontOptions = new List<string> { DefaultFont, GameFont };
            // Folder errors are only logged. The font entry is still bound below, with the two
            // built-in options plus any files listed before the error occurred.
            try
            {
                Directory.CreateDirectory(FontsDir);
                ExtractBundledFiles();
                foreach (string f in Directory.GetFiles(FontsDir))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".ttf" || ext == ".otf")
                    {
                        string name = Path.GetFileNameWithoutExtension(f);
                        if (!fontOptions.Contains(name)) fontOptions.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not read the fonts folder: " + ex.Message);
            }
            // Bound after the folder scan because its list of acceptable values is the result of
            // that scan.
            FontName = Config.Bind("01-Display", "font", DefaultFont,
                new ConfigDescription(
                    "Label font, the same for every chest. 'Economica-Regular' (default) and 'RussoOne-Regular' are shipped with the mod and 'Game font' is the one Valheim uses. To add your own, put .ttf or .otf files in the 'fonts' folder next to ChestTag.dll and restart the game.",
                    new AcceptableValueList<string>(fontOptions.ToArray())));
            // The outline defaults to its thickest value, the same upper limit the slider uses.
            OutlineThickness = Config.Bind("01-Display", "outlineThickness", MaxOutline,
                new ConfigDescription(
                    "Thickness of the black outline around the label text. 0 turns the outline off, 2.8 is the thickest. Applies to every chest.",
                    new AcceptableValueRange<float>(0f, MaxOutline)));
            Opacity = Config.Bind("01-Display", "opacity", 1f,
                new ConfigDescription(
                    "Opacity of the label (text, outline and icon): 1 is solid, lower is more transparent. Applies to every chest.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            MaxDistance = Config.Bind("01-Display", "maxDistance", 30f,
                new ConfigDescription(
                    "Labels farther than this many meters from you are hidden (saves performance in big bases). 0 = always visible.",
                    new AcceptableValueRange<float>(0f, 100f)));
            MaxDistance.SettingChanged += OnVisualSettingChanged;

            IconPlacement = Config.Bind("01-Display", "iconPosition", IconPosition.Below,
                "Where the icon goes relative to the text: Left, Right, Above or Below. Applies to every chest. With no text, the icon is centered.");
            IconPlacement.SettingChanged += OnVisualSettingChanged;

            // All offsets are fractions of the real face edge, independent of the chest's overall size.
            foreach (string[] known in KnownTypes)
                Types[known[0]] = BindType("Type: " + known[1], known[2] == "true",
                    float.Parse(known[3], CultureInfo.InvariantCulture), float.Parse(known[4], CultureInfo.InvariantCulture),
                    float.Parse(known[5], CultureInfo.InvariantCulture));
            // KnownTypes rows are parsed by position with the invariant culture, so "1.2" reads
            // the same on locales that use a decimal comma. For example, the Reinforced chest row
            // gives frontIsFlipped false, maxTextSize 1.5, offsetY 0.055 and iconSize 0.3, while
            // Other gets false, 1.2, 0 and 0.5.
            _other = BindType("Type: Other (unknown or modded chests)", false, 1.2f, 0f, 0.5f);

            BoldText.SettingChanged += OnVisualSettingChanged;
            SmallCapsText.SettingChanged += OnVisualSettingChanged;
            OutlineThickness.SettingChanged += OnVisualSettingChanged;
            Opacity.SettingChanged += OnVisualSettingChanged;
            FontName.SettingChanged += OnVisualSettingChanged;

            // Patches every Harmony class in this assembly. On failure the method returns, but
            // Unity still calls Update each frame.
            try
            {
                _harmony = new Harmony(ModGuid);
                _harmony.PatchAll(typeof(ChestTagPlugin).Assembly);
            }
            catch (Exception e)
            {
                Log.LogError("Harmony patching failed - Chest Tag is inactive:\n" + e);
                return;
            }

            // Only a warning is logged when another known chest label plugin is loaded; both mods
            // keep running.
            if (Chainloader.PluginInfos.ContainsKey("ExampleModder.chest_label"))
                Log.LogWarning("The 'Chest Label' mod is installed: both mods will draw labels. Disable one of them.");
        }

        /// <summary>
        /// Binds seven entries under one section. The caller supplies only the flipped,
        /// maxTextSize, offsetY and iconSize defaults; offsetX and both icon offsets always default
        /// to 0. All seven entries are subscribed so that changing any of them bumps the label
        /// config version.
        /// </summary>
        private static TypeSettings BindType(string section, bool flipped, float textSize, float offsetY, float iconSize)
        {
            ConfigFile config = Instance.Config;
            TypeSettings s = new TypeSettings
            {
                FrontFlipped = config.Bind(section, "frontIsFlipped", flipped,
                    "Calibration setting. Turn it on if the label shows up on the back of this chest type (the Wardrobe model is built facing the other way). The face names Front, L Side and R Side always refer to the real front."),
                MaxTextSize = config.Bind(section, "maxTextSize", textSize,
                    new ConfigDescription(
                        "Maximum text size for this chest type. The text shrinks by itself to fit the face, so lower this on small chests and raise it on big ones.",
                        new AcceptableValueRange<float>(0.2f, 4f))),
                OffsetX = config.Bind(section, "offsetX", 0f,
                    new ConfigDescription(
                        "Horizontal label offset as a fraction of the face width (positive = to the right, as seen facing the face).",
                        new AcceptableValueRange<float>(-MaxOffset, MaxOffset))),
                OffsetY = config.Bind(section, "offsetY", offsetY,
                    new ConfigDescription(
                        "Vertical label offset as a fraction of the face height (positive = up, -0.3 to 0.4).",
                        new AcceptableValueRange<float>(MinOffsetY, MaxOffsetY))),
                IconSize = config.Bind(section, "iconSize", iconSize,
                    new ConfigDescription(
                        "Icon size for this chest type, as a fraction of the face height.",
                        new AcceptableValueRange<float>(0.2f, 0.9f))),
                IconOffsetX = config.Bind(section, "iconOffsetX", 0f,
                    new ConfigDescription(
                        "Moves the icon (only the icon, the text stays) horizontally, as a fraction of the face width (positive = to the right, as seen facing the face).",
                        new AcceptableValueRange<float>(-MaxIconOffset, MaxIconOffset))),
                IconOffsetY = config.Bind(section, "iconOffsetY", 0f,
                    new ConfigDescription(
                        "Moves the icon (only the icon, the text stays) vertically, as a fraction of the face height (positive = up).",
                        new AcceptableValueRange<float>(-MaxIconOffset, MaxIconOffset)))
            };
            s.IconSize.SettingChanged += OnVisualSettingChanged;
            s.IconOffsetX.SettingChanged += OnVisualSettingChanged;
            s.IconOffsetY.SettingChanged += OnVisualSettingChanged;
            s.MaxTextSize.SettingChanged += OnVisualSettingChanged;
            s.FrontFlipped.SettingChanged += OnVisualSettingChanged;
            s.OffsetX.SettingChanged += OnVisualSettingChanged;
            s.OffsetY.SettingChanged += OnVisualSettingChanged;
            return s;
        }

        // Writes the bundled files, embedded in the mod DLL, into the fonts folder.
        // Existing files are never overwritten.
        private static void ExtractBundledFiles()
        {
            Assembly asm = typeof(ChestTagPlugin).Assembly;
            foreach (string file in BundledFiles)
            {
                string dest = Path.Combine(FontsDir, file);
                // A file already on disk, including one the user replaced, is left untouched.
                if (File.Exists(dest)) continue;
                foreach (string res in asm.GetManifestResourceNames())
                {
                    // Embedded resource names normally carry a namespace and folder prefix, so the
                    // match is by suffix. The first match is copied and the inner loop stops, and
                    // a file with no matching resource is silently skipped.
                    if (!res.EndsWith(file, StringComparison.Ordinal)) continue;
                    using (Stream src = asm.GetManifestResourceStream(res))
                    using (FileStream dst = File.Create(dest))
                        src.CopyTo(dst);
                    break;
                }
            }
        }

        /// <summary>
        /// Tries each extension in turn, lower case first, so an upper-case extension is still
        /// found on a case-sensitive file system. Returns null when no file exists, which is what
        /// the Game font option gets unless a file with that name is present.
        /// </summary>
        internal static string FindFontFile(string name)
        {
            foreach (string ext in new[] { ".ttf", ".otf", ".TTF", ".OTF" })
            {
                string path = Path.Combine(FontsDir, name + ext);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        internal static TypeSettings OtherSettings
        {
            get { return _other; }
        }

        /// <summary>
        /// Exact, case-sensitive lookup by prefab name. Every name not listed in KnownTypes, modded
        /// chests included, shares the single Other settings object.
        /// </summary>
        internal static TypeSettings GetTypeSettings(string prefabName)
        {
            TypeSettings s;
            return Types.TryGetValue(prefabName, out s) ? s : _other;
        }

        /// <summary>
        /// Shared handler for every visual setting. Apart from the counter it does no work, so it
        /// is cheap to fire many times in a row.
        /// </summary>
        private static void OnVisualSettingChanged(object sender, EventArgs e)
        {
            // Everything is recalculated by each label's next refresh.
            ChestLabel.ConfigVersion++;
        }

        /// <summary>
        /// Per-frame order: labels tick first, then CheckKeys, which also clears ScrollReserved,
        /// then the icon key check.
        /// </summary>
        private void Update()
        {
            ChestLabel.Tick();
            ChestPatches.CheckKeys();
            ChestPatches.CheckIconKey();
        }

        /// <summary>
        /// Removes only the patches made under this mod's Harmony id, then calls
        /// ChestLabel.DestroyAll.
        /// </summary>
        private void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
            ChestLabel.DestroyAll();
        }

        // Chest types with their own calibration; anything not listed here uses the
        // generic Other values.
        // Order: prefab, selector name, frontIsFlipped, maxTextSize, offsetY, iconSize.
        private static readonly string[][] KnownTypes =
        {
            new[] { "piece_chest_wood", "Wood chest", "false", "1.2", "0", "0.47" },
            new[] { "piece_chest", "Reinforced chest", "false", "1.5", "0.055", "0.3" },
            new[] { "piece_chest_private", "Private chest", "false", "1.0", "0", "0.386" },
            new[] { "piece_chest_blackmetal", "Black metal chest", "false", "1.5", "0", "0.5" },
            new[] { "piece_chest_barrel", "Barrel", "false", "1.2", "0", "0.402" },
            new[] { "piece_chest_grausten", "Grausten chest", "false", "1.5", "0", "0.5" },
            // The Wardrobe model is built facing the opposite way, so its front is flipped.
            new[] { "piece_chest_warderobe", "Wardrobe", "true", "1.5", "0", "0.5" }
        };
        /// <summary>
        /// Filled once in Awake from KnownTypes and keyed by prefab name; GetTypeSettings reads it.
        /// </summary>
        private static readonly Dictionary<string, TypeSettings> Types = new Dictionary<string, TypeSettings>();
    }

    /// <summary>
    /// Calibration for one chest type. The fields are live ConfigEntry objects, so readers see
    /// edits made in the config without any rebinding.
    /// </summary>
    internal class TypeSettings
    {
        public ConfigEntry<bool> FrontFlipped;
        public ConfigEntry<float> MaxTextSize;
        public ConfigEntry<float> OffsetX;
        public ConfigEntry<float> OffsetY;
        public ConfigEntry<float> IconSize;
        public ConfigEntry<float> IconOffsetX;
        public ConfigEntry<float> IconOffsetY;
    }

    internal static class ChestPatches
    {
        /// <summary>
        /// Name used both when registering the handler in the Container Awake patch and when
        /// invoking it in Write. Both sides must use this string and the same (string, int, string)
        /// argument order.
        /// </summary>
        internal const string SetRpc = "ChestTag_Set";

        // Valheim's own private checks: whether a player may open the chest, and
        // whether the player is currently taking input.
        private static readonly MethodInfo CheckAccess = AccessTools.Method(typeof(Container), "CheckAccess");
        /// <summary>
        /// Either reflected method may be null if the game lacks it; the code then skips that check
        /// instead of failing.
        /// </summary>
        private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");

        // Set while the mod uses the mouse wheel, so the camera zoom can be skipped.
        internal static bool ScrollReserved;

        /// <summary>
        /// Calls the game's access check with the player's id. When the method was not found,
        /// access is granted.
        /// </summary>
        internal static bool HasAccess(Container container, Player player)
        {
            return CheckAccess == null || (bool)CheckAccess.Invoke(container, new object[] { player.GetPlayerID() });
        }

        /// <summary>
        /// Takes one of three paths. The owner writes the ZDO and refreshes the label at once. With
        /// no owner, this client claims ownership first and does the same. Otherwise it sends
        /// SetRpc, and the local label changes only when the ZDO update arrives. Null text or icon
        /// is sent as an empty string.
        /// </summary>
        internal static void Write(Container container, ChestLabel label, TagData data)
        {
            ZNetView nview = container.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();

            if (nview.IsOwner())
            {
                ChestData.Write(zdo, data);
                label.RefreshNow();
            }
            else if (zdo.GetOwner() == 0)
            {
                nview.ClaimOwnership();
                ChestData.Write(zdo, data);
                label.RefreshNow();
            }
            else
            {
                // Someone else owns the chest: the owner writes it, and the ZDO change
                // propagates to everyone through Valheim's normal mechanics.
                nview.InvokeRPC(SetRpc, data.Text ?? string.Empty, data.Pack(), data.Icon ?? string.Empty);
            }
        }

        /// <summary>
        /// Handler registered for SetRpc on each player chest; the container is captured by the
        /// lambda in the Awake patch.
        /// </summary>
        internal static void OnSetRpc(Container container, long sender, string text, int packed, string icon)
        {
            ZNetView nview = container != null ? container.GetComponent<ZNetView>() : null;
            // Every client receives the RPC, so the one that owns the chest acts.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Access is checked against the sender's player id, not the local player, so a peer
            // without access cannot rename the chest remotely. The sender is a peer id: its
            // player is the one whose object that peer owns; with none found, 0 is no player's id.
            Player player = Player.GetAllPlayers().Find(p => p.GetComponent<ZNetView>().GetZDO().GetOwner() == sender);
            if (CheckAccess != null && !(bool)CheckAccess.Invoke(container, new object[] { player != null ? player.GetPlayerID() : 0L })) return;

            // Icon and text are sanitized again on the owner, so stored values follow the owner's
            // rules and its maxLength even if the sender's settings differ.
            icon = ChestData.SanitizeIcon(icon);
            if (icon.Length > 0 && (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(icon) == null))
                icon = string.Empty; // unknown prefab from mismatched mods: drop it

            // The packed int is the value produced by data.Pack() in Write, turned back into
            // TagData together with the cleaned text and icon.
            ChestData.Write(nview.GetZDO(), TagData.Unpack(ChestData.Sanitize(text, ChestTagPlugin.MaxLength.Value), packed, icon));
        }

        /// <summary>
        /// Example: Front returns LeftSide, LeftSide returns RightSide, and RightSide returns Front
        /// again.
        /// </summary>
        internal static LabelFace NextFace(LabelFace current)
        {
            switch (current)
            {
                case LabelFace.Front: return LabelFace.LeftSide;
                case LabelFace.LeftSide: return LabelFace.RightSide;
                default: return LabelFace.Front;
            }
        }

        /// <summary>
        /// Handles modifier hotkeys for the chest under the crosshair. The first step clears
        /// ScrollReserved every frame, so the zoom is only blocked on frames where a labelled chest
        /// is hovered with the modifier held.
        /// </summary>
        internal static void CheckKeys()
        {
            ScrollReserved = false;
            Player local = Player.m_localPlayer;
            if (local == null || !Input.GetKey(ChestTagPlugin.ModifierKey.Value)) return;

            GameObject hovered = local.GetHoverObject();
            Container container = hovered != null ? hovered.GetComponentInParent<Container>() : null;
            ChestLabel label = container != null ? container.GetComponent<ChestLabel>() : null;
            if (label == null) return;

            // The wheel is read while the flag is still false from the reset above, so the zoom
            // patch does not zero the mod's own read. With the wheel option off, the value stays 0
            // and no color action can be chosen.
            float wheel = ChestTagPlugin.UseMouseWheel.Value ? ZInput.GetMouseScrollWheel() : 0f;

            // Reserve the wheel before any early return so the zoom never sees it.
            ScrollReserved = ChestTagPlugin.UseMouseWheel.Value;

            // Only one action is taken per frame, in the order edit, face, icon, wheel up, wheel
            // down. For example, pressing the edit key while scrolling opens the text box and
            // ignores the scroll.
            Action action = Action.None;
            if (Input.GetKeyDown(ChestTagPlugin.EditKey.Value)) action = Action.Edit;
            else if (Input.GetKeyDown(ChestTagPlugin.FaceKey.Value)) action = Action.Face;
            else if (Input.GetKeyDown(ChestTagPlugin.IconKey.Value)) action = Action.RemoveIcon;
            else if (wheel > 0f) action = Action.ColorNext;
            else if (wheel < 0f) action = Action.ColorPrevious;
            if (action == Action.None) return;

            // TakeInput is true when the game is not using the keyboard or mouse.
            if (TakeInput != null && !(bool)TakeInput.Invoke(local, null)) return;

            ZNetView nview = container.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            // Access is checked only after an action has been chosen, so simply holding the
            // modifier over a locked chest shows no message.
            if (!HasAccess(container, local))
            {
                local.Message(MessageHud.MessageType.Center, "$msg_cantopen", 0, null);
                return;
            }

            if (action == Action.Edit)
            {
                // The receiver captures this container and label. When the player confirms, the
                // text box calls LabelReceiver.SetText.
                if (TextInput.instance != null)
                    TextInput.instance.RequestText(new LabelReceiver(container, label), "Chest label", ChestTagPlugin.MaxLength.Value);
                return;
            }

            if (action == Action.RemoveIcon) { RemoveIcon(container, label, local); return; }

            // Face and color changes need a visible label, so an unnamed chest cannot be styled
            // until it has been given text.
            TagData data = ChestData.Read(nview.GetZDO());
            if (!data.IsVisible)
            {
                local.Message(MessageHud.MessageType.TopLeft, "Name the chest first (" + ChestTagPlugin.ModifierKey.Value + "+" + ChestTagPlugin.EditKey.Value + ")", 0, null);
                return;
            }

            string message;
            switch (action)
            {
                case Action.Face:
                    data.Face = NextFace(data.Face);
                    message = "Label face: " + LabelFaceNames.Of(data.Face);
                    break;
                case Action.ColorNext:
                    // Palette.Step moves the stored color index by one; the message then shows the
                    // name found at the new index.
                    data.Color = Palette.Step(data.Color, 1);
                    message = "Label color: " + Palette.Names[data.Color];
                    break;
                default:
                    data.Color = Palette.Step(data.Color, -1);
                    message = "Label color: " + Palette.Names[data.Color];
                    break;
            }
            // New chests start with the last picked color, so only color changes update it.
            if (action != Action.Face) ChestTagPlugin.LastColor.Value = Palette.Names[data.Color];

            Write(container, label, data);
            local.Message(MessageHud.MessageType.TopLeft, message, 0, null);
        }

        // ---- chest icon ----

        // The inventory GUI's open container and its grid (m_currentContainer, m_containerGrid).
        private static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        /// <summary>
        /// Reflected private fields. OpenChest returns null if the first is missing, and
        /// HoveredItem skips the chest grid if the second is missing.
        /// </summary>
        private static readonly FieldInfo ContainerGrid = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");

        // The open chest; null when there is no open chest or it is not a labelled chest.
        internal static Container OpenChest()
        {
            if (CurrentContainer == null || InventoryGui.instance == null || !InventoryGui.IsVisible()) return null;
            Container c = CurrentContainer.GetValue(InventoryGui.instance) as Container;
            return c != null && c.GetComponent<ChestLabel>() != null ? c : null;
        }

        // The item slot (player inventory or the open chest panel) under the mouse, by
        // the same hit test the inventory uses internally (GetInventoryGridAt), which is
        // not public. Null when the mouse is over neither grid.
        private static ItemDrop.ItemData HoveredItem()
        {
            // The player grid is tested before the chest grid. Within a grid, the first element
            // under the mouse that holds an item wins, and an element over an empty slot is
            // skipped so the search continues.
            InventoryGui gui = InventoryGui.instance;
            InventoryGrid chestGrid = ContainerGrid != null ? ContainerGrid.GetValue(gui) as InventoryGrid : null;
            foreach (InventoryGrid grid in new[] { gui.m_playerGrid, chestGrid })
            {
                if (grid == null || grid.m_gridRoot == null)
                    continue;
                Inventory inv = grid.GetInventory();
                if (inv == null)
                    continue;
                foreach (InventoryElement el in grid.m_gridRoot.GetComponentsInChildren<InventoryElement>(false))
                {
                    RectTransform rt = el.transform as RectTransform;
                    if (rt == null) continue;
                    Canvas canvas = el.GetComponentInParent<Canvas>();
                    // Overlay canvases need a null camera for the screen-point test; other render
                    // modes use the canvas's world camera.
                    Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;
                    if (!RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam)) continue;
                    // The element's position is its grid cell, looked up in that grid's own
                    // inventory.
                    Vector2i p = el.Position;
                    ItemDrop.ItemData item = inv.GetItemAt(p.x, p.y);
                    if (item != null) return item;
                }
            }
            return null;
        }

        // Clears a chest's icon, shared by the modifier + icon key in both key checks.
        private static void RemoveIcon(Container container, ChestLabel label, Player player)
        {
            // Reads the current data so only the icon changes. When there is no icon, it reports
            // this and writes nothing.
            ZNetView nview = container.GetComponent<ZNetView>();
            TagData data = ChestData.Read(nview.GetZDO());
            if (string.IsNullOrEmpty(data.Icon))
            {
                player.Message(MessageHud.MessageType.TopLeft, "This chest has no icon", 0, null);
                return;
            }
            data.Icon = string.Empty;
            Write(container, label, data);
            player.Message(MessageHud.MessageType.TopLeft, "Chest icon removed", 0, null);
        }

        // Uses the hovered item as the open chest's icon, or removes the icon when the
        // chest already shows that item.
        internal static void CheckIconKey()
        {
            // Acts only on a chest open in the inventory screen that has a label and that the
            // player may access. Key presses made while the text box or chat is taking input are
            // ignored.
            Player local = Player.m_localPlayer;
            if (local == null || !Input.GetKeyDown(ChestTagPlugin.IconKey.Value)) return;
            if (TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return;

            Container container = OpenChest();
            ChestLabel label = container != null ? container.GetComponent<ChestLabel>() : null;
            ZNetView nview = container != null ? container.GetComponent<ZNetView>() : null;
            if (label == null || nview == null || !nview.IsValid() || !HasAccess(container, local)) return;

            // Modifier + icon key clears whatever icon the open chest has, with nothing hovered.
            if (Input.GetKey(ChestTagPlugin.ModifierKey.Value))
            {
                RemoveIcon(container, label, local);
                return;
            }

            ItemDrop.ItemData item = HoveredItem();
            if (item == null || item.m_dropPrefab == null) return;
            // The drop prefab's name is cleaned the same way as icons arriving by RPC. An empty
            // result means there is nothing usable to store, so nothing is written.
            string prefab = ChestData.SanitizeIcon(ChestRules.PrefabName(item.m_dropPrefab));
            if (prefab.Length == 0) return;

            TagData data = ChestData.Read(nview.GetZDO());
            string message;
            // Toggle: if the stored icon equals the hovered item's prefab, the icon is cleared;
            // any other item replaces it.
            if (data.Icon == prefab)
            {
                data.Icon = string.Empty;
                message = "Chest icon removed";
            }
            else
            {
                data.Icon = prefab;
                message = "Chest icon: " + Localization.instance.Localize(item.m_shared.m_name);
            }
            Write(container, label, data);
            local.Message(MessageHud.MessageType.TopLeft, message, 0, null);
        }

        /// <summary>
        /// RemoveIcon is only chosen while the modifier is held. The bare icon key is handled by
        /// CheckIconKey.
        /// </summary>
        private enum Action { None, Edit, Face, ColorNext, ColorPrevious, RemoveIcon }
    }

    // Suppresses the camera zoom for the frame the mod handles the mouse wheel, so the
    // scroll can change the label color without also zooming.
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class ZInput_GetMouseScrollWheel_Patch
    {
        /// <summary>
        /// Zeroes the wheel value for every caller that reads it while the flag is set.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            if (ChestPatches.ScrollReserved) __result = 0f;
        }
    }

    /// <summary>
    /// Runs after each Container wakes. Only chests that pass ChestRules.IsPlayerChest get a
    /// ChestLabel and the SetRpc handler.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class Container_Awake_Patch
    {
        private static void Postfix(Container __instance)
        {
            if (!ChestRules.IsPlayerChest(__instance)) return;
            ChestLabel.Attach(__instance);

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.GetZDO() != null)
            {
                // Registered on every chest (not only our named ones) so a chest can be
                // named later; anyone can send, the receiver checks the caller has access.
                // The handler captures this container. Because it is registered on every player
                // chest, a chest named later can still receive edits.
                nview.Register<string, int, string>(ChestPatches.SetRpc,
                    (sender, text, packed, icon) => ChestPatches.OnSetRpc(__instance, sender, text, packed, icon));
            }
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class Container_Interact_Patch
    {
        // While the modifier is held, interacting with a labelled chest is swallowed, so
        // the mod's hotkeys do not also open the chest.
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Only the local player's single press is intercepted. Hold interactions and other
            // characters pass through to the game.
            if (hold || character == null || character != Player.m_localPlayer) return true;
            if (!Input.GetKey(ChestTagPlugin.ModifierKey.Value)) return true;
            if (__instance.GetComponent<ChestLabel>() == null) return true;
            // Returning false skips the game's Interact, and setting __result to true reports the
            // interaction as handled.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class Container_GetHoverText_Patch
    {
        /// <summary>
        /// Replaces the first line, the chest name, with the label text when one exists. It keeps
        /// the remaining lines except empty ones and any that contain a yellow color tag, which is
        /// how key hints are marked. For example, "Chest\n[&lt;color=yellow&gt;E&lt;/color&gt;]
        /// Open" on a chest labelled Ore becomes "Ore".
        /// </summary>
        private static void Postfix(Container __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result)) return;
            if (__instance.GetComponent<ChestLabel>() == null) return;

            string[] lines = __result.Split('\n');
            string name = lines[0];

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                string text = ChestData.Read(nview.GetZDO()).Text;
                if (!string.IsNullOrEmpty(text)) name = text;
            }

            StringBuilder rebuilt = new StringBuilder(name);
            for (int i = 1; i < lines.Length; i++)
            {
                // Drop the key hint lines.
                if (lines[i].Length > 0 && lines[i].IndexOf("<color=yellow>", StringComparison.Ordinal) < 0)
                    rebuilt.Append('\n').Append(lines[i]);
            }
            __result = rebuilt.ToString();
        }
    }

    /// <summary>
    /// Text box callback target for one chest. Each call re-reads the ZDO, so GetText shows the
    /// text currently stored, and SetText keeps the face, color and icon already saved.
    /// </summary>
    internal class LabelReceiver : TextReceiver
    {
        private readonly Container _container;
        private readonly ChestLabel _label;

        internal LabelReceiver(Container container, ChestLabel label)
        {
            _container = container;
            _label = label;
        }

        private ZDO Zdo()
        {
            // Returns null once the chest is gone or its view is invalid. GetText passes that null
            // on to ChestData.Read, and SetText stops.
            ZNetView nview = _container != null ? _container.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        public string GetText()
        {
            return ChestData.Read(Zdo()).Text;
        }

        public void SetText(string text)
        {
            ZDO zdo = Zdo();
            if (zdo == null) return;
            TagData data = ChestData.Read(zdo);
            // Only an empty stored text counts as a fresh label, so renaming an already labelled
            // chest keeps its color.
            if (string.IsNullOrEmpty(data.Text))
                // A fresh label starts with whatever color the player last picked.
                data.Color = (byte)Mathf.Max(0, Array.IndexOf(Palette.Names, ChestTagPlugin.LastColor.Value));
            // Trimmed to maxLength here; if the write goes by RPC, the owner sanitizes it again.
            data.Text = ChestData.Sanitize(text, ChestTagPlugin.MaxLength.Value);
            ChestPatches.Write(_container, _label, data);
        }
    }
}
