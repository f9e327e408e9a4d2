/*
 * Prefix on SetPositionRPC that lets local Teleport calls through. When the dispatch hook exists,
 * it also lets through calls made outside an RPC dispatch. Otherwise it reports the current sender
 * and skips the move; that sender is null in the fallback case.
 */
using AntiItemTeleport.Core;

namespace AntiItemTeleport.Patches;

internal static class SetPositionRpcGuard
{
    internal static bool Prefix(PhysGrabObject __instance)
    {
        if (!RunGate.HostInGame || TeleportOrigin.InLocalCall)
            return true;
        if (RpcOrigin.Available && !RpcOrigin.InDispatch)
            return true;            // not reached through an RPC dispatch
        Detection.Handle(__instance.gameObject, RpcOrigin.CurrentSender);
        return false;
    }
}
