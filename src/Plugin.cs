/*
 * BepInEx entry point. Awake binds three host-only toggles, read by Detection, LeaverItemDrop and
 * CartRescue, and installs the object patches at once. Update and every scene load try the network
 * install until it has run once. Update also drives the host version check each frame.
 */
using AntiItemTeleport.Core;
using Steamworks.Data;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AntiItemTeleport;

[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "com.sybelio.anti_Item_teleport";
    internal const string Name = "Anti Item Teleport";
    internal const string Version = "1.4.0";

    /// <summary>
    /// Static so patches and helpers can log and read settings without an instance. null! marks
    /// fields that Awake assigns before it installs any patch.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<bool> AutoKick = null!;
    internal static ConfigEntry<bool> ItemProtection = null!;
    internal static ConfigEntry<bool> CartProtection = null!;

    private void Awake()
    {
        Log = Logger;
        AutoKick = Config.Bind("General", "Auto Kick", true,
            "Kick players caught teleporting objects. Host only.\n" +
            "아이템 텔레포트 악용이 감지된 플레이어를 추방합니다. 방장에서만 동작합니다.");
        ItemProtection = Config.Bind("General", "Item Protection", true,
            "When a player leaves or quits with items in their inventory, drop those items in the truck. Host only.\n" +
            "플레이어가 인벤토리에 아이템을 넣은 채 나가거나 게임을 종료하면, 그 아이템을 트럭에 떨어뜨립니다. 방장에서만 동작합니다.");
        CartProtection = Config.Bind("General", "Cart Protection", true,
            "Carts that would be destroyed by an extraction point or by falling out of the map are returned to the truck instead. Host only.\n" +
            "추출구나 맵 밖 추락 등으로 부서질 카트를 부수지 않고 트럭으로 되돌립니다. 방장에서만 동작합니다.");

        PatchInstaller.InstallAll(new Harmony(Guid));
        // The network patches need the PhotonMono object, which may not exist yet during Awake, so
        // installation is also attempted on each scene load.
        SceneManager.sceneLoaded += (_, _) => PatchInstaller.TryInstallNetworkPatches();
    }

    private void Update()
    {
        PatchInstaller.TryInstallNetworkPatches();
        ModEvents.TickHostCheck();
    }
}
