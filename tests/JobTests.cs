using System.Collections.Generic;
using HarmonyLib;
using AntiItemTeleport;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Tests;

// Each test plays the game and the server around the loaded plug-in through the stand-ins' host calls.
[Collection("game")]
public sealed class JobTests
{
    private static Vector3 Truck => TruckSafetySpawnPoint.instance.transform.position;

    // A level hosted by this client with every setting on; time moves past any earlier rate limit.
    private static void Hosted(string level = "Level")
    {
        PhotonNetwork.JoinOrCreateRoom("Round", new RoomOptions());
        RunManager.Load(level);
        Plugin.AutoKick.Value = Plugin.ItemProtection.Value = Plugin.CartProtection.Value = true;
        Time.Step(2f);
        Loaded.Log();
    }

    private static GameObject Thing(string name, float y = 0f)
    {
        var thing = new GameObject(name);
        thing.transform.position = new Vector3(0f, y, 0f);
        thing.AddComponent<PhotonView>();
        thing.AddComponent<PhysGrabObject>();
        return thing;
    }

    private static GameObject Thing<T>(string name, float y = 0f) where T : Component
    {
        var thing = Thing(name, y);
        thing.AddComponent<T>();
        return thing;
    }

    private static void Move(Player sender, GameObject target) =>
        Server.SendRpc(sender, PhotonView.Get(target.transform), "SetPositionRPC", new Vector3(0f, 100f, 0f), Quaternion.identity);

    [Fact]
    public void LoadBindsTheSettingsAndGoesActiveOnTheFrameAfterConnecting()
    {
        Assert.Equal((false, true, true), Loaded.SettingsAtLoad);
        Assert.DoesNotContain("active", Loaded.LogBeforeConnect);
        Assert.Contains("[Info   :Anti Item Teleport] Anti Item Teleport 1.4.0 active.", Loaded.LogAfterConnect);
    }

    [Fact]
    public void RemoteTeleportIsDroppedReportedAndShared()
    {
        Hosted();
        var sender = Server.Join("Tom", "76561190000000011");
        var lamp = Thing<ItemAttributes>("Tom Lamp");

        Move(sender, lamp);

        Assert.Equal(0f, lamp.transform.position.y);
        string line = "[Teleport] Tom (76561190000000011, unverified) -> Item: Tom Lamp (kicked)";
        Assert.Contains("[Warning:Anti Item Teleport] " + line, Loaded.Log());
        Assert.Contains($"event 171 [0, {line}] to Others", Server.Sent);
    }

    [Fact]
    public void GumballGrowsItsLinesForALaterJoiner()
    {
        Hosted();
        var gumball = new GameObject("Gumball").AddComponent<GumballValuable>();
        Server.Join("Gus", "76561190000000012");

        Time.Step(0.1f);

        Assert.DoesNotContain("Exception", Loaded.Log());
        int players = SemiFunc.PlayerGetList().Count;
        var lines = Traverse.Create(gumball).Field<List<GameObject>>("hypnosisLines").Value;
        Assert.Equal(players, lines.Count);
        Assert.Equal(players, Traverse.Create(gumball).Field<List<bool>>("playerInSight").Value.Count);
        Assert.Equal(players, Traverse.Create(gumball).Field<List<bool>>("previouslySeenList").Value.Count);
        Assert.NotNull(lines[^1].GetComponent<EyeLines>());
        Assert.False(lines[^1].activeSelf);
        Assert.Equal(gumball.HypnosisLinesParenTransform, lines[^1].transform.parent);
    }
}
