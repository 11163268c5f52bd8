// The host's part, done as the game and the mod loader do it around the plug-in: the game's
// font, items, GUI and local player, player-built chests, loading the plug-in, and frames.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;

namespace ChestTag.Example
{
    public static class Host
    {
        public static Player Player;

        // A hammer's build table holds the chest pieces, and a crate that has no settings of its own.
        public static void CreateWorld()
        {
            new TMP_FontAsset { name = "Valheim-AveriaSerifLibre" };
            foreach (string[] word in new[] { new[] { "piece_chest_wood", "Wood chest" }, new[] { "item_wood", "Wood" },
                new[] { "item_stone", "Stone" }, new[] { "item_hammer", "Hammer" } })
                Localization.instance.AddWord(word[0], word[1]);

            GameObject game = new GameObject("_GameMain");
            ObjectDB db = game.AddComponent<ObjectDB>();
            game.AddComponent<InventoryGui>();
            game.AddComponent<TextInput>();
            game.AddComponent<Chat>();
            db.m_items.Add(Item("Wood", "$item_wood"));
            db.m_items.Add(Item("Stone", "$item_stone"));
            GameObject hammer = Item("Hammer", "$item_hammer");
            PieceTable table = new PieceTable();
            foreach (string piece in new[] { "piece_chest_wood", "piece_chest", "piece_chest_crate" })
                table.m_pieces.Add(new GameObject(piece));
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            db.m_items.Add(hammer);

            GameObject player = new GameObject("Player");
            player.AddComponent<ZNetView>();
            Player = player.AddComponent<Player>();
            Player.m_localPlayer = Player;
            Player.transform.position = new Vector3(0f, 0f, 2f);
            Player.GetInventory().AddItem(Stack(db.m_items[0]), 0, 0);
            Player.GetInventory().AddItem(Stack(db.m_items[1]), 1, 0);
        }

        private static GameObject Item(string prefab, string token)
        {
            GameObject go = new GameObject(prefab);
            ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token;
            shared.m_icons = new[] { new Sprite { name = prefab, bounds = new Bounds(Vector3.zero, new Vector3(0.64f, 0.64f, 0f)) } };
            return go;
        }

        // An item in an inventory: the prefab's shared data and the prefab it drops as.
        public static ItemDrop.ItemData Stack(GameObject prefab)
        {
            return new ItemDrop.ItemData { m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = prefab };
        }

        // As the mod loader does: the plug-in's entry, its config folder, then the component.
        public static ChestTagPlugin LoadPlugin(string folder)
        {
            Paths.ConfigPath = Path.Combine(folder, "config");
            Chainloader.PluginInfos[ChestTagPlugin.ModGuid] = new PluginInfo { Location = Path.Combine(folder, "plugins", "ChestTag.dll") };
            return new GameObject("BepInEx_Manager").AddComponent<ChestTagPlugin>();
        }

        // A built piece as the game makes it: fields are set before the object wakes. The body is
        // 1.2 m wide, 0.7 m high and 0.7 m deep, with the lid on top.
        public static Container Chest(string prefab, Action<Container> setup = null)
        {
            GameObject go = new GameObject(prefab + "(Clone)");
            go.SetActive(false);
            go.AddComponent<Piece>().m_creator = Player.GetPlayerID();
            go.AddComponent<ZNetView>();
            Container chest = go.AddComponent<Container>();
            chest.m_name = "$" + prefab;
            Mesh(go, "body", new Vector3(0f, 0.35f, 0f), new Vector3(1.2f, 0.7f, 0.7f));
            chest.m_open = Mesh(go, "lid", new Vector3(0f, 0.8f, 0f), new Vector3(1.2f, 0.2f, 0.7f));
            if (setup != null) setup(chest);
            go.SetActive(true);
            return chest;
        }

        private static GameObject Mesh(GameObject parent, string name, Vector3 center, Vector3 size)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(center, size) };
            return go;
        }

        // One frame with these keys held (pressed in it).
        public static void Frame(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) Input.SetKey(key, true);
            MonoBehaviour.RunFrame();
            foreach (KeyCode key in keys) Input.SetKey(key, false);
        }

        // Puts the mouse over a slot of the open inventory's "PlayerGrid" or "ContainerGrid".
        public static void Hover(string grid, int x, int y)
        {
            InventoryElement slot = InventoryGui.instance.GetComponentsInChildren<InventoryElement>(false)
                .First(e => e.transform.parent.gameObject.name == grid && e.Position.x == x && e.Position.y == y);
            Input.mousePosition = slot.transform.position;
        }
    }
}
