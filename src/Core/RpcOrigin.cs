using System.Collections.Generic;
using AntiItemTeleport.Patches;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace AntiItemTeleport.Core;

// Tracks the sender of the RPC currently being dispatched.
internal static class RpcOrigin
{
    private static readonly List<Player> Senders = new();

    // True once the dispatch hook is installed.
    internal static bool Available;

    internal static bool InDispatch => Senders.Count > 0;

    /// <summary>
    /// Nested dispatches are stacked; the innermost sender is reported.
    /// </summary>
    internal static Player CurrentSender => Senders.Count > 0 ? Senders[Senders.Count - 1] : null;

    internal static bool Enter(Hashtable rpcData, Player sender)
    {
        // Clears entries left behind if Leave never ran.
        if (Senders.Count > 64)
            Senders.Clear();
        Senders.Add(sender);
        // The prefix's result decides whether Photon runs the RPC; the sender stays pushed either
        // way and Leave pops it.
        return !RpcDispatchGuard.ShouldDrop(rpcData, sender);
    }

    internal static void Leave()
    {
        if (Senders.Count > 0)
            Senders.RemoveAt(Senders.Count - 1);
    }
}
