/*
 * Creates the plugin's BepInEx config entries and stores them in its public fields, split into a
 * General and an Advanced section, each defaulting to protection on. Bind has to run before any
 * entry is read, which is why Awake calls it before reading Enabled and Hotkey. The string entries
 * are interpreted elsewhere: Scope and OwnershipMode are compared case-insensitively, and the
 * Hotkey text is parsed into a KeyCode.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Vector.BackpackLock
{
    /// <summary>
    /// Config entries for BackpackLock. Everything is ON by default so the mod works out of the
    /// box; users can disable protection entirely with Enabled = false.
    /// </summary>
    public static class BackpackLockConfig
    {
        /// <summary>
        /// Section names that group the entries in the generated config file.
        /// </summary>
        public const string General = "General";
        public const string Advanced = "Advanced";

        public static void Bind(BackpackLockPlugin plugin)
        {
            plugin.Enabled = plugin.Config.Bind(
                General, "Enabled", true,
                "Master switch for backpack protection. Everything else is ignored while OFF.");

            // LoadHotkey parses this once in Awake and falls back to B when the text is not a
            // KeyCode name.
            plugin.Hotkey = plugin.Config.Bind(
                General, "Hotkey", "B",
                "Key to toggle protection ON/OFF at runtime (Unity KeyCode, e.g. F8, H, B).");

            // Only "Everyone" in any letter case widens coverage; IsScopeHostOnly treats every
            // other value, typos included, as HostOnly.
            plugin.Scope = plugin.Config.Bind(
                General, "Scope", "HostOnly",
                "Who is covered: 'HostOnly' = only the host's own backpack is protected, " +
                "'Everyone' = every player's backpack is protected from other players.");

            // Only "Last" in any letter case switches modes; any other value keeps the first
            // owner.
            plugin.OwnershipMode = plugin.Config.Bind(
                General, "OwnershipMode", "First",
                "Who owns a dropped backpack: 'First' = the first person to pick it up keeps ownership, " +
                "'Last' = the most recent person to touch it now owns it.");

            // Gates both setting the toast in Update and drawing it in OnGUI.
            plugin.ShowInGameAlert = plugin.Config.Bind(
                General, "ShowInGameAlert", true,
                "Show a short toast (top-left) when protection is toggled with the hotkey.");

            plugin.LoseOwnershipOnFaint = plugin.Config.Bind(
                Advanced, "LoseOwnershipOnFaint", true,
                "When the owner is passed out for FaintGraceSeconds (or dies), their backpack loses " +
                "protection and becomes lootable by anyone.");

            // Compared against Time.time minus the owner's lastPassedOut; a dead owner is released
            // without waiting.
            plugin.FaintGraceSeconds = plugin.Config.Bind(
                Advanced, "FaintGraceSeconds", 3f,
                "Seconds an owner must be passed out before their backpack loses ownership.");

            plugin.ProtectDropped = plugin.Config.Bind(
                Advanced, "ProtectDropped", true,
                "Protect backpacks lying on the ground (dropped).");

            plugin.ProtectWorn = plugin.Config.Bind(
                Advanced, "ProtectWorn", true,
                "Protect backpacks worn on the back.");
        }
    }
}
