// Loads the plug-in into the stand-ins as the mod loader does, then plays a player naming a
// chest (the text on the command line, default "Ore"), turning its label, colouring it and
// giving it an icon, printing after each step what the player sees.
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

namespace ChestTag.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string text = args.Length > 0 ? args[0] : "Ore";
            // LoadPlugin gives Paths.ConfigPath this folder's config subfolder, which is the same
            // path deleted below, so the plug-in's Bind calls find no settings file and write the
            // defaults.
            string folder = Path.Combine(AppContext.BaseDirectory, "BepInEx");
            string config = Path.Combine(folder, "config");
            // Each run starts from the default settings.
            if (Directory.Exists(config)) Directory.Delete(config, true);
            Host.CreateWorld();
            Host.LoadPlugin(folder);
            // The names are sorted so the listing reads the same on every file system.
            // Directory.GetFiles throws if FontsDir does not exist.
            Console.WriteLine("Fonts in " + ChestTagPlugin.FontsDir + ": "
                + string.Join(", ", Directory.GetFiles(ChestTagPlugin.FontsDir).Select(Path.GetFileName).OrderBy(f => f)));

            Container chest = Host.Chest("piece_chest_wood");
            // The hover target is set before the frame, so that step's Update pass runs with this
            // chest as the hovered object.
            Host.Player.m_hovering = chest.gameObject;
            Host.Frame();
            Show("A new wood chest", chest);

            // Both keys go down together and count as pressed for this one frame only. Frame
            // releases them, and the frame's end clears the presses.
            Host.Frame(KeyCode.LeftAlt, KeyCode.E);
            Console.WriteLine("Text box '" + TextInput.instance.m_topic + "' open, limit " + TextInput.instance.m_charLimit
                + "; typing '" + text + "'");
            // The text goes straight into the box, and the next frame gives every Update a pass
            // after it.
            TextInput.instance.Submit(text);
            Host.Frame();
            Show("LeftAlt+E, named", chest);

            Host.Frame(KeyCode.LeftAlt, KeyCode.Q);
            Show("LeftAlt+Q", chest);

            // The wheel delta is set only around this one LeftAlt frame and is read again before
            // it is reset to zero. The printed zoom value is therefore what ZInput reports while
            // the wheel still moves, and later frames see no scroll.
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            Host.Frame(KeyCode.LeftAlt);
            Show("LeftAlt+wheel up (camera zoom reads " + ZInput.GetMouseScrollWheel() + ")", chest);
            Input.mouseScrollDelta = new Vector2(0f, 0f);

            // Interact opens the chest. Hover then puts the mouse on slot (0, 0) of the player's
            // grid, where CreateWorld put the Wood.
            chest.Interact(Host.Player, false, false);
            Host.Hover("PlayerGrid", 0, 0);
            Host.Frame(KeyCode.G);
            Show("Chest opened, G over the Wood in the player's inventory", chest);
        }

        /// <summary>
        /// The stored tag is read from the chest's ZDO and printed next to what shows. The label
        /// search includes inactive children, so a label that exists but is switched off prints as
        /// none, while the icon is only looked for on active objects. Messages are cleared at the
        /// end so each step lists only what it told the player.
        /// </summary>
        private static void Show(string step, Container chest)
        {
            TagData tag = ChestData.Read(chest.GetComponent<ZNetView>().GetZDO());
            TextMeshPro label = chest.GetComponentsInChildren<TextMeshPro>(true).FirstOrDefault();
            SpriteRenderer icon = chest.GetComponentsInChildren<SpriteRenderer>(false).FirstOrDefault();
            Console.WriteLine("== " + step);
            Console.WriteLine("  told:   " + string.Join(" | ", Host.Player.m_messages));
            Console.WriteLine("  stored: text '" + tag.Text + "', face " + LabelFaceNames.Of(tag.Face) + ", colour "
                + Palette.Names[tag.Color] + ", icon '" + tag.Icon + "'");
            Console.WriteLine(label == null || !label.gameObject.activeSelf ? "  label:  none"
                : "  label:  '" + label.text + "' at " + label.transform.localPosition + ", colour " + label.color);
            if (icon != null) Console.WriteLine("  icon:   " + icon.sprite.name + " at " + icon.transform.localPosition);
            Console.WriteLine("  hover:  " + chest.GetHoverText().Replace("\n", " / "));
            Host.Player.m_messages.Clear();
        }
    }
}
