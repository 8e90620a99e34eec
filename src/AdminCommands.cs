/*
 * Adds a debug-mode console command that spawns an admin key with the typed ID at the local
 * player, then stops the game from handling that input any further.
 */
using HarmonyLib;
using UnityEngine;

namespace KeyDoor
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InputText))]
    static class AdminCommands
    {
        private const string Command = "spawnadminkey ";
        private static bool Prefix(Terminal __instance)
        {
            string text = __instance.m_input.text;
            if (Player.m_debugMode && text.ToLower().StartsWith(Command) &&  int.TryParse(text.Substring(Command.Length), out int id))
            {
                // Only the upper end is capped: 123456789 becomes 9999999, while zero or negative
                // IDs pass through unchanged.
                id = Mathf.Min(9999999, id);
                KeyDoor.CreateKeyWithId(KeyDoor.KeyType.Admin,id, Player.m_localPlayer.transform.position, false);
                __instance.AddString($"Admin Key With ID {id} Created");
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,"<color=lime>Admin Key Created</color>");
                return false;
            }
            return true;
        }
    }
}
