// Stand-in for the game Valheim, which no registry serves: the game classes and members the
// plug-in calls, doing their part in one process (no network, no world), plus what the host
// needs to drive them: the text box's Submit, the inventory's Show, the peer this
// process plays. Not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(byte data) { _writer.Write(data); }
    public void Write(string data) { _writer.Write(data); }
    public byte ReadByte() { return _reader.ReadByte(); }
    public string ReadString() { return _reader.ReadString(); }
    public byte[] GetArray() { return _stream.ToArray(); }
}

public class ZDO
{
    private readonly Dictionary<string, byte[]> _bytes = new Dictionary<string, byte[]>();
    private long _owner;
    public uint DataRevision { get; private set; }

    public byte[] GetByteArray(string name, byte[] defaultValue = null)
    {
        return _bytes.TryGetValue(name, out byte[] v) ? v : defaultValue;
    }

    public void Set(string name, byte[] value)
    {
        _bytes[name] = value;
        DataRevision++;
    }

    // 0 is nobody.
    public long GetOwner() { return _owner; }
    public void SetOwner(long uid) { _owner = uid; }
}

public class ZNetView : MonoBehaviour
{
    // Host: the peer this process plays.
    public static long LocalPeerID = 1;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    // A new object's ZDO belongs to the peer that made it.
    private void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(LocalPeerID);
    }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo.GetOwner() == LocalPeerID; }
    public void ClaimOwnership() { m_zdo.SetOwner(LocalPeerID); }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = f; }

    // The owner peer receives the call, with the calling peer as sender.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        long sender = LocalPeerID;
        LocalPeerID = m_zdo.GetOwner();
        try { f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray()); }
        finally { LocalPeerID = sender; }
    }
}

public class Piece : MonoBehaviour
{
    public long m_creator;
}

public class TombStone : MonoBehaviour { }
public class Ship : MonoBehaviour { }

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        public class SharedData
        {
            public string m_name;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.Find(i => i.name == name); }
}

public class Inventory
{
    public readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public void AddItem(ItemDrop.ItemData item, int x, int y)
    {
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    public int NrOfItems() { return m_inventory.Count; }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    // Host: registers the text for "$key".
    public void AddWord(string key, string value) { m_words[key] = value; }

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class ZInput
{
    // The mouse wheel, read by the camera zoom.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() { return Input.mouseScrollDelta.y; }
}

public class Humanoid : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    // Not the peer id: a player keeps it across sessions.
    public long m_playerID = 101;
    // Host: what the player looks at.
    public GameObject m_hovering;
    // What the player was told, oldest first.
    public readonly List<string> m_messages = new List<string>();
    private readonly Inventory m_inventory = new Inventory(8, 4);

    // Every player in the world, the local one and the remote ones.
    public static List<Player> GetAllPlayers() { return Resources.FindObjectsOfTypeAll<Player>().ToList(); }
    public long GetPlayerID() { return m_playerID; }
    public GameObject GetHoverObject() { return m_hovering; }
    public Inventory GetInventory() { return m_inventory; }
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { m_messages.Add(msg); }

    // False while the text box, the chat or the inventory has the keyboard and mouse.
    private bool TakeInput()
    {
        return !TextInput.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()) && !InventoryGui.IsVisible();
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public bool m_private;
    public GameObject m_open;
    public GameObject m_wagon;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_inventory = new Inventory(m_width, m_height); }

    public Inventory GetInventory() { return m_inventory; }

    // The name, the contents, then the key hints.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        int n = m_inventory.NrOfItems();
        return Localization.instance.Localize(m_name) + "\n" + (n == 0 ? "( empty )" : "( " + n + " items )")
            + "\n[<color=yellow><b>E</b></color>] Open\n[<color=yellow><b>Shift+E</b></color>] Stack";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = (Player)character;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        InventoryGui.instance.Show(this);
        return true;
    }

    // A private chest opens only for the player who built it.
    private bool CheckAccess(long playerID) { return !m_private || GetComponent<Piece>().m_creator == playerID; }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public string m_topic, m_text;
    public int m_charLimit;
    private TextReceiver m_receiver;
    private bool m_visible;

    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }

    // Opens the box with the receiver's text in it.
    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        m_receiver = receiver;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = receiver.GetText();
        m_visible = true;
    }

    // Host: the player types text (the box holds at most charLimit characters) and presses Enter.
    public void Submit(string text)
    {
        m_visible = false;
        m_receiver.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    // Host: the chat's input line has the keyboard.
    public bool m_focused;

    private void Awake() { instance = this; }
    public bool HasFocus() { return m_focused; }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    private Inventory m_inventory;

    private void Awake() { m_gridRoot = gameObject.AddComponent<RectTransform>(); }
    public Inventory GetInventory() { return m_inventory; }

    // One 64-pixel slot per cell, 70 pixels apart, rows going down the screen.
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        foreach (InventoryElement old in m_gridRoot.GetComponentsInChildren<InventoryElement>(true)) Destroy(old.gameObject);
        for (int y = 0; y < inventory.m_height; y++)
            for (int x = 0; x < inventory.m_width; x++)
            {
                GameObject slot = new GameObject("Slot");
                slot.transform.SetParent(m_gridRoot, false);
                RectTransform rt = slot.AddComponent<RectTransform>();
                rt.localPosition = new Vector3(x * 70f, -y * 70f, 0f);
                rt.sizeDelta = new Vector2(64f, 64f);
                slot.AddComponent<InventoryElement>().Position = new Vector2i(x, y);
            }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private bool m_visible;

    // The player's grid sits at the bottom of the screen, the chest's above it.
    private void Awake()
    {
        instance = this;
        m_playerGrid = Grid("PlayerGrid", 100f);
        m_containerGrid = Grid("ContainerGrid", 600f);
    }

    private InventoryGrid Grid(string name, float y)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        InventoryGrid grid = go.AddComponent<InventoryGrid>();
        grid.m_gridRoot.localPosition = new Vector3(100f, y, 0f);
        return grid;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
        m_containerGrid.UpdateInventory(container.GetInventory());
        m_visible = true;
    }
}
