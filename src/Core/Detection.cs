/*
 * Reacts to a blocked remote object move: unless the moved object is exempt, it may kick the
 * sender and then shares one rate-limited report line naming the sender, the object's category and
 * its name. Describe checks the Photon user id against the members of the current Steam lobby,
 * read from SteamManager's private field. The line then shows the lobby name and id, plus any
 * different id the player's avatar claims. PublishUserId is a prefix for room creation that turns
 * on user-id publishing, which gives LobbyMember a non-empty UserId to match. Kicks are remembered
 * per room by actor number.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AntiItemTeleport.Core;

internal static class Detection
{
    /// <summary>
    /// Built on the first LobbyMember call that gets past its guards and reused afterwards; it
    /// stays null until then.
    /// </summary>
    private static AccessTools.FieldRef<SteamManager, Lobby> _currentLobby;
    /// <summary>
    /// Actor numbers already kicked in _kickedRoom, so repeated detections from the same sender
    /// report "(kicked)" without sending another kick.
    /// </summary>
    private static readonly HashSet<int> Kicked = new();
    private static Room _kickedRoom;

    internal static void Handle(GameObject target, Player sender)
    {
        try
        {
            if (target == null || IsExemptMove(target))
                return;

            // Kick runs first so the line can say whether the sender was kicked. The key is per
            // actor number, so one sender's flood of moves gives at most one line a second, while
            // different senders are each reported.
            string kicked = Kick(sender) ? " (kicked)" : "";
            ModEvents.Share($"tp:{sender?.ActorNumber}", () =>
                $"[Teleport] {Describe(sender)} -> {Category(target)}: {GuardLog.NameOf(target)}{kicked}"
            );
        }
        catch (Exception e)
        {
            GuardLog.Warn("detect-error", "Detection failed: " + e.Message);   // never throws
        }
    }

    private static bool IsExemptMove(GameObject target)
    {
        // Exemption only skips the report and the kick; the callers still block the move. The true
        // argument makes inactive EnemySlowMouth children count too.
        var enemy = target.GetComponentInParent<EnemyParent>();
        if (enemy != null && enemy.GetComponentInChildren<EnemySlowMouth>(true) != null)
            return true;
        // && binds tighter than ||, so the shop condition applies only to the mine, while
        // PlayerTumble is exempt everywhere.
        return target.GetComponentInParent<ItemMine>() != null && SemiFunc.RunIsShop()
            || target.GetComponentInParent<PlayerTumble>() != null;
    }

    private static string Category(GameObject target)
    {
        // Checks run in order and the first match wins, so an object with both ValuableObject and
        // ItemAttributes is a Valuable. The enemy and death-head checks also look at parents; the
        // others look only at the object itself.
        if (target.GetComponent<CosmeticWorldObject>() != null)
            return "Cosmetic box";
        if (target.GetComponent<ValuableObject>() != null)
            return "Valuable";
        if (target.GetComponent<ItemAttributes>() != null)
            return "Item";
        if (target.GetComponentInParent<EnemyParent>() != null)
            return "Monster";
        if (target.GetComponentInParent<PlayerDeathHead>() != null)
            return "Death head";
        if (target.GetComponent<PhysGrabCart>() != null)
            return "Cart";
        return "Object";
    }

    internal static string Describe(Player player)
    {
        if (player == null)
            return "unknown";

        var avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(player);
        string claimed = avatar != null ? SemiFunc.PlayerGetSteamID(avatar) : null;

        // A sender not found in the lobby falls back to the in-game name (or the Photon nickname)
        // and the UserId. When UserId is empty it uses the avatar's claimed Steam id instead, or
        // "?", and marks the result unverified.
        Friend? member = LobbyMember(player.UserId);
        if (member == null)
            return (avatar != null ? SemiFunc.PlayerGetName(avatar) : player.NickName)
                 + " (" + (string.IsNullOrEmpty(player.UserId) ? claimed ?? "?" : player.UserId) + ", unverified)";

        string real = member.Value.Id.Value.ToString();
        string identity = member.Value.Name + " (" + real + ")";
        // Example: lobby id 111 with an avatar claiming 222 gives "Name (111) [claims 222]"; a
        // matching or missing claim gives just "Name (111)".
        return claimed != null && claimed != real ? identity + " [claims " + claimed + "]" : identity;
    }

    private static Friend? LobbyMember(string userId)
    {
        if (string.IsNullOrEmpty(userId) || SteamManager.instance == null)
            return null;
        try
        {
            if (_currentLobby == null)
                _currentLobby = AccessTools.FieldRefAccess<SteamManager, Lobby>("currentLobby");
            // Members are compared as decimal strings of their Steam id, so only a UserId in that
            // exact form can match.
            foreach (var member in _currentLobby(SteamManager.instance).Members)
            {
                if (member.Id.Value.ToString() == userId)
                    return member;
            }
        }
        catch { /* FieldRef missing on a build, or the lobby gave way mid-call */ }
        return null;
    }

    internal static void PublishUserId(EnterRoomParams enterRoomParams)
    {
        if (enterRoomParams?.RoomOptions != null)
            enterRoomParams.RoomOptions.PublishUserId = true;
    }

    private static bool Kick(Player sender)
    {
        // Returning false here means the report line carries no "(kicked)" mark.
        if (sender == null || !Plugin.AutoKick.Value)
            return false;
        // Actor numbers restart in each room, so the kicks of an earlier room are forgotten.
        if (_kickedRoom != PhotonNetwork.CurrentRoom)
        {
            Kicked.Clear();
            _kickedRoom = PhotonNetwork.CurrentRoom;
        }
        if (Kicked.Contains(sender.ActorNumber))
            return true;

        // Without an avatar or a NetworkManager nothing is sent and the actor is not recorded, so
        // a later detection tries again.
        var avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(sender);
        if (avatar == null || NetworkManager.instance == null)
            return false;

        NetworkManager.instance.KickPlayer(avatar);
        Kicked.Add(sender.ActorNumber);
        return true;
    }
}
