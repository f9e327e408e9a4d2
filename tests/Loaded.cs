using System;
using System.IO;
using AntiItemTeleport;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Tests;

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Loaded>
{
}

// Loads the plug-in once per run as the mod loader does, with "Auto Kick = false" in its config
// file, and keeps the console, where it logs.
public sealed class Loaded
{
    private static readonly StringWriter Out = new();
    private static int _read;
    internal static string LogBeforeConnect, LogAfterConnect;
    internal static (bool, bool, bool) SettingsAtLoad;

    public Loaded()
    {
        Console.SetOut(Out);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/com.sybelio.anti_Item_teleport.cfg", "[General]\nAuto Kick = false\n");
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        SettingsAtLoad = (Plugin.AutoKick.Value, Plugin.ItemProtection.Value, Plugin.CartProtection.Value);
        RunManager.Load("Menu");
        Time.Step(0.1f);
        LogBeforeConnect = Log();
        PhotonNetwork.ConnectUsingSettings();
        // Made before the network patches go in, so it publishes no user IDs.
        PhotonNetwork.CreateRoom("Old", new RoomOptions());
        Time.Step(0.1f);
        LogAfterConnect = Log();
    }

    // What was logged since the last call.
    internal static string Log()
    {
        string all = Out.ToString();
        string read = all[_read..];
        _read = all.Length;
        return read;
    }
}
