/*
 * Exchanges mod messages on one custom Photon event code, each payload an object array of a byte
 * kind and a text value. StartListening must run first; until it succeeds, TickHostCheck does
 * nothing. A non-host client pings the master client once per room and records the send time.
 * OnEvent clears that time when the host's Pong arrives, or a later tick past five seconds logs a
 * warning.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AntiItemTeleport.Core
{
    // Mod-to-mod messages over a custom Photon event: the host relays warnings,
    // and a non-host client pings the host to see whether it runs this mod too.
    internal static class CheatReport
    {
        private const byte EventCode = 171;
        private const byte Report = 0;
        private const byte Ping = 1;
        private const byte Pong = 2;
        private const float PongTimeout = 5f;

        /// <summary>
        /// Set only after the subscribe succeeds, so a failed attempt can be retried by calling
        /// StartListening again.
        /// </summary>
        private static bool _listening;

        /// <summary>
        /// Room whose host check has started; reset to null when out of a room or hosting, so
        /// rejoining pings again.
        /// </summary>
        private static string _checkedRoom;

        /// <summary>
        /// Unscaled send time of the pending ping, or -1 when no answer is awaited; a Pong and the
        /// timeout both reset it, so the warning fires at most once per room.
        /// </summary>
        private static float _pingSentAt = -1f;

        internal static void StartListening()
        {
            if (_listening)
            {
                return;
            }

            try
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _listening = true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not subscribe to mod events: " + ex.Message);
            }
        }

        // Tell every other player in the room.
        internal static void Broadcast(string line)
        {
            Send(new object[] { Report, line }, new RaiseEventOptions { Receivers = ReceiverGroup.Others });
        }

        // Once per room, ask the host whether it runs this mod, and warn if no answer arrives in time.
        internal static void TickHostCheck()
        {
            if (!_listening)
            {
                return;
            }

            try
            {
                // The host never checks itself, and the reset makes any later room start a fresh
                // check.
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                {
                    _checkedRoom = null;
                    _pingSentAt = -1f;
                    return;
                }

                string room = PhotonNetwork.CurrentRoom.Name;
                if (room != _checkedRoom)
                {
                    _checkedRoom = room;
                    _pingSentAt = Time.unscaledTime;
                    Send(new object[] { Ping, PluginInfo.Version }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
                    return;
                }

                // Example: a ping sent at 10.0 s with no Pong makes the first tick after 15.0 s
                // warn.
                if (_pingSentAt >= 0f && Time.unscaledTime - _pingSentAt > PongTimeout)
                {
                    _pingSentAt = -1f;
                    Plugin.Log.LogWarning("Host does not have Anti Item Teleport. Teleport protection is off in this room.");
                }
            }
            catch
            {
            }
        }

        private static void Send(object[] content, RaiseEventOptions options)
        {
            try
            {
                // Outside a room the message is silently dropped.
                if (PhotonNetwork.InRoom)
                {
                    PhotonNetwork.RaiseEvent(EventCode, content, options, SendOptions.SendReliable);
                }
            }
            catch (System.Exception ex)
            {
                GuardLog.Warn("event-send", "Could not send mod event: " + ex.Message);
            }
        }

        private static void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != EventCode)
            {
                return;
            }

            object[] content = photonEvent.CustomData as object[];
            // Ignores malformed payloads: the first item must be a byte kind and a second item
            // must exist.
            if (content == null || content.Length < 2 || !(content[0] is byte kind))
            {
                return;
            }

            Player host = PhotonNetwork.MasterClient;
            // Compares against the current master client's actor number, so reports and pongs from
            // anyone else fall through unlogged.
            bool fromHost = host != null && photonEvent.Sender == host.ActorNumber;

            switch (kind)
            {
                case Report:
                    if (fromHost)
                    {
                        Plugin.Log.LogWarning(string.Format("[Host] {0}", content[1]));
                        return;
                    }
                    break;

                case Ping:
                    // Answer only the player who asked.
                    if (PhotonNetwork.IsMasterClient)
                    {
                        RaiseEventOptions options = new RaiseEventOptions();
                        options.TargetActors = new int[] { photonEvent.Sender };
                        Send(new object[] { Pong, PluginInfo.Version }, options);
                        return;
                    }
                    break;

                case Pong:
                    // A late or duplicate Pong finds -1 and is ignored.
                    if (fromHost && _pingSentAt >= 0f)
                    {
                        _pingSentAt = -1f;
                        Plugin.Log.LogInfo(string.Format("Host has {0} {1}. Teleport protection is on.", PluginInfo.Name, content[1]));
                    }
                    break;
            }
        }
    }
}
