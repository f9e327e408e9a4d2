/*
 * Installs Harmony hooks in two stages. InstallAll runs at plugin load and patches game object
 * methods. TryInstallNetworkPatches runs once a PhotonMono object exists and adds the event
 * listener and the room-creation, player-leave and RPC-dispatch hooks. Apply logs and returns
 * false on any failure, including a method that was not found, so one missing target does not stop
 * the rest. Whether ExecuteRpc could be patched sets RpcOrigin.Available, which changes how
 * SetPositionRpcGuard decides that a call came from the network.
 */
using System;
using System.Reflection;
using AntiItemTeleport.Patches;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AntiItemTeleport.Core;

internal static class PatchInstaller
{
    /// <summary>
    /// Kept from InstallAll for the network stage, which returns early while it is null.
    /// </summary>
    private static Harmony _harmony;
    private static bool _networkPatched;

    internal static void InstallAll(Harmony harmony)
    {
        _harmony = harmony;

        // TeleportOrigin.Leave runs as a finalizer, so the depth counter drops even if Teleport
        // throws. The SetPositionRPC guard is installed only when this succeeds, because that
        // counter is the only way it recognizes local Teleport calls.
        if (Apply("PhysGrabObject.Teleport",
            AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.Teleport), new[] { typeof(Vector3), typeof(Quaternion) }),
            Hook(typeof(TeleportOrigin), nameof(TeleportOrigin.Enter)),
            Hook(typeof(TeleportOrigin), nameof(TeleportOrigin.Leave))))
        {
            Apply("PhysGrabObject.SetPositionRPC",
                AccessTools.Method(typeof(PhysGrabObject), "SetPositionRPC"),
                Hook(typeof(SetPositionRpcGuard), nameof(SetPositionRpcGuard.Prefix)));
        }

        Apply("PhysGrabObject.Update",
            AccessTools.Method(typeof(PhysGrabObject), "Update"),
            Hook(typeof(VoidRescue), nameof(VoidRescue.Prefix)));

        Apply("PhysGrabObjectImpactDetector.DestroyObject",
            AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "DestroyObject"),
            Hook(typeof(CartRescue), nameof(CartRescue.Prefix)));

        if (GumballRosterFix.Resolve())
            Apply("GumballValuable.HandleLineVisuals",
                AccessTools.Method(typeof(GumballValuable), "HandleLineVisuals"),
                Hook(typeof(GumballRosterFix), nameof(GumballRosterFix.Prefix)));
    }

    internal static void TryInstallNetworkPatches()
    {
        // This runs every frame and on every scene load. The flag is set before patching, so the
        // body runs at most once and failed patches are not retried.
        if (_networkPatched || _harmony == null || GameObject.Find("PhotonMono") == null)
            return;
        _networkPatched = true;

        ModEvents.Listen();
        // Both room-creation calls get the same prefix, so user ids are published whichever of
        // them this client uses to open a room.
        foreach (var method in new[] { nameof(LoadBalancingClient.OpCreateRoom), nameof(LoadBalancingClient.OpJoinOrCreateRoom) })
            Apply("LoadBalancingClient." + method,
                  AccessTools.Method(typeof(LoadBalancingClient), method),
                  Hook(typeof(Detection), nameof(Detection.PublishUserId)));
        Apply("NetworkManager.OnPlayerLeftRoom",
              AccessTools.Method(typeof(NetworkManager), "OnPlayerLeftRoom"),
              Hook(typeof(LeaverItemDrop), nameof(LeaverItemDrop.Prefix)));
        // RpcOrigin.Enter returns false to skip an RPC, and Leave as a finalizer still pops the
        // sender stack in that case. If this patch fails, only the SetPositionRPC prefix remains,
        // which the log reports as "fallback layer only".
        RpcOrigin.Available = Apply("PhotonNetwork.ExecuteRpc",
            AccessTools.Method(typeof(PhotonNetwork), "ExecuteRpc"),
            Hook(typeof(RpcOrigin), nameof(RpcOrigin.Enter)),
            Hook(typeof(RpcOrigin), nameof(RpcOrigin.Leave)));

        Plugin.Log.LogInfo(RpcOrigin.Available
            ? Plugin.Name + " " + Plugin.Version + " active."
            : Plugin.Name + " " + Plugin.Version + " active (fallback layer only).");
    }

    private static HarmonyMethod Hook(Type type, string method) => new(type, method);

    private static bool Apply(string label, MethodBase target, HarmonyMethod prefix, HarmonyMethod finalizer = null)
    {
        try
        {
            // A null method from AccessTools is turned into an exception, so it is logged and
            // counted as a failure like any other.
            if (target == null)
                throw new MissingMethodException("not found");
            _harmony.Patch(target, prefix: prefix, finalizer: finalizer);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Patch failed: " + label + " (" + e.Message + ")");
            return false;
        }
    }
}
