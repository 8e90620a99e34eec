// The example: plays the mod loader and the game for the plug-in, on the stand-ins of stubs/.
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Holds what Start sets up. Start must run before Place, PickUp or Run, since they use the player,
/// the prefabs and the terminal it makes.
/// </summary>
public static class Host
{
    public static Player player;
    public static KeyHints hints;
    public static Terminal terminal;
    /// <summary>
    /// door and chest are prefabs that are never placed themselves: Place clones them, and the game
    /// code acts on the clones.
    /// </summary>
    public static Piece door, chest;

    // The loader's part (Awake runs when the plug-in is added), then the game's start-up that the patches hook.
    public static void Start()
    {
        // AddComponent calls Awake at once, so the plug-in is up before ObjectDB, ZNetScene and
        // KeyHints wake below.
        new GameObject("BepInEx_Manager").AddComponent<KeyDoor.KeyDoor>();
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        // Copying the database into itself keeps the same items but still runs CopyOtherDB, as the
        // game's start-up would.
        db.CopyOtherDB(db);
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        GameObject hud = new GameObject("Hud");
        hints = hud.AddComponent<KeyHints>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<InventoryGui>();
        terminal = hud.AddComponent<Terminal>();
        // m_localPlayer is the static that Piece.IsCreator and KeyHints.UpdateHints read.
        player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        door = Build("wood_door", true);
        chest = Build("piece_chest", false);
    }

    /// <summary>
    /// Only the door prefab gets a Door component. The chest, without one, is the case where
    /// neither a key nor the hint appears.
    /// </summary>
    static Piece Build(string name, bool isDoor)
    {
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<ZNetView>();
        if (isDoor) prefab.AddComponent<Door>();
        prefab.AddComponent<WearNTear>();
        return prefab.AddComponent<Piece>();
    }

    // Places the piece as the player, Left Alt held or not; gives the placed piece.
    public static Piece Place(Piece piece, bool alt)
    {
        // Left Alt is held only for this placement, and Clear also drops anything held before.
        if (alt) Input.held.Add(KeyCode.LeftAlt);
        player.PlacePiece(piece);
        Input.held.Clear();
        // Objects come back in creation order, so Last is the newest Piece: the clone PlacePiece
        // just made.
        return Object.FindObjectsOfType<Piece>().Last();
    }

    // Picks up the item dropped last.
    public static ItemDrop.ItemData PickUp()
    {
        // The drop stays in the scene, so a second call with no newer drop adds the same ItemData
        // again.
        ItemDrop.ItemData item = Object.FindObjectsOfType<ItemDrop>().Last().m_itemData;
        player.m_inventory.m_inventory.Add(item);
        return item;
    }

    public static void Run(string line)
    {
        // The Terminal reads the typed line from m_input, as the game's input field would hold it.
        terminal.m_input.text = line;
        terminal.InputText();
    }

    static void Main()
    {
        Start();
        // A non-null PieceTable is all that InPlaceMode checks.
        player.m_buildPieces = new PieceTable { m_selectedPiece = door };
        hints.UpdateHints();
        // Keyboard's first child is the hint the plug-in adds, ahead of the HUD's own Place hint.
        Transform keyboard = hints.m_buildHints.transform.Find("Keyboard");
        Console.WriteLine("hint shown, door selected: " + keyboard.GetChild(0).gameObject.activeSelf);
        player.m_buildPieces.m_selectedPiece = chest;
        hints.UpdateHints();
        Console.WriteLine("hint shown, chest selected: " + keyboard.GetChild(0).gameObject.activeSelf);

        // Without Left Alt no id is stored, so this prints 0.
        Console.WriteLine("door placed without Left Alt, key id: " + Place(door, false).m_nview.m_zdo.GetInt("KGdoorValue"));
        Door first = Place(door, true).GetComponent<Door>();
        Console.WriteLine(first.GetHoverText());
        Console.WriteLine("interact without key: " + first.Interact());
        ItemDrop.ItemData key = PickUp();
        Console.WriteLine(Object.FindObjectsOfType<ItemDrop>().Last().GetHoverText() + key.GetTooltip());
        // Each Interact that gets through toggles the door's state, so the second call closes it
        // again.
        Console.WriteLine("interact with its key: " + first.Interact() + ", then " + first.Interact());
        Door second = Place(door, true).GetComponent<Door>();
        Console.WriteLine("other door, with the first door's key: " + second.Interact());
        // spawnadminkey acts only in debug mode, which is turned off again before the door is
        // tried.
        Player.m_debugMode = true;
        Run("spawnadminkey " + second.m_nview.m_zdo.GetInt("KGdoorValue"));
        PickUp();
        Player.m_debugMode = false;
        Console.WriteLine("other door, with the admin key: " + second.Interact());

        // A keyed door takes no damage: the hit comes back with m_damage 0.
        HitData hit = new HitData { m_damage = 50f };
        second.GetComponent<WearNTear>().Damage(hit);
        Console.WriteLine("damage to the keyed door: " + hit.m_damage);

        // Placed pieces got m_creator 0 from m_playerID at placement, so id 2 is not the creator.
        // The admin key picked up earlier does not count for removal.
        player.m_playerID = 2;
        Console.WriteLine("remove, not the creator, no key: " + second.GetComponent<WearNTear>().Remove());
        Console.WriteLine("remove, not the creator, with the key: " + first.GetComponent<WearNTear>().Remove());
        player.m_playerID = 0;
        Console.WriteLine("remove as the creator: " + second.GetComponent<WearNTear>().Remove());

        // One iron pays for a duplicate. The second drag finds none and fails with a message.
        player.m_inventory.m_inventory.Add(new ItemDrop.ItemData { m_shared = { m_name = "$item_iron" } });
        Input.held.Add(KeyCode.LeftAlt);
        InventoryGui.instance.SetupDragItem(key, player.m_inventory, 1);
        InventoryGui.instance.SetupDragItem(key, player.m_inventory, 1);
        Input.held.Clear();
        Console.WriteLine("keys in the inventory: " + player.m_inventory.m_inventory.Count + ", dragging: " + (bool)InventoryGui.instance.m_dragGo);

        // Debug mode is off, so this line is only echoed. After debug mode is turned on, 123456789
        // gives a key with id 9999999, and a word is only echoed.
        Run("spawnadminkey 5");
        Player.m_debugMode = true;
        Run("spawnadminkey 123456789");
        Run("spawnadminkey five");

        Console.WriteLine("Console lines from standard input, debug mode on (end with Ctrl-D):");
        // Reads lines until end of input, when ReadLine returns null.
        for (string line; (line = Console.ReadLine()) != null;) Run(line);
    }
}
