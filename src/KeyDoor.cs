/*
 * Lets a door be locked to a numbered key. Placing a door while holding Left Alt stores a random
 * ID in the door's network data under KGdoorValue and drops a key whose durability field carries
 * the same ID. The door interaction and removal patches then search the local player's inventory
 * for a key whose truncated durability equals that ID, and damage to such doors is scaled to zero.
 * Key and KeyAdmin are loaded from an embedded asset bundle in Awake and registered with the scene
 * and the item database, so every patch relies on Awake having run first. A stored value of 0
 * means the door is unlocked everywhere.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using System.IO;
using System.Collections.Generic;

namespace KeyDoor
{
    [BepInPlugin(GUID, PluginName, PluginVersion)]
    public class KeyDoor : BaseUnityPlugin
    {
        internal const string GUID = "kgKeyDoors";
        internal const string PluginName = "kgKeyDoors";
        internal const string PluginVersion = "1.0.0";
        
        private static AssetBundle asset;
        private static GameObject Key;
        private static GameObject KeyAdmin;
        /// <summary>
        /// Holds the instantiated build hint created in the KeyHints Awake patch; it stays null
        /// until then, which the UpdateHints patch checks before using it.
        /// </summary>
        private static GameObject CurrentHintTransform;

        /// <summary>
        /// Upper bound for door IDs: Random.Range with ints excludes it, so generated IDs run from
        /// 1 to 9,999,999. The key prefabs' max durability is raised to this same value because the
        /// ID is stored as durability.
        /// </summary>
        private const int MaxRandomValue = 10000000;

        private void Awake()
        {
            asset = GetAssetBundle("doorkey");

            Key = asset.LoadAsset<GameObject>("kgDoorKey");
            KeyAdmin = asset.LoadAsset<GameObject>("kgDoorKeyAdmin");
            Key.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxDurability = MaxRandomValue;
            KeyAdmin.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxDurability = MaxRandomValue;
            // Only the default key's description mentions duplication, because the drag patch
            // duplicates only items named $kgDoorKey and never admin keys.
            Key.GetComponent<ItemDrop>().m_itemData.m_shared.m_description += "\n<color=cyan>Left Alt + Click => make duplicate of this key for 1 Iron</color>";
            // AddWord is reached by reflection and invoked on the localization instance to give
            // both key item names a display text.
            MethodInfo AddWordcall =
                AccessTools.Method(typeof(Localization), nameof(Localization.AddWord), new Type[]
                    { typeof(string), typeof(string) });
            
            AddWordcall.Invoke(Localization.instance, new object[]{ "kgDoorKey", "Door Key" });
            AddWordcall.Invoke(Localization.instance, new object[] { "kgDoorKeyAdmin", "Door Key (Unique)" });
            
            // Patching runs last, after the prefabs the patches reference have been loaded.
            new Harmony(GUID).PatchAll();
        }
        internal enum KeyType
        {
            Default = 0,
            Admin = 1,
        }
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
        private static class ItemDrop_GetHoverText_Patch
        {
            private static void Postfix(ItemDrop __instance, ref string __result)
            {
                // Contains matches both key prefab names, including instantiated copies, whose
                // names Unity suffixes with (Clone).
                if (__instance.gameObject.name.Contains("kgDoorKey"))
                {
                    __result +=
                        $"\n<color=cyan>Door ID: <color=lime>{__instance.m_itemData.m_durability}</color></color>\n";
                }
            }
        }
        [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.Awake))]
        private static class KeyHints_Awake_Patch
        {
            private static void Postfix(KeyHints __instance )
            {
                
                // The hint is parented under the Keyboard child of the build hints and made the
                // first sibling, so it sits ahead of the existing hints; it starts hidden.
                CurrentHintTransform = Instantiate(asset.LoadAsset<GameObject>("kgKeyDoorHint"), __instance.m_buildHints.transform.Find("Keyboard"));
                CurrentHintTransform.SetActive(false);
                CurrentHintTransform.transform.SetAsFirstSibling();
            }
        }
        [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]

        private static class KeyHints_UpdateHints_Patch
        {
            private static void Postfix()
            {
                
                // The hint is hidden on every update and shown only while the local player is in
                // placement mode with a selected piece that has a Door component. The
                // null-conditional keeps an empty selection from throwing.
                if (!CurrentHintTransform || !Player.m_localPlayer) return;
                CurrentHintTransform.SetActive(false);
                if (Player.m_localPlayer.InPlaceMode())
                {
                    if (Player.m_localPlayer.m_buildPieces.GetSelectedPiece()?.GetComponent<Door>())
                        CurrentHintTransform.SetActive(true);
                }

            }
        }
        /// <summary>
        /// Spawns a key prefab at pos with a random yaw and writes id into its durability. With
        /// push set, the spawn point is jittered by up to 0.75 units and an upward velocity change
        /// of up to 5 is applied if the key has a Rigidbody. Without push, the key lands exactly at
        /// pos.
        /// </summary>
        internal static void CreateKeyWithId(KeyType type, int id, Vector3 pos, bool push)
        {
            Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
            Vector3 offset = (push ? UnityEngine.Random.insideUnitSphere * 0.75f : Vector3.zero);
            GameObject gameObject = UnityEngine.Object.Instantiate(type == KeyType.Default ? Key : KeyAdmin, pos + offset, rotation);
            Rigidbody rigidbody = gameObject.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                Vector3 force = UnityEngine.Random.insideUnitSphere;
                // Flipping y keeps the impulse from pointing downward; for example, (0.2, -0.6,
                // 0.1) becomes (0.2, 0.6, 0.1).
                if (force.y < 0f)
                {
                    force.y = -force.y;
                }
                if (push)
                {
                    rigidbody.AddForce(force * 5f, ForceMode.VelocityChange);
                }
            }
            ItemDrop itemDrop = gameObject.GetComponent<ItemDrop>();
            itemDrop.m_itemData.m_durability = id;
            // Save is called after the durability is set, so it runs with the ID already in place.
            itemDrop.Save();
        }
        /// <summary>
        /// Called from the code that the Player.PlacePiece transpiler inserts. It does nothing
        /// unless the object has both a Piece and a Door and Left Alt is held, so ordinary door
        /// placement stays unlocked.
        /// </summary>
        private static void PlacedPiece(GameObject obj)
        {
            Piece piece = obj.GetComponent<Piece>();
            if (piece && obj.GetComponent<Door>() && Input.GetKey(KeyCode.LeftAlt))
            {
                // The range starts at 1 because 0 is the value every other patch treats as having
                // no lock.
                int num= UnityEngine.Random.Range(1,MaxRandomValue);
                piece.m_nview.m_zdo.Set("KGdoorValue", num);
                CreateKeyWithId(KeyType.Default, num, Player.m_localPlayer.transform.position, push: false);
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "<color=cyan>Key Door Created</color>");
            }
        }

        private static AssetBundle GetAssetBundle(string filename)
        {
            Assembly execAssembly = Assembly.GetExecutingAssembly();
            // Single throws if no resource name, or more than one, ends with the filename.
            string resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));
            using (Stream stream = execAssembly.GetManifestResourceStream(resourceName))
            {
                return AssetBundle.LoadFromStream(stream);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupDragItem))]
        private static class InventoryGui_SetupDragItem_Patch
        {
            /// <summary>
            /// Set while SafeCancelDrag calls SetupDragItem again, because that nested call runs
            /// this postfix too. Without the guard, a held Left Alt would re-enter the duplication
            /// branch from inside its own cancel.
            /// </summary>
            private static bool cancellingDrag;

            private static void SafeCancelDrag()
            {
                cancellingDrag = true;
                InventoryGui.instance.SetupDragItem(null, null, 0);
                cancellingDrag = false;
            }

            private static void Postfix(InventoryGui __instance)
            {
                if (cancellingDrag) return;
                // Only plain door keys dragged with Left Alt held are duplicated; the exact name
                // check excludes admin keys.
                if (__instance.m_dragGo &&
                    __instance.m_dragItem.m_shared.m_name == "$kgDoorKey" &&
                    Input.GetKey(KeyCode.LeftAlt))
                {
                    if (Player.m_localPlayer.m_inventory.HaveItem("$item_iron") == false)
                    {
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "<color=red>Not Enough Iron</color>");
                        SafeCancelDrag();
                        return;
                    }
                    Player.m_localPlayer.m_inventory.RemoveItem("$item_iron", 1);
                    // The copy gets the dragged key's ID truncated to int and drops at the player
                    // without push. The drag is then cleared by SafeCancelDrag.
                    CreateKeyWithId(KeyType.Default, (int)__instance.m_dragItem.m_durability, Player.m_localPlayer.transform.position, false);
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "<color=cyan>Key Duplicate Created</color>");
                    SafeCancelDrag();
                }
            }
        }
        [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
        private static class Door_Interact_Patch
        {
            /// <summary>
            /// Collects both default and admin keys from the local player's inventory; nothing is
            /// added if there is no local player.
            /// </summary>
            private static void GetKeys(List<ItemDrop.ItemData> items)
            {
                if (!Player.m_localPlayer) return;
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.m_inventory.m_inventory)
                {
                    string name = item.m_shared.m_name;
                    if (name == "$kgDoorKey"||name == "$kgDoorKeyAdmin")
                    {
                        items.Add(item);
                    }
                }
            }
            private static bool Prefix(Door __instance )
            {
                // The key is checked only when state is 0; any other state skips the check and
                // lets the original Interact run.
                if (__instance.m_nview.m_zdo.GetInt("state") != 0) return true;
                
                if (__instance.m_nview.m_zdo.GetInt("KGdoorValue") != 0)
                {
                    int myvalue = __instance.m_nview.m_zdo.GetInt("KGdoorValue");
                    List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
                    GetKeys(items);
                    foreach (ItemDrop.ItemData item in items)
                    {
                        // Durability is truncated to int before comparing, matching the
                        // whole-number ID that was written into it.
                        if ((int)item.m_durability == myvalue)
                        {
                            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "<color=lime>Key Found</color>");
                            return true;
                        }
                    }
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,"<color=red>Key not found</color>");
                    // Returning false skips the original Interact, so the door does not react.
                    return false;
                }
                return true;
            }
        }
        
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        private static class WearNTear_Damage_Patch
        {
            private static void Prefix(WearNTear __instance, ref HitData hit)
            {
                // A zero modifier scales the hit's damage to nothing for doors carrying a key
                // value; IsValid is checked before the network data is read.
                if (__instance.GetComponent<Door>() && __instance.m_nview.IsValid() && __instance.m_nview.m_zdo.GetInt("KGdoorValue") != 0)
                {
                    hit.ApplyModifier(0.0f);
                }
            }
        }
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
        private static class WearNTear_Remove_Patch
        {
            /// <summary>
            /// Unlike the Interact patch, only default keys are collected here, so an admin key
            /// does not permit removal.
            /// </summary>
            private static void GetKeys(List<ItemDrop.ItemData> items)
            {
                if (!Player.m_localPlayer) return;
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.m_inventory.m_inventory)
                {
                    if (item.m_shared.m_name == "$kgDoorKey")
                    {
                        items.Add(item);
                    }
                }
            }
            private static bool Prefix(WearNTear __instance)
            {
                // Debug mode, or being the piece's creator, bypasses the key check entirely.
                if (Player.m_debugMode || __instance.m_piece.IsCreator()) return true;
                if (__instance.GetComponent<Door>() && __instance.m_nview.IsValid() && __instance.m_nview.m_zdo.GetInt("KGdoorValue") != 0)
                {
                    int myvalue = __instance.m_nview.m_zdo.GetInt("KGdoorValue");
                    List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
                    GetKeys(items);
                    foreach (ItemDrop.ItemData item in items)
                    {
                        if ((int)item.m_durability == myvalue)
                        {
                            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,"<color=lime>Key Found - Removing</color>");
                            return true;
                        }
                    }
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "<color=red>Key not found</color>");
                    // Without a matching key, the original Remove is skipped.
                    return false;
                }
                return true;
            }
        }
        [HarmonyPatch(typeof(Door),nameof(Door.GetHoverText))]
        private static class Door_GetHoverText_Patch
        {
            private static void Postfix(Door __instance, ref string __result)
            {
                if (__instance.m_nview.m_zdo.GetInt("KGdoorValue") != 0)
                {
                    __result += $"\n<color=cyan>This door has key id: <color=lime>{__instance.m_nview.m_zdo.GetInt("KGdoorValue")}</color></color>";
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static class Player_PlacePiece_Patch
        {
            /// <summary>
            /// Finds the first call whose operand prints as the generic GameObject Instantiate
            /// overload and inserts two instructions two positions after it: one loads local slot 3
            /// and the other calls PlacedPiece with that value. The pair leaves the stack as it
            /// was, since PlacedPiece takes one argument and returns nothing. The break stops after
            /// the first match, and if nothing matches, the instructions are returned unchanged.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                
                List<CodeInstruction> list = instructions.ToList();
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].operand != null && list[i].operand.ToString() ==
                        "UnityEngine.GameObject Instantiate[GameObject](UnityEngine.GameObject, UnityEngine.Vector3, UnityEngine.Quaternion)")
                    {
                        list.InsertRange(i + 2, new[]
                        {
                            new CodeInstruction(OpCodes.Ldloc_3),
                            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(KeyDoor), nameof(PlacedPiece)))
                        });
                        break;
                    }
                }
                return list;

            }
        }

        [HarmonyPatch(typeof(ZNetScene),nameof(ZNetScene.Awake))]
        private static class ZNetScene_Awake_Patch
        {

            private static void Postfix(ZNetScene __instance)
            {
                // Both prefabs go into the list and into the lookup keyed by the stable hash of
                // their names, so the scene can resolve them by name hash.
                __instance.m_prefabs.Add(Key);
                __instance.m_namedPrefabs.Add(Key.name.GetStableHashCode(), Key);
                __instance.m_prefabs.Add(KeyAdmin);
                __instance.m_namedPrefabs.Add(KeyAdmin.name.GetStableHashCode(), KeyAdmin);
            }

        }
        /// <summary>
        /// Last priority makes this postfix run after other postfixes on ObjectDB.Awake.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        public static class ObjectDB_Awake_Patch
        {
            private static void Postfix()
            {
                AddPrefab();
            }
        }
        
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        public static class ObjectDB_CopyOtherDB_Patch
        {
            private static void Postfix()
            {
                AddPrefab();
            }
        }
        
        /// <summary>
        /// Shared by both ObjectDB postfixes. It returns early while the database is missing,
        /// empty, or lacks the Amber item prefab. It adds both keys only when Key is not yet
        /// registered, so repeat calls do not add them twice.
        /// </summary>
        private static void AddPrefab()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0 || ObjectDB.instance.GetItemPrefab("Amber") == null)
                return;

            if (ObjectDB.instance.GetItemPrefab(Key.name) == null)
            {
                ObjectDB.instance.m_items.Add(Key);
                ObjectDB.instance.m_itemByHash[Key.name.GetStableHashCode()] = Key;
               
                ObjectDB.instance.m_items.Add(KeyAdmin);
                ObjectDB.instance.m_itemByHash[KeyAdmin.name.GetStableHashCode()] = KeyAdmin;
            }
        }


        [HarmonyPatch]
        private static class ItemData_GetTooltip_Patch
        {
            /// <summary>
            /// The target is resolved by name at patch time, without parameter types.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip");
            }
            
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                // Contains matches both $kgDoorKey and $kgDoorKeyAdmin, so admin keys show their
                // ID as well.
                if (__instance.m_shared.m_name.Contains("$kgDoorKey"))
                    __result +=
                        $"\n<color=cyan>This key opens door with ID: <color=lime>{(int)__instance.m_durability}</color></color>";
               
            }
        }
        
    }
}
