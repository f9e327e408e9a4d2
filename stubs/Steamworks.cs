// Stand-in for the Steam client library: the Steam ID, lobby member and lobby types the plug-in reads.
using System.Collections.Generic;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
    }

    public struct Friend
    {
        public SteamId Id;
        public string Name;
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public IEnumerable<Friend> Members;
    }
}
