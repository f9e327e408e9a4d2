/*
 * Decides for each incoming RPC whether RpcOrigin.Enter should drop it. Only SetPositionRPC calls
 * from another player are dropped, and only while this client hosts a run. The targeted object, if
 * its view can be found, goes to Detection. The method name is read from the RPC hashtable either
 * directly or through its shortcut index into the server settings' RPC list. Any error while
 * reading lets the RPC through.
 */
using AntiItemTeleport.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace AntiItemTeleport.Patches;

internal static class RpcDispatchGuard
{
    private static readonly object KeyViewId = (byte)0;
    private static readonly object KeyMethodName = (byte)3;
    private static readonly object KeyRpcIndex = (byte)5;

    internal static bool ShouldDrop(Hashtable rpcData, Player sender)
    {
        // Local RPCs, and every RPC while this client is not hosting in a game, pass untouched.
        if (rpcData == null || sender == PhotonNetwork.LocalPlayer || !RunGate.HostInGame)
            return false;

        string name;
        try { name = MethodName(rpcData); }
        catch (System.Exception e)
        {
            GuardLog.Warn("dispatch-error", "Unreadable RPC: " + e.Message);
            return false;
        }
        if (name != "SetPositionRPC")
            return false;

        var view = rpcData[KeyViewId] is int viewId ? PhotonView.Find(viewId) : null;
        if (view != null)
            Detection.Handle(view.gameObject, sender);

        // Returns true even when the view is not found, so the move is dropped without a report.
        return true;
    }

    private static string MethodName(Hashtable rpcData)
    {
        if (!rpcData.ContainsKey(KeyRpcIndex))
            return rpcData[KeyMethodName] as string;

        // PUN sends the index as a byte; anything else throws, and the caller lets the RPC through.
        int index = (byte)rpcData[KeyRpcIndex];
        var rpcs = PhotonNetwork.PhotonServerSettings.RpcList;
        // An index past the end of the list yields null, which never matches the guarded name, so
        // the RPC passes.
        return index < rpcs.Count ? rpcs[index] : null;
    }
}
