/*
 * Carries mod-to-mod messages over one custom Photon event code, where the first payload element
 * selects a report, ping or pong. Share logs a line locally through GuardLog and forwards it to
 * the other clients only when it was not suppressed. Receivers accept reports only from the
 * current master client and log them under their own rate limit. TickHostCheck runs every frame: a
 * non-host pings the master once per room and warns if no pong arrives within five seconds.
 * OnEvent answers pings while this client is master. Nothing here has any effect until Listen has
 * succeeded.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AntiItemTeleport.Core;

internal static class ModEvents
{
    private const byte Code = 171;
    private const byte Report = 0, Ping = 1, Pong = 2;
    /// <summary>
    /// Stays false if subscribing failed, and TickHostCheck then does nothing.
    /// </summary>
    private static bool _listening;
    /// <summary>
    /// Name of the room already pinged. It is reset while out of a room or while hosting, so
    /// entering a room again sends a new ping.
    /// </summary>
    private static string _checkedRoom;
    /// <summary>
    /// -1 means no ping is pending; a pong or the timeout sets it back, so each outcome is logged
    /// only once.
    /// </summary>
    private static float _pingSentAt = -1f;

    internal static void Listen()
    {
        try
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _listening = true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Patch failed: mod events (" + e.Message + ")");
        }
    }

    internal static void Share(string key, string line) => Share(key, () => line);

    internal static void Share(string key, System.Func<string> build)
    {
        string line = GuardLog.Warn(key, build);
        if (line != null)
            Send(new object[] { Report, line }, new RaiseEventOptions
            {
                Receivers = ReceiverGroup.Others,   // we already wrote our own copy
            });
    }

    internal static void TickHostCheck()
    {
        if (!_listening)
            return;
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null)
        {
            _checkedRoom = null;
            _pingSentAt = -1f;
            return;
        }

        // Example: a ping sent at 10 s with no pong logs the warning on the first tick after 15 s.
        if (PhotonNetwork.CurrentRoom.Name != _checkedRoom)
        {
            _checkedRoom = PhotonNetwork.CurrentRoom.Name;
            _pingSentAt = Time.unscaledTime;
            Send(new object[] { Ping, Plugin.Version }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
        }
        else if (_pingSentAt >= 0f && Time.unscaledTime - _pingSentAt > 5f)
        {
            _pingSentAt = -1f;
            Plugin.Log.LogWarning("Host does not have " + Plugin.Name + ".");
        }
    }

    private static void Send(object[] content, RaiseEventOptions options)
    {
        try
        {
            if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(Code, content, options, SendOptions.SendReliable);
        }
        catch (System.Exception e)
        {
            GuardLog.Warn("event-send", "Mod event not sent: " + e.Message);
        }
    }

    private static void OnEvent(EventData e)
    {
        // Events with another code are ignored. So are payloads that are not an object array of at
        // least two elements starting with a byte.
        if (e.Code != Code || !(e.CustomData is object[] content) || content.Length < 2 || !(content[0] is byte type))
            return;

        var master = PhotonNetwork.MasterClient;
        bool fromHost = master != null && e.Sender == master.ActorNumber;

        if (type == Report && fromHost && content[1] is string line)
            GuardLog.Warn("host:" + line.Split(' ')[0], "[Host] " + line);
        else if (type == Ping && PhotonNetwork.IsMasterClient)
            Send(new object[] { Pong, Plugin.Version }, new RaiseEventOptions { TargetActors = new[] { e.Sender } });
        else if (type == Pong && fromHost && _pingSentAt >= 0f)
        {
            _pingSentAt = -1f;
            Plugin.Log.LogInfo($"Host has {Plugin.Name} {content[1]}.");
        }
    }
}
