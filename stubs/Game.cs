// Stand-in for the game's own classes that src/ uses or patches: plain in-memory versions, no network, rendering or saving to disk.
// Patched methods carry NoInlining so that the plug-in's patches take.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    // A hash that stays the same from run to run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        int hash = 5381;
        foreach (char c in text) hash = unchecked(hash * 33 + c);
        return hash;
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string word) => m_words[key] = word;
}

public class ZDO
{
    readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    public void Set(string name, int value) => ints[name] = value;
    public int GetInt(string name) => ints.TryGetValue(name, out int value) ? value : 0;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    void Awake() => m_itemData = m_itemData.Clone();

    // Writes the item's data to its network object, for the other players.
    public void Save() => GetComponent<ZNetView>().m_zdo.Set("durability", (int)m_itemData.m_durability);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_itemData.m_shared.m_name + "\n[E] Pick up";

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public float m_durability;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip() => m_shared.m_description;

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public float m_maxDurability = 100f;
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool HaveItem(string name) => m_inventory.Any(item => item.m_shared.m_name == name);

    public void RemoveItem(string name, int amount)
    {
        for (int i = 0; i < amount; i++) m_inventory.Remove(m_inventory.FirstOrDefault(item => item.m_shared.m_name == name));
    }
}

public class Piece : MonoBehaviour
{
    public long m_creator;
    public ZNetView m_nview => GetComponent<ZNetView>();
    public bool IsCreator() => m_creator == Player.m_localPlayer.m_playerID;
}

public class PieceTable
{
    public Piece m_selectedPiece;
    public Piece GetSelectedPiece() => m_selectedPiece;
}

public class Door : MonoBehaviour
{
    public ZNetView m_nview => GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact()
    {
        m_nview.m_zdo.Set("state", m_nview.m_zdo.GetInt("state") == 0 ? 1 : 0);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_nview.m_zdo.GetInt("state") == 0 ? "Door\n[E] Open" : "Door\n[E] Close";
}

public class HitData
{
    public float m_damage;
    public void ApplyModifier(float multiplier) => m_damage *= multiplier;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public ZNetView m_nview => GetComponent<ZNetView>();
    public Piece m_piece => GetComponent<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage;

    // Takes the piece out of the world: its network object is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Remove()
    {
        m_nview.m_zdo = null;
        return true;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    public long m_playerID;
    public Inventory m_inventory = new Inventory();
    public PieceTable m_buildPieces;

    public bool InPlaceMode() => m_buildPieces != null;

    // Places the piece at the player. The placed object lies in local 3 right after Instantiate, where the plug-in's transpiler reads it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece)
    {
        Vector3 position = transform.position;
        Quaternion rotation = Quaternion.Euler(0f, 0f, 0f);
        GameObject prefab = piece.gameObject;
        GameObject placed = Object.Instantiate(prefab, position, rotation);
        placed.GetComponent<Piece>().m_creator = m_playerID;
        return true;
    }
}

public class KeyHints : MonoBehaviour
{
    public GameObject m_buildHints;

    // Builds the build hints as the game's HUD holds them: a group for the keyboard with its hints.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_buildHints = new GameObject("BuildHints");
        GameObject keyboard = new GameObject("Keyboard");
        keyboard.transform.SetParent(m_buildHints.transform);
        new GameObject("Place").transform.SetParent(keyboard.transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHints() => m_buildHints.SetActive(Player.m_localPlayer && Player.m_localPlayer.InPlaceMode());
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject> { new GameObject("Amber") };
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateItemHashes();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items.ToList();
        UpdateItemHashes();
    }

    void UpdateItemHashes() => m_itemByHash = m_items.ToDictionary(item => item.name.GetStableHashCode());

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft }
    public static MessageHud instance;
    public string m_lastMessage;

    void Awake() => instance = this;

    /// <summary>
    /// This version keeps the last text for the tests and prints it to the console, where the game
    /// shows it on its HUD instead.
    /// </summary>
    public void ShowMessage(MessageType type, string text)
    {
        m_lastMessage = text;
        Console.WriteLine("[hud] " + text);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragGo = item == null ? null : new GameObject("DragItem");
    }
}

public class Terminal : MonoBehaviour
{
    public class InputField { public string text = ""; }
    public InputField m_input = new InputField();
    public readonly List<string> m_lines = new List<string>();

    // Runs the typed line; the stand-in game has no commands of its own, so it only echoes the line.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText() => AddString(m_input.text);

    public void AddString(string text)
    {
        m_lines.Add(text);
        Console.WriteLine("[console] " + text);
    }
}
