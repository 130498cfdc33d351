using HarmonyLib;
using Photon.Pun;

namespace Vector.BackpackLock
{
    /// <summary>
    /// Intercepts Item.RequestPickup and blocks a backpack interior item when the requester is
    /// not the owner. A blocked pickup sends DenyPickupRPC to the requester and skips the original.
    /// </summary>
    [HarmonyPatch(typeof(Item), "RequestPickup")]
    public static class ItemRequestPickupPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Item __instance, PhotonView characterView)
        {
            // Null before Awake has run; the original pickup then proceeds unchanged.
            var plugin = BackpackLockPlugin.Instance;
            if (plugin == null)
                return true;

            // Logging runs before the decision because it also records backpack ownership on field
            // pickups, which later decisions depend on.
            plugin.LogRequestPickup(__instance, characterView);
            if (!plugin.ShouldBlock(__instance, characterView))
                return true;

            plugin.LogWarningText($"[BackpackLock] BLOCKED pickup of '{__instance.name}' from backpack by " +
                                  $"{characterView?.Owner?.NickName ?? "?"} (not the owner).");

            // Mirror the original denial path: tell the requester the pickup was blocked
            if (__instance.photonView != null && characterView != null && characterView.Owner != null)
                __instance.photonView.RPC("DenyPickupRPC", characterView.Owner);

            // Returning false skips the original RequestPickup, so the item never leaves the
            // backpack on this client.
            return false;
        }
    }
}
