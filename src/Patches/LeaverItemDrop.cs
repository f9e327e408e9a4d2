/*
 * Prefix on NetworkManager.OnPlayerLeftRoom. On the host, in a ready level outside the shop and
 * arena, it finds each equipped item whose owner's PhotonView belongs to the leaving actor. Each
 * such item is unequipped by RPC, flagged as force-unequipping, moved to the truck and cleared
 * from the owner's saved inventory spot. One rate-limited line then lists every item dropped.
 * Errors are caught and logged, so they never propagate out of the prefix into the game's own
 * handler.
 */
using System.Collections.Generic;
using AntiItemTeleport.Core;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AntiItemTeleport.Patches;

internal static class LeaverItemDrop
{
    /// <summary>
    /// Private fields accessed through FieldRef delegates, built once when the class initializes.
    /// </summary>
    private static readonly AccessTools.FieldRef<ItemEquippable, int> SpotIndex
        = AccessTools.FieldRefAccess<ItemEquippable, int>("inventorySpotIndex");

    private static readonly AccessTools.FieldRef<ItemEquippable, bool> ForceUnequipping
        = AccessTools.FieldRefAccess<ItemEquippable, bool>("isForceUnequipping");

    internal static void Prefix(Player otherPlayer)
    {
        try { Drop(otherPlayer); }
        catch (System.Exception e) { GuardLog.Warn("item-drop-error", "Item protection failed: " + e.Message); }
    }

    private static void Drop(Player leaver)
    {
        if (leaver == null || !Plugin.ItemProtection.Value || !RunGate.CanMoveObjects)
            return;
        if (SemiFunc.RunIsShop() || SemiFunc.RunIsArena() || TruckSafetySpawnPoint.instance == null)
            return;

        var localAvatar = SemiFunc.PlayerAvatarLocal();
        if (localAvatar == null)
            return;
        int localViewId = PhotonView.Get(localAvatar).ViewID;

        var dropped = new List<string>();
        string leaverName = null;
        foreach (var item in GameObject.FindObjectsOfType<ItemEquippable>())
        {
            // Only equipped items have an owner, so unequipped items and items owned by other
            // players are skipped.
            var owner = item.IsEquipped() ? item.GetOwnerPlayerAvatar() : null;
            if (owner == null || PhotonView.Get(owner).OwnerActorNr != leaver.ActorNumber)
                continue;

            // A negative spot skips the saved inventory update.
            int spot = SpotIndex(item);

            item.photonView.RPC("RPC_UpdateItemState", RpcTarget.All, 3, -1, localViewId);
            ForceUnequipping(item) = true;

            var physObj = item.GetComponent<PhysGrabObject>();
            physObj.OverrideDeactivateReset();
            // Example: the third dropped item sees dropped.Count 2, so it lands 0.6 units above
            // the spawn point.
            Truck.MoveTo(physObj, 0.3f * dropped.Count);   // offset avoids stacking

            if (spot >= 0)
                StatsManager.instance.PlayerInventoryUpdate(SemiFunc.PlayerGetSteamID(owner), "", spot, true);

            dropped.Add(GuardLog.NameOf(physObj));
            // The name is taken from the first matched owner; every matched item belongs to the
            // same leaving actor.
            leaverName ??= SemiFunc.PlayerGetName(owner);
        }

        if (dropped.Count > 0)
            ModEvents.Share($"rescue-items:{leaver.ActorNumber}",
                $"[Rescued] {string.Join(", ", dropped)} -> truck ({leaverName} left)");
    }
}
