/*
 * Decides, for each Item.RequestPickup caught by the Harmony prefix, whether a pickup of an item
 * stored inside a backpack is denied because the requester is not that backpack's owner. Awake
 * binds config, seeds the runtime ProtectionOn flag, parses the hotkey and applies the assembly's
 * patches; Update flips the flag and OnGUI shows a short toast. Ownership is kept in two
 * collections keyed by backpack strings: _owners maps a key to a Photon actor number, set when the
 * backpack itself is picked up from the ground, and _released holds keys anyone may loot.
 * ShouldBlock reads both and can move a key from _owners to _released when the owner faints or
 * dies.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Vector.BackpackLock
{
    /// <summary>
    /// The same id string is reused as the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin("Vector.BackpackLock", "BackpackLock", "1.1.0")]
    public class BackpackLockPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; while it is null the prefix lets every pickup run unchanged.
        /// </summary>
        public static BackpackLockPlugin Instance { get; private set; }
        public Harmony Harmony { get; private set; }

        // Config
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<string> Hotkey;
        public ConfigEntry<bool> ProtectDropped;
        public ConfigEntry<bool> ProtectWorn;
        public ConfigEntry<string> Scope;            // "HostOnly" | "Everyone"
        public ConfigEntry<string> OwnershipMode;    // "First" | "Last"
        public ConfigEntry<bool> LoseOwnershipOnFaint;
        public ConfigEntry<float> FaintGraceSeconds;
        public ConfigEntry<bool> ShowInGameAlert;

        // Runtime state
        public bool ProtectionOn { get; private set; }
        /// <summary>
        /// Holds B until LoadHotkey replaces it.
        /// </summary>
        private KeyCode _hotkey = KeyCode.B;
        /// <summary>
        /// Backpack key to owner actor number. Entries are added only in RegisterBackpackPickup and
        /// removed only when ShouldBlock releases a backpack.
        /// </summary>
        private readonly Dictionary<string, int> _owners = new Dictionary<string, int>();
        /// <summary>
        /// Keys whose owner lost ownership; ShouldBlock lets anyone take from them until the
        /// backpack is picked up again, which removes the key.
        /// </summary>
        private readonly HashSet<string> _released = new HashSet<string>();
        /// <summary>
        /// Toast text and its expiry in realtimeSinceStartup seconds; empty text means no toast.
        /// </summary>
        private string _alertText = "";
        private float _alertUntil = 0f;

        /// <summary>
        /// Sentinel for a backpack with neither guid nor view; such backpacks are never registered
        /// or released.
        /// </summary>
        private const string NO_KEY = "";

        private void Awake()
        {
            // Instance is set before anything else so a patched call can reach the plugin once
            // patching starts.
            Instance = this;
            // Entries must exist before Enabled and Hotkey are read below.
            BackpackLockConfig.Bind(this);
            // The hotkey only flips this flag, never the config; ShouldBlock needs both, so with
            // Enabled off the hotkey cannot turn protection on.
            ProtectionOn = Enabled.Value;
            LoadHotkey();

            Harmony = new Harmony("Vector.BackpackLock");
            // Applies every Harmony patch class in this assembly, including the RequestPickup
            // prefix.
            Harmony.PatchAll(typeof(BackpackLockPlugin).Assembly);

            Logger.LogInfo("BackpackLock loaded.");
            Logger.LogInfo(
                $"[BackpackLock] Protection={(ProtectionOn ? "ON" : "OFF")} | " +
                $"Hotkey={Hotkey.Value} | Scope={Scope.Value} | OwnershipMode={OwnershipMode.Value} | " +
                $"ProtectDropped={ProtectDropped.Value} | ProtectWorn={ProtectWorn.Value} | " +
                $"LoseOwnershipOnFaint={LoseOwnershipOnFaint.Value} | FaintGraceSeconds={FaintGraceSeconds.Value}");
        }

        private void Update()
        {
            // GetKeyDown fires only on the press frame, so holding the key toggles once.
            if (Input.GetKeyDown(_hotkey))
            {
                ProtectionOn = !ProtectionOn;
                Logger.LogInfo($"[BackpackLock] Protection {(ProtectionOn ? "ON" : "OFF")}");
                if (ShowInGameAlert.Value)
                {
                    _alertText = $"Backpack Lock: {(ProtectionOn ? "ON" : "OFF")}";
                    // Real time ignores timescale, so the toast lasts three seconds even when the
                    // game is paused or slowed.
                    _alertUntil = Time.realtimeSinceStartup + 3f;
                }
            }
        }

        private void OnGUI()
        {
            if (!ShowInGameAlert.Value) return;
            if (string.IsNullOrEmpty(_alertText)) return;
            // Clearing the text makes later frames exit at the emptiness check.
            if (Time.realtimeSinceStartup > _alertUntil) { _alertText = ""; return; }

            // Both styles are rebuilt on every OnGUI call.
            var bg = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft
            };
            // Drop shadow for legibility over any background
            bg.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            // Copy of the shadow style with only the colour changed, so size and alignment match.
            var fg = new GUIStyle(bg);
            fg.normal.textColor = new Color(1f, 0.9f, 0.3f, 1f);

            // Shadow drawn first and one pixel left, so the yellow label lands on top of it.
            GUI.Label(new Rect(11f, 12f, Screen.width - 24f, 32f), _alertText, bg);
            GUI.Label(new Rect(12f, 12f, Screen.width - 24f, 32f), _alertText, fg);
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake may have failed before Harmony was created.
            Harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Called for every Item.RequestPickup. Field pickups are passed on to the owner
        /// registration; pickups out of a backpack are logged with the requester and the
        /// backpack owner.
        /// </summary>
        public void LogRequestPickup(Item item, PhotonView characterView)
        {
            // A null item produces no log and no registration.
            if (item == null)
                return;

            // No backpack reference means the item is not being taken out of a backpack.
            if (!item.backpackReference.IsSome)
            {
                // Field pickup: record the owner if the item is itself a backpack
                RegisterBackpackPickup(item, characterView);
                return;
            }

            var (slotID, backpack) = item.backpackReference.Value;
            // Equipped means the backpack is worn; any other type is logged as dropped.
            bool fromWorn = backpack.type == BackpackReference.BackpackType.Equipped;

            string requester = characterView != null ? PhotonViewName(characterView) : "unknown";
            string backpackOwner = backpack.view != null
                ? $"{(backpack.view.IsMine ? "me" : backpack.view.Owner?.NickName ?? "?")} " +
                  $"(viewId={backpack.view.ViewID}, isMine={backpack.view.IsMine})"
                : "no-view";
            // Computed the same way ShouldBlock computes it, so log lines can be matched to block
            // decisions.
            string backpackKey = BackpackKey(backpack);

            Logger.LogInfo(
                "[BackpackLock] INTERCEPT method=Item::RequestPickup rpcName=RequestPickup | " +
                $"item={item.name} itemID={item.itemID} slotID={slotID} key={backpackKey} " +
                $"backpackType={(fromWorn ? "Equipped(worn)" : "Item(dropped)")}" +
                $" | localPlayer={LocalPlayerName()} | interactingPlayer={requester} | backpackOwner={backpackOwner}");
        }

        /// <summary>
        /// Called from the pickup intercept. If the walked-up item is a Backpack item (i.e. a
        /// backpack lying on the ground), register/update its owner mapping so later interior
        /// interactions can be attributed to the right player.
        /// </summary>
        private void RegisterBackpackPickup(Item item, PhotonView characterView)
        {
            try
            {
                // Only items carrying a Backpack component are recorded; other ground items are
                // ignored.
                if (item.GetComponent<Backpack>() == null) return;

                // Item keys read the item's own data and view, unlike BackpackKey, which reads the
                // reference.
                string key = BackpackKeyFromItem(item);
                if (key == NO_KEY) return;

                // -1 when the requester view or its Photon owner is missing.
                int actor = characterView?.Owner?.ActorNumber ?? -1;
                if (actor == -1)
                {
                    Logger.LogWarning($"[BackpackLock] backpack pickup by unknown owner (key={key}).");
                    return;
                }

                // Example: A picks the backpack up, drops it, then B picks it up; in First mode
                // the owner stays A, in Last mode it becomes B.
                if (string.Equals(OwnershipMode.Value, "Last", StringComparison.OrdinalIgnoreCase))
                {
                    _owners[key] = actor; // most recent toucher now owns it
                }
                else
                {
                    if (!_owners.ContainsKey(key))
                        _owners[key] = actor; // first owner wins
                }
                // Picking it up re-establishes normal ownership even if it was previously released
                _released.Remove(key);
                Logger.LogInfo($"[BackpackLock] Backpack picked up -> owner={actor} key={key} mode={OwnershipMode.Value}");
            }
            catch (Exception ex)
            {
                // Errors are only logged; registration never affects whether the pickup goes
                // ahead.
                Logger.LogWarning($"[BackpackLock] RegisterBackpackPickup error: {ex.Message}");
            }
        }

        /// <summary>
        /// Core decision: should this pickup be blocked?
        /// </summary>
        public bool ShouldBlock(Item item, PhotonView characterView)
        {
            // Protection needs both the config master switch and the runtime toggle.
            if (!Enabled.Value || !ProtectionOn) return false;
            // Picking up a whole backpack from the ground is never blocked here; only items taken
            // out of one can be.
            if (item == null || !item.backpackReference.IsSome) return false; // not a backpack interior pickup

            var (_, backpack) = item.backpackReference.Value;
            bool isWorn = backpack.type == BackpackReference.BackpackType.Equipped;

            // Respect protection toggles
            if (isWorn && !ProtectWorn.Value) return false;
            // Worn and dropped backpacks are gated separately, so either kind can be left open.
            if (!isWorn && !ProtectDropped.Value) return false;

            // Scope: HostOnly = only protect backpacks the host owns (skip everything else)
            if (IsScopeHostOnly() && (backpack.view == null || !backpack.view.IsMine))
                return false;

            // A pickup with no requester view cannot be attributed and is allowed.
            if (characterView == null) return false;
            int requesterActor = characterView.Owner?.ActorNumber ?? -1;

            string key = BackpackKey(backpack);
            // Resolved before the released check, but only used after it.
            int ownerActor = ResolveOwner(item, backpack, key);

            // Released (owner lost it): everyone can take
            if (key != NO_KEY && _released.Contains(key))
            {
                // Released keys bypass the ownership test entirely.
                Logger.LogInfo($"[BackpackLock] backpack {key} released (ownership lost) -> allowing");
                return false;
            }

            // An unresolved owner (-1) never equals a requester, so such a pickup falls through to
            // the block unless released.
            if (ownerActor != -1 && ownerActor == requesterActor)
                return false; // it's the owner

            // Faint/death can release the backpack -> everyone can take
            if (LoseOwnershipOnFaint.Value && ownerActor != -1)
            {
                // Release lasts until the backpack is picked up again; removing the owner entry
                // also makes ResolveOwner fall back to the view owner afterwards.
                if (OwnerLostOwnershipPastGrace(ownerActor, key))
                {
                    Logger.LogWarning($"[BackpackLock] owner {ownerActor} passed out past grace -> releasing backpack {key}");
                    if (key != NO_KEY) _released.Add(key);
                    if (key != NO_KEY) _owners.Remove(key);
                    return false; // let it through now that it's released
                }
            }

            // Reaching here means protection applies and the requester is neither the owner nor
            // allowed by a release.
            Logger.LogWarning($"[BackpackLock] BLOCKED pickup of '{item.name}' from backpack by " +
                              $"{characterView.Owner?.NickName ?? "?"} (not the owner {ownerActor}).");
            return true;
        }

        /// <summary>
        /// Resolve the backpack owner actor: equipped -> wearer's character PhotonView; dropped ->
        /// stored pickup mapping, falling back to the backpack's own view owner (current holder).
        /// </summary>
        private int ResolveOwner(Item item, BackpackReference backpack, string key)
        {
            // Worn backpacks ignore the stored pickup mapping and use whoever currently controls
            // the view.
            if (backpack.type == BackpackReference.BackpackType.Equipped)
            {
                // Equipped: owner = wearer character's view owner
                if (backpack.view != null && backpack.view.Owner != null)
                    return backpack.view.Owner.ActorNumber;

                // Second source when the view gives no owner; any exception here is treated as no
                // owner.
                try
                {
                    if (item.wearerCharacter != null)
                    {
                        var wornView = item.wearerCharacter.GetComponent<PhotonView>();
                        if (wornView != null && wornView.Owner != null) return wornView.Owner.ActorNumber;
                    }
                }
                catch { }
                return -1;
            }

            // Dropped: stored owner wins, else current view owner
            if (key != NO_KEY && _owners.TryGetValue(key, out var stored))
                return stored;
            // Dropped backpack with no stored owner: the view's current Photon owner is used.
            if (backpack.view != null && backpack.view.Owner != null)
                return backpack.view.Owner.ActorNumber;
            return -1;
        }

        private bool OwnerLostOwnershipPastGrace(int ownerActor, string key)
        {
            try
            {
                if (!LoseOwnershipOnFaint.Value) return false;
                // If the owner's character or its data cannot be found, ownership is kept.
                if (!PlayerHandler.TryGetCharacter(ownerActor, out var ownerChar) || ownerChar == null || ownerChar.data == null)
                    return false;

                bool passedOut = ownerChar.data.passedOut || ownerChar.data.fullyPassedOut;
                // Death releases at once, with no grace period.
                if (ownerChar.data.dead) return true;
                if (!passedOut) return false;

                float since = ownerChar.data.lastPassedOut;
                // Example: lastPassedOut 100 with a grace of 3 is not released at Time.time 102.5
                // but is at 103; a timestamp of 0 or less is never treated as elapsed.
                return since > 0f && (Time.time - since) >= FaintGraceSeconds.Value;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[BackpackLock] faint check error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Anything other than "Everyone" counts as host-only, including an empty value.
        /// </summary>
        private bool IsScopeHostOnly() =>
            !string.Equals(Scope.Value, "Everyone", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Stable key for a backpack reference. Uses the guid when present; otherwise we
        /// fall back to the backpack view's ViewID (stable per backpack GameObject). Never throws.
        /// </summary>
        private string BackpackKey(BackpackReference backpack)
        {
            // The g: and v: prefixes keep guid-based and view-based keys from colliding.
            try
            {
                var data = backpack.GetItemInstanceData();
                if (data != null && data.guid != Guid.Empty)
                    return $"g:{data.guid}";
            }
            catch { /* keep fallback */ }
            // Reached when there is no instance data, the guid is empty, or reading the data
            // threw.
            return backpack.view != null ? $"v:{backpack.view.ViewID}" : NO_KEY;
        }

        private string BackpackKeyFromItem(Item item)
        {
            try
            {
                // Same guid-then-view order as BackpackKey, but taken from the item itself.
                if (item.data != null && item.data.guid != Guid.Empty)
                    return $"g:{item.data.guid}";
            }
            catch { }
            return item.photonView != null ? $"v:{item.photonView.ViewID}" : NO_KEY;
        }

        // ---------------------------------------------------------------
        // Hotkey + local helpers
        // ---------------------------------------------------------------
        private void LoadHotkey()
        {
            // Empty or invalid values fall back to B.
            if (Enum.TryParse(Hotkey.Value, true, out KeyCode k))
            {
                // Enum.TryParse ignores case, so "f8" maps to F8.
                _hotkey = k;
                Logger.LogInfo($"[BackpackLock] Hotkey mapped to {k} (from cfg '{Hotkey.Value}')");
            }
            else
            {
                Logger.LogWarning($"[BackpackLock] Invalid Hotkey '{Hotkey.Value}', falling back to B");
                // Invalid text leaves B in place.
                _hotkey = KeyCode.B;
            }
        }

        private string LocalPlayerName()
        {
            try
            {
                // Returns ? when there is no local player or reading it throws.
                var p = PhotonNetwork.LocalPlayer;
                return p == null ? "?" : $"{p.NickName} (actor {p.ActorNumber})";
            }
            catch { return "?"; }
        }

        private static string PhotonViewName(PhotonView v)
        {
            try
            {
                // Falls back to the view id when the view has no owner or reading it throws.
                Player p = v.Owner;
                return p != null ? $"{p.NickName} (actor {p.ActorNumber})" : $"view {v.ViewID}";
            }
            catch { return $"view {v.ViewID}"; }
        }

        /// <summary>
        /// These wrappers expose the plugin's logger, which is protected, to the static patch
        /// class.
        /// </summary>
        public void LogInfoText(string msg) => Logger.LogInfo(msg);
        public void LogWarningText(string msg) => Logger.LogWarning(msg);
        public void LogErrorText(string msg) => Logger.LogError(msg);
    }
}
