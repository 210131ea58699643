// Stand-in for the game the plug-in runs in: the player, chests and their inventories, items, the
// network objects that hold a chest's values, the world's global keys, localisation and the screens
// the plug-in asks about. Plain versions with only the members the plug-in and its host call; a
// method the plug-in patches does the game's plain job and is never inlined, so the patch takes hold.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public override string ToString() => x + "," + y;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public long m_playerID;
    public bool m_dead;
    public bool m_teleporting;
    public GameObject m_hovering;
    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public GameObject GetHoverObject() => m_hovering;
    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // This stub only records the text in MessageHud.Shown. The game shows it on screen, where
        // the message type picks the place.
        MessageHud.Shown.Add(msg);
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    // Every message shown to the player, oldest first.
    public static readonly List<string> Shown = new List<string>();
}

public class Piece : MonoBehaviour
{
    private long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        // Unlike the game, this stub's chest always starts empty. The game's Awake also loads the
        // saved inventory from the network object and registers its RPCs.
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    // A private chest is for the player who built it.
    private bool CheckAccess(long playerID) =>
        m_privacy != PrivacySetting.Private || (m_piece != null && m_piece.GetCreator() == playerID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[E] $piece_container_open");
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public int m_worldLevel;
        public int m_quality = 1;
        public int m_variant;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14,
            Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21,
            TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24,
        }

        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public bool m_questItem;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }
    }
}

// A width × height grid of item stacks; each item knows its slot (m_gridPos).
public class Inventory
{
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel)
            {
                free += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
            }
        }
        return free;
    }

    // Puts the whole stack into the first empty slot, row by row.
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Unlike the game, this stub's AddItem does not top up existing stacks of the same item
        // first. The whole stack goes into the first empty slot.
        Vector2i slot = FindEmptySlot();
        if (slot.x < 0)
        {
            return false;
        }

        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    // Fills the stacks of the same item first, then a free slot; what does not fit stays in the
    // source.
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack > 0 && Stacks(stack, item))
            {
                int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += moved;
                item.m_stack -= moved;
            }
        }

        Vector2i slot = FindEmptySlot();
        if (item.m_stack > 0 && slot.x >= 0)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        else if (item.m_stack == 0)
        {
            fromInventory.m_inventory.Remove(item);
        }

        Changed();
        fromInventory.Changed();
    }

    // Moves an amount to one slot: into it when it is empty, onto the stack of the same item there.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        amount = Math.Min(amount, item.m_stack);
        if (there == item)
        {
            return true;
        }

        if (there == null)
        {
            ItemDrop.ItemData moved = item;
            if (amount < item.m_stack)
            {
                moved = item.Clone();
                moved.m_stack = amount;
                item.m_stack -= amount;
            }
            else
            {
                fromInventory.m_inventory.Remove(item);
            }

            moved.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(moved);
        }
        else if (Stacks(there, item))
        {
            amount = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            there.m_stack += amount;
            item.m_stack -= amount;
            if (item.m_stack == 0)
            {
                fromInventory.m_inventory.Remove(item);
            }
        }
        else
        {
            return false;
        }

        Changed();
        fromInventory.Changed();
        return true;
    }

    private static bool Stacks(ItemDrop.ItemData stack, ItemDrop.ItemData item) =>
        stack != item && stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality
        && stack.m_worldLevel == item.m_worldLevel && stack.m_stack < stack.m_shared.m_maxStackSize;

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    private void Changed() => m_onChanged?.Invoke();
}

public class ObjectDB
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
}

// A network object: its values travel to every player, and one player owns it at a time.
public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private long m_owner;

    public string GetString(string name, string defaultValue = "") =>
        m_strings.TryGetValue(name, out string value) ? value : defaultValue;

    public void Set(string name, string value) => m_strings[name] = value;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());
}

public class ZNet
{
    public static ZNet instance;

    public long m_worldUID;
    public long m_uid;

    public long GetWorldUID() => m_worldUID;
    public static long GetUID() => instance != null ? instance.m_uid : 0L;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
}

// The world's global keys: "name value" pairs saved with the world and sent to every player.
public class ZoneSystem
{
    public static ZoneSystem instance;

    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();

    public bool GetGlobalKey(string name, out string value) => m_globalKeysValues.TryGetValue(name, out value);

    public void SetGlobalKey(string name)
    {
        // This stub stores the key locally at once. In the game, SetGlobalKey sends the key to the
        // server by routed RPC, so it only shows up after the server sends it back.
        int space = name.IndexOf(' ');
        if (space < 0) m_globalKeysValues[name] = string.Empty;
        else m_globalKeysValues[name.Substring(0, space)] = name.Substring(space + 1);
    }
}

public class Localization
{
    public static Localization instance;

    // language -> $token (without the $) -> text
    public Dictionary<string, Dictionary<string, string>> m_translations =
        new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    // Replaces every $token with its text in the selected language; an unknown token stays.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || !m_translations.TryGetValue(m_language, out var words))
        {
            return text;
        }

        // An unknown token keeps its $ form here. In the game, a word with no translation shows as
        // the word in square brackets.
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
            m => words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class Chat
{
    public static Chat instance;

    public bool m_focused;

    public bool HasFocus() => m_focused;
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_open;

    public static bool IsOpen() => m_open;
}

public static class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class ZInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

// One inventory shown as a grid of slots; each slot is an object laid out on the screen.
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public bool m_used;
    }

    public const float SlotSize = 64f;
    public const float SlotStride = 70f;

    public List<Element> m_elements = new List<Element>();
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (m_elements.Count != inventory.GetWidth() * inventory.GetHeight())
        {
            foreach (Element element in m_elements)
            {
                Destroy(element.m_go);
            }

            m_elements.Clear();
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    var go = new GameObject("Slot " + x + "," + y);
                    go.transform.SetParent(transform, false);
                    go.transform.position = new Vector3(transform.position.x + x * SlotStride,
                        transform.position.y + y * SlotStride, 0f);
                    m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go });
                }
            }
        }

        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        // The game's UpdateGui also draws each slot's icon, stack count, durability and selection.
        // This stub only sets m_used.
        foreach (Element element in m_elements)
        {
            element.m_used = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y) != null;
        }
    }

    // The slot under the mouse, or null.
    public Element GetHoveredElement()
    {
        Vector3 mouse = Input.mousePosition;
        return m_elements.Find(e => e.m_go != null
            && new Rect(e.m_go.transform.position.x, e.m_go.transform.position.y, SlotSize, SlotSize)
                .Contains(new Vector2(mouse.x, mouse.y)));
    }

    // A dragged item dropped on a slot of this grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(InventoryGrid fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        m_inventory.MoveItemToThis(fromInventory.GetInventory(), item, amount, pos.x, pos.y);
}

// The inventory screen: the player's grid and, with a chest open, the chest's.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        m_playerGrid.transform.position = new Vector3(100f, 100f, 0f);
        m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        m_containerGrid.transform.position = new Vector3(100f, 500f, 0f);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        container?.SetInUse(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer?.SetInUse(false);
        m_currentContainer = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null)
        {
            return;
        }

        m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        if (m_currentContainer != null)
        {
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, null);
        }
    }

    // A click on an item of one of the grids; with the move modifier (shift) the item goes to the
    // other grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        // The game also acts on a plain click, which picks the item up to drag, and on the split
        // modifier. This stub handles only the move modifier, which moves the item to the other
        // grid.
        if (mod != InventoryGrid.Modifier.Move || item == null || m_currentContainer == null || player == null)
        {
            return;
        }

        if (grid == m_playerGrid)
        {
            m_currentContainer.GetInventory().MoveItemToThis(player.GetInventory(), item);
        }
        else if (grid == m_containerGrid)
        {
            player.GetInventory().MoveItemToThis(m_currentContainer.GetInventory(), item);
        }
    }
}
