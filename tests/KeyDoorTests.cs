/*
 * Checks the plug-in end to end on the example host. Each fact drives one game method the plug-in
 * changes, then reads the result from the ZDO, the HUD message, the terminal lines or the newest
 * ItemDrop. Host.Start runs once for the class in the static constructor, so the scene, the
 * ObjectDB, the terminal lines and every placed piece and drop carry over from one fact to the
 * next. The instance constructor runs before each fact and resets only the inventory, the player
 * id and debug mode. For that reason the facts compare against a saved LastDrop rather than
 * counting objects, and a fact that holds Left Alt or swaps ObjectDB.instance restores it itself.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Runs the plug-in through the example host: its Awake, the game's start-up, then the patched game methods.
public class KeyDoorTests
{
    static KeyDoorTests() => Host.Start();

    public KeyDoorTests()
    {
        Host.player.m_inventory = new Inventory();
        Host.player.m_playerID = 0;
        Player.m_debugMode = false;
    }

    static string Message => MessageHud.instance.m_lastMessage;
    /// <summary>
    /// The scene lists objects in creation order, so this is the newest drop.
    /// </summary>
    static ItemDrop LastDrop => Object.FindObjectsOfType<ItemDrop>().Last();
    /// <summary>
    /// Gives the door's key id, or 0 for a piece that was never keyed, since GetInt gives 0 for an
    /// unset name.
    /// </summary>
    static int Id(Component piece) => piece.GetComponent<ZNetView>().m_zdo.GetInt("KGdoorValue");

    [Fact]
    public void Load_SetsUpTheKeysAndTheirWords()
    {
        ItemDrop.ItemData.SharedData key = ObjectDB.instance.GetItemPrefab("kgDoorKey").GetComponent<ItemDrop>().m_itemData.m_shared;
        // Both keys get a max durability of 10000000, while the door id itself travels in
        // m_durability, as the placement fact shows.
        Assert.Equal(10000000, key.m_maxDurability);
        Assert.Contains("Left Alt", key.m_description);
        Assert.Equal(10000000, ObjectDB.instance.GetItemPrefab("kgDoorKeyAdmin").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxDurability);
        Assert.Equal("Door Key", Localization.instance.m_words["kgDoorKey"]);
        Assert.Equal("Door Key (Unique)", Localization.instance.m_words["kgDoorKeyAdmin"]);
    }

    [Fact]
    public void Register_AddsBothKeysOnceAndOnlyToAFilledDatabase()
    {
        ObjectDB db = ObjectDB.instance;
        // A second CopyOtherDB must not add the keys twice.
        db.CopyOtherDB(db);
        Assert.Equal(1, db.m_items.Count(item => item.name == "kgDoorKey"));
        Assert.Equal(1, db.m_items.Count(item => item.name == "kgDoorKeyAdmin"));
        ZNetScene scene = Object.FindObjectsOfType<ZNetScene>().Single();
        Assert.Equal("kgDoorKeyAdmin", scene.m_namedPrefabs["kgDoorKeyAdmin".GetStableHashCode()].name);
        // ZNetScene starts with no prefabs, so the two found here are the two keys.
        Assert.Equal(2, scene.m_prefabs.Count);

        // AddComponent runs Awake, which points ObjectDB.instance at this empty database. The last
        // line points it back, so later facts still find the keys.
        ObjectDB empty = new GameObject().AddComponent<ObjectDB>();
        // Clearing the default item leaves a database that the plug-in must leave empty.
        empty.m_items.Clear();
        empty.CopyOtherDB(empty);
        Assert.Empty(empty.m_items);
        ObjectDB.instance = db;
    }

    [Fact]
    public void BuildHint_ShowsOnlyInPlaceModeWithADoor()
    {
        GameObject hint = Host.hints.m_buildHints.transform.Find("Keyboard").GetChild(0).gameObject;
        // The hint is an Instantiate copy, hence the suffix, and it sits ahead of the HUD's own
        // Place hint as child 0.
        Assert.Equal("kgKeyDoorHint(Clone)", hint.name);
        Host.player.m_buildPieces = new PieceTable { m_selectedPiece = Host.door };
        Host.hints.UpdateHints();
        Assert.True(hint.activeSelf);
        Host.player.m_buildPieces.m_selectedPiece = Host.chest;
        Host.hints.UpdateHints();
        Assert.False(hint.activeSelf);
        // With no PieceTable the player is out of place mode, and the hint hides.
        Host.player.m_buildPieces = null;
        Host.hints.UpdateHints();
        Assert.False(hint.activeSelf);
    }

    [Fact]
    public void PlacePiece_KeysADoorOnlyWithLeftAlt()
    {
        Piece door = Host.Place(Host.door, true);
        Assert.Equal("<color=cyan>Key Door Created</color>", Message);
        Assert.NotEqual(0, Id(door));
        // The key's durability carries the door id, and the cast is needed because durability is a
        // float.
        Assert.Equal(Id(door), (int)LastDrop.m_itemData.m_durability);
        Assert.Equal("$kgDoorKey", LastDrop.m_itemData.m_shared.m_name);

        ItemDrop drop = LastDrop;
        // A door placed without Left Alt and a chest placed with it both stay unkeyed, and neither
        // drops a key, as the unchanged LastDrop shows.
        Assert.Equal(0, Id(Host.Place(Host.door, false)));
        Assert.Equal(0, Id(Host.Place(Host.chest, true)));
        Assert.Same(drop, LastDrop);
    }

    [Fact]
    public void Interact_OpensAKeyedDoorOnlyWithItsKeyOrAdminKey()
    {
        Door door = Host.Place(Host.door, true).GetComponent<Door>();
        Door other = Host.Place(Host.door, true).GetComponent<Door>();
        // Only the newest drop, the key of other, is picked up, so door stays locked.
        Host.PickUp();
        Assert.False(door.Interact());
        Assert.Equal("<color=red>Key not found</color>", Message);
        Assert.True(other.Interact());
        Assert.Equal("<color=lime>Key Found</color>", Message);
        Assert.True(other.Interact());
        // The second Interact closed other again, because Door.Interact toggles state on each call
        // that gets through.
        Assert.Equal(0, other.m_nview.m_zdo.GetInt("state"));

        Player.m_debugMode = true;
        // An admin key made for door's id opens it, and the opened door reads state 1.
        Host.Run("spawnadminkey " + Id(door));
        Host.PickUp();
        Assert.True(door.Interact());
        Assert.Equal(1, door.m_nview.m_zdo.GetInt("state"));
        // A door placed without Left Alt opens with no key at all.
        Assert.True(Host.Place(Host.door, false).GetComponent<Door>().Interact());
    }

    [Fact]
    public void Damage_SparesOnlyKeyedDoors()
    {
        HitData hit = new HitData { m_damage = 40f };
        Host.Place(Host.door, true).GetComponent<WearNTear>().Damage(hit);
        // The keyed door's hit is zeroed, while the plain door loses the full 40 of its 100
        // health.
        Assert.Equal(0f, hit.m_damage);
        WearNTear plain = Host.Place(Host.door, false).GetComponent<WearNTear>();
        plain.Damage(new HitData { m_damage = 40f });
        Assert.Equal(60f, plain.m_health);
    }

    [Fact]
    public void Remove_NeedsTheNormalKeyUnlessCreatorOrDebug()
    {
        WearNTear door = Host.Place(Host.door, true).GetComponent<WearNTear>();
        // Id 2 is not the creator, whose id was 0 at placement. An admin key for this door is in
        // the inventory, yet removal fails and the ZDO stays in place.
        Host.player.m_playerID = 2;
        Player.m_debugMode = true;
        Host.Run("spawnadminkey " + Id(door));
        Host.PickUp();
        Player.m_debugMode = false;
        Assert.False(door.Remove());
        Assert.Equal("<color=red>Key not found</color>", Message);
        Assert.True(door.m_nview.IsValid());

        // A normal key built by hand, with the door's id as its durability, is enough.
        Host.player.m_inventory.m_inventory.Add(new ItemDrop.ItemData { m_durability = Id(door), m_shared = { m_name = "$kgDoorKey" } });
        Assert.True(door.Remove());
        Assert.Equal("<color=lime>Key Found - Removing</color>", Message);

        Host.player.m_inventory = new Inventory();
        // Debug mode lets a non-creator with no key remove a keyed door, and the creator needs
        // neither.
        Player.m_debugMode = true;
        Assert.True(Host.Place(Host.door, true).GetComponent<WearNTear>().Remove());
        Player.m_debugMode = false;
        Host.player.m_playerID = 0;
        Assert.True(Host.Place(Host.door, true).GetComponent<WearNTear>().Remove());
    }

    [Fact]
    public void Duplicate_CostsOneIronAndCancelsTheDrag()
    {
        Host.Place(Host.door, true);
        ItemDrop.ItemData key = Host.PickUp();
        Host.player.m_inventory.m_inventory.Add(new ItemDrop.ItemData { m_shared = { m_name = "$item_iron" } });
        // Left Alt held as a drag starts asks for a duplicate. It stays held for the second try
        // and is cleared after it.
        Input.held.Add(KeyCode.LeftAlt);
        InventoryGui.instance.SetupDragItem(key, Host.player.m_inventory, 1);
        Assert.Equal("<color=cyan>Key Duplicate Created</color>", Message);
        // The copy carries the same id in a new ItemData, the iron is spent, and the drag is
        // cancelled, so m_dragGo reads false.
        Assert.Equal(key.m_durability, LastDrop.m_itemData.m_durability);
        Assert.NotSame(key, LastDrop.m_itemData);
        Assert.False(Host.player.m_inventory.HaveItem("$item_iron"));
        Assert.False(InventoryGui.instance.m_dragGo);

        ItemDrop drop = LastDrop;
        // No iron is left, so this try drops nothing and still cancels the drag.
        InventoryGui.instance.SetupDragItem(key, Host.player.m_inventory, 1);
        Input.held.Clear();
        Assert.Equal("<color=red>Not Enough Iron</color>", Message);
        Assert.Same(drop, LastDrop);
        Assert.False(InventoryGui.instance.m_dragGo);
    }

    [Fact]
    public void HoverTextsAndTooltip_ShowTheIds()
    {
        Door door = Host.Place(Host.door, true).GetComponent<Door>();
        Assert.EndsWith($"This door has key id: <color=lime>{Id(door)}</color></color>", door.GetHoverText());
        Assert.Contains($"Door ID: <color=lime>{Id(door)}</color>", LastDrop.GetHoverText());
        Assert.EndsWith($"This key opens door with ID: <color=lime>{Id(door)}</color></color>", LastDrop.m_itemData.GetTooltip());
    }

    [Fact]
    public void SpawnAdminKey_OnlyInDebugModeWithANumber()
    {
        ItemDrop drop = LastDrop;
        // Out of debug mode, and later with no number or a word in place of one, the command makes
        // no drop and the line is only echoed.
        Host.Run("spawnadminkey 7");
        Host.Run("spawnadminkey");
        Player.m_debugMode = true;
        Host.Run("spawnadminkey seven");
        Assert.Same(drop, LastDrop);
        Assert.Equal(new[] { "spawnadminkey 7", "spawnadminkey", "spawnadminkey seven" }, Host.terminal.m_lines.TakeLast(3));

        // The command name matches regardless of case, and an id above 9999999 comes out as
        // 9999999.
        Host.Run("SpawnAdminKey 123456789");
        Assert.Equal("Admin Key With ID 9999999 Created", Host.terminal.m_lines.Last());
        Assert.Equal("<color=lime>Admin Key Created</color>", Message);
        Assert.Equal("$kgDoorKeyAdmin", LastDrop.m_itemData.m_shared.m_name);
        Assert.Equal(9999999, LastDrop.m_itemData.m_durability);
    }
}
