using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ChestTag.Example;
using TMPro;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChestTag.Tests
{
    // Each test makes the world and a plug-in folder of its own, loads the plug-in as the mod
    // loader does, and destroys both at the end.
    public abstract class PluginTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "chesttag-" + Guid.NewGuid().ToString("N"));
        protected string FontsFolder { get { return Path.Combine(Folder, "plugins", "fonts"); } }
        protected ChestTagPlugin Plugin;

        protected PluginTest()
        {
            Console.SetOut(Log);
            Host.CreateWorld();
        }

        protected void Load()
        {
            Plugin = Host.LoadPlugin(Folder);
            // A fresh config, as far as the labels' cached layout and outline go.
            ChestLabel.ConfigVersion++;
        }

        // A loaded plug-in and a chest the player looks at.
        protected Container LookAt(string prefab = "piece_chest_wood", Action<Container> setup = null)
        {
            if (Plugin == null) Load();
            Container chest = Host.Chest(prefab, setup);
            Host.Player.m_hovering = chest.gameObject;
            Host.Frame();
            return chest;
        }

        protected static void Name(string text)
        {
            Host.Frame(KeyCode.LeftAlt, KeyCode.E);
            TextInput.instance.Submit(text);
            Host.Frame();
        }

        private protected static TagData Tag(Container chest) { return ChestData.Read(chest.GetComponent<ZNetView>().GetZDO()); }
        protected static string Told() { return Host.Player.m_messages.LastOrDefault(); }

        protected static TextMeshPro Label(Container chest)
        {
            return chest.GetComponentsInChildren<TextMeshPro>(true).FirstOrDefault(t => t.gameObject.name == "ChestTag_Label");
        }

        protected static SpriteRenderer Icon(Container chest) { return chest.GetComponentsInChildren<SpriteRenderer>(true).FirstOrDefault(); }

        public void Dispose()
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.Destroy(go);
            Chainloader.PluginInfos.Clear();
            ZNetView.LocalPeerID = 1;
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            Input.mousePosition = Vector3.zero;
            Input.mouseScrollDelta = new Vector2(0f, 0f);
            Console.SetOut(_console);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
