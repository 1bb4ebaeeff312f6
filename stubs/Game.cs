// Stand-in for the game's own classes (global namespace): the local player, chests with their
// inventories and network views, the inventory screen, the menus that can be in the way, the
// scene's prefabs, the crafting-station connection effect, and localization. Fields and methods
// the host uses to play the game (m_dead, m_focus, m_visible, m_valid, Show, Hide, AddWord) are
// marked as such.
using System.Collections.Generic;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public bool m_dead; // set by the host

    public bool IsDead() => m_dead;

    /// <summary>Shows the text on the HUD, here a line of output.</summary>
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine($"[HUD] {msg}");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center }
}

public class ZNetView : MonoBehaviour
{
    public bool m_valid = true; // set by the host: false for an object not (or no longer) on the network

    public bool IsValid() => m_valid;
}

public class Container : MonoBehaviour
{
    private ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared;
        public int m_stack = 1;

        /// <summary>Throws for an item with no icon, as the game does.</summary>
        public Sprite GetIcon() => m_shared.m_icons[0];

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private Container m_currentContainer;
    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>Opens the screen, with a chest when one is given (by the host).</summary>
    public void Show(Container container)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool m_focus; // set by the host

    private void Awake() => instance = this;

    public bool HasFocus() => m_focus;
}

public static class Console
{
    public static bool m_visible; // set by the host

    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible; // set by the host

    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible; // set by the host

    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_visible; // set by the host

    public static bool IsOpen() => m_visible;
}

public static class StoreGui
{
    public static bool m_visible; // set by the host

    public static bool IsVisible() => m_visible;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
}

public class StationExtension : MonoBehaviour
{
    public GameObject m_connectionPrefab;
}

/// <summary>Destroys its object m_timeout frames after it starts running.</summary>
public class TimedDestruction : MonoBehaviour
{
    public int m_timeout = 3;

    private void Update()
    {
        if (--m_timeout <= 0) Destroy(gameObject);
    }
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_selectSfxPrefab;
}

public class Localization
{
    public static Localization instance { get; set; }

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Adds a table entry (by the host).</summary>
    public void AddWord(string token, string name) => m_translations[token] = name;

    /// <summary>A token in the table gives its name; any other text comes back as it is.</summary>
    public string Localize(string text) => m_translations.TryGetValue(text, out var name) ? name : text;
}
