/*
 * Each test drives the plug-in that the shared "game" collection loaded once. It hosts a room
 * through Hosted, joins remote players with Server.Join, builds networked objects with Thing, and
 * then sends position RPCs or raw events as those players. Results are read from object positions,
 * from Loaded.Log, which returns only the text logged since its last call, and from Server.Sent,
 * the list of outgoing events. Settings, rooms, logs and report timers carry over from one test to
 * the next, so each test starts by calling Hosted, which resets what the test depends on.
 */
using System.Collections.Generic;
using System.Linq;
using AntiItemTeleport;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests;

// Each test plays the game and the server around the loaded plug-in through the stand-ins' host calls.
[Collection("game")]
public sealed class PluginTests
{
    /// <summary>
    /// Rescued objects are expected at the height of the truck's safety spawn point.
    /// </summary>
    private static Vector3 Truck => TruckSafetySpawnPoint.instance.transform.position;

    // A level hosted by this client with every setting on; time moves past any earlier rate limit.
    private static void Hosted(string level = "Level")
    {
        // Loading a level needs a room, and JoinOrCreateRoom reuses "Round" when an earlier test
        // already made it.
        PhotonNetwork.JoinOrCreateRoom("Round", new RoomOptions());
        // The level name picks the rules: in "Menu" moves pass, and in "Shop" moves are dropped
        // without a report and nothing is rescued.
        RunManager.Load(level);
        // All three are set because the loaded config turned AutoKick off and earlier tests switch
        // settings off.
        Plugin.AutoKick.Value = Plugin.ItemProtection.Value = Plugin.CartProtection.Value = true;
        Time.Step(2f);
        // Draining the log here lets later asserts see only what the test body caused.
        Loaded.Log();
    }

    /// <summary>
    /// The PhotonView is what Move finds through PhotonView.Get. The default height of 0 lets tests
    /// tell a dropped move (y stays 0) from one that was applied (y 100).
    /// </summary>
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

    /// <summary>
    /// A move that passes puts the target at y 100; a move that is dropped leaves it at its
    /// starting height.
    /// </summary>
    private static void Move(Player sender, GameObject target) =>
        Server.SendRpc(sender, PhotonView.Get(target.transform), "SetPositionRPC", new Vector3(0f, 100f, 0f), Quaternion.identity);

    [Fact]
    public void LoadBindsTheSettingsAndGoesActiveOnTheFrameAfterConnecting()
    {
        // AutoKick reads false from the config file written before the plug-in was added, and the
        // two settings that are not in the file read true.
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

        // The move was dropped, so the lamp stays at its starting height of 0.
        Assert.Equal(0f, lamp.transform.position.y);
        string line = "[Teleport] Tom (76561190000000011, unverified) -> Item: Tom Lamp (kicked)";
        string log = Loaded.Log();
        Assert.Contains("[Warning:Anti Item Teleport] " + line, log);
        // The shortcut index that PUN sends is a byte.
        Assert.DoesNotContain("Unreadable RPC", log);
        // The same report is broadcast as event 171 with a leading 0, which is what clients log
        // with a "[Host]" prefix.
        Assert.Contains($"event 171 [0, {line}] to Others", Server.Sent);
    }

    [Fact]
    public void RemoteMovesByNameAreDroppedAndAllPassInTheMenuOrWhenNotMaster()
    {
        Hosted();
        var sender = Server.Join("Ned", "76561190000000013");
        var box = Thing("Ned Box");
        // Without a RpcList entry, PUN sends the method by name instead of by shortcut index. The
        // finally block puts the entry back so later tests still send the index.
        var rpcs = PhotonNetwork.PhotonServerSettings.RpcList;
        rpcs.Remove("SetPositionRPC");
        try { Move(sender, box); }
        finally { rpcs.Add("SetPositionRPC"); }
        Assert.Equal(0f, box.transform.position.y);
        Assert.Contains("[Teleport] Ned", Loaded.Log());

        Hosted("Menu");
        Move(sender, box);
        // In the menu the remote move is applied and reaches y 100.
        Assert.Equal(100f, box.transform.position.y);

        Hosted();
        var other = Thing("Ned Other");
        // Once the sender is master, this client no longer judges moves. A step passes before the
        // move so the change takes effect.
        PhotonNetwork.SetMasterClient(sender);
        Time.Step(0.1f);
        Move(sender, other);
        Assert.Equal(100f, other.transform.position.y);
        Assert.DoesNotContain("[Teleport]", Loaded.Log());
    }

    [Fact]
    public void ReportsNameTheKindOfObjectAndExemptMovesGoUnreported()
    {
        Hosted();
        var sender = Server.Join("Kit", "76561190000000014");
        var kinds = new[]
        {
            ("Cosmetic box", Thing<CosmeticWorldObject>("Kit Box")),
            ("Valuable", Thing<ValuableObject>("Kit Vase")),
            ("Item", Thing<ItemAttributes>("Kit Lamp")),
            ("Monster", Thing<EnemyParent>("Kit Enemy")),
            ("Death head", Thing<PlayerDeathHead>("Kit Head")),
            ("Cart", Thing<PhysGrabCart>("Kit Cart")),
            ("Object", Thing<ItemMine>("Kit Mine")),
        };
        foreach (var (category, thing) in kinds)
        {
            Move(sender, thing);
            Assert.Contains($"-> {category}: {thing.name}", Loaded.Log());
            // Reports are limited to one a second, so without this step the next move would not
            // log its own line.
            Time.Step(2f);
        }

        // A monster holding an inactive EnemySlowMouth child, and a PlayerTumble object, are both
        // moved with no report.
        var slowEnemy = Thing<EnemyParent>("Kit Slow Enemy");
        var mouth = new GameObject("Kit Mouth");
        mouth.AddComponent<EnemySlowMouth>();
        mouth.SetActive(false);
        mouth.transform.SetParent(slowEnemy.transform);
        Move(sender, slowEnemy);
        Move(sender, Thing<PlayerTumble>("Kit Tumble"));
        Assert.DoesNotContain("[Teleport]", Loaded.Log());
        Hosted("Shop");
        var mine = Thing<ItemMine>("Kit Shop Mine");
        Move(sender, mine);
        // In the shop the mine's move is still dropped (y stays 0) but goes unreported.
        Assert.Equal(0f, mine.transform.position.y);
        Assert.DoesNotContain("[Teleport]", Loaded.Log());
    }

    [Fact]
    public void AutoKickKicksOnceAndNobodyWhenOff()
    {
        Hosted();
        var sender = Server.Join("Kim", "76561190000000015");
        var box = Thing("Kim Box");
        Move(sender, box);
        Time.Step(2f);
        // Two seconds after the first move the kicked player has no avatar.
        Assert.Null(SemiFunc.PlayerAvatarGetFromPhotonPlayer(sender));
        Loaded.Log();
        Move(sender, box);
        // A move after the kick is still reported with "(kicked)".
        Assert.Contains("-> Object: Kim Box (kicked)", Loaded.Log());

        // Actor numbers restart in each room, so the first joiner of each new room has the same one.
        foreach (string room in new[] { "Kick A", "Kick B" })
        {
            PhotonNetwork.CreateRoom(room, new RoomOptions());
            var cheater = Server.Join(room, "76561190000000030");
            Move(cheater, box);
            Time.Step(2f);
            Assert.Null(SemiFunc.PlayerAvatarGetFromPhotonPlayer(cheater));
        }
        Loaded.Log();

        // With the setting off, the sender keeps its avatar and no report says "(kicked)".
        Plugin.AutoKick.Value = false;
        var kept = Server.Join("Kay", "76561190000000016");
        Move(kept, box);
        Time.Step(2f);
        Assert.NotNull(SemiFunc.PlayerAvatarGetFromPhotonPlayer(kept));
        Assert.DoesNotContain("(kicked)", Loaded.Log());
    }

    [Fact]
    public void SendersAreNamedByTheLobbyWhereTheRoomPublishesUserIds()
    {
        Hosted();
        // The lobby supplies display names: Vera is reported as "Vera Lobby".
        SteamManager.instance.EnterLobby(Member("Vera Lobby", 76561190000000017), Member("Cole", 76561190000000018),
            Member("Una", 76561190000000020));
        var box = Thing("Id Box");
        Move(Server.Join("Vera", "76561190000000017"), box);
        // Cole joins with a second ID. The report keeps the first ID, which matches a lobby
        // member, and shows the other as claimed.
        Move(Server.Join("Cole", "76561190000000018", "76561190000000019"), box);
        // "Old" was created before the patches and publishes no user IDs, so Una is unverified
        // even though she is in the lobby.
        PhotonNetwork.JoinOrCreateRoom("Old", new RoomOptions());
        Time.Step(0.1f);
        Move(Server.Join("Una", "76561190000000020"), box);

        string log = Loaded.Log();
        Assert.Contains("[Teleport] Vera Lobby (76561190000000017) ->", log);
        Assert.Contains("[Teleport] Cole (76561190000000018) [claims 76561190000000019] ->", log);
        Assert.Contains("[Teleport] Una (76561190000000020, unverified) ->", log);
    }

    private static Friend Member(string name, ulong steamId) => new() { Name = name, Id = new SteamId { Value = steamId } };

    [Fact]
    public void RoomsThisClientCreatesPublishUserIds()
    {
        // Both CreateRoom and JoinOrCreateRoom rooms hand the joiner's ID back as its UserId.
        PhotonNetwork.CreateRoom("Published", new RoomOptions());
        Assert.Equal("76561190000000021", Server.Join("Pam", "76561190000000021").UserId);
        PhotonNetwork.JoinOrCreateRoom("Also Published", new RoomOptions());
        Assert.Equal("76561190000000022", Server.Join("Pat", "76561190000000022").UserId);
    }

    [Fact]
    public void LocalTeleportPasses()
    {
        Hosted();
        var box = Thing("Local Box");
        // A teleport started on this client is applied and not reported.
        box.GetComponent<PhysGrabObject>().Teleport(new Vector3(0f, 5f, 0f), Quaternion.identity);
        Assert.Equal(5f, box.transform.position.y);
        Assert.DoesNotContain("[Teleport]", Loaded.Log());
    }

    [Fact]
    public void LeaverItemsGoToTheTruckButNotInTheShopOrWithTheSettingOff()
    {
        Hosted();
        var leaver = Server.Join("Ivy", "76561190000000023");
        // Items sit in inventory spots 0 and 2 of the leaver's avatar.
        var lamp = Item("Ivy Lamp", leaver, 0);
        var drum = Item("Ivy Drum", leaver, 2);
        Server.Leave(leaver);
        // One report lists every rescued item in order and names who left.
        Assert.Contains("[Rescued] Ivy Lamp, Ivy Drum -> truck (Ivy left)", Loaded.Log());
        Assert.False(lamp.IsEquipped());
        Assert.Equal(Truck.y, lamp.transform.position.y);
        // The lamp lands at the truck point and the drum 0.3 above it, for example Truck.y + 0.3,
        // compared to 3 decimals.
        Assert.Equal(Truck.y + 0.3f, drum.transform.position.y, 3);
        // The leaver's inventory entries, found under its ID, are both cleared to empty strings.
        Assert.Equal(new[] { "", "" }, StatsManager.instance.playerInventories["76561190000000023"].Values);

        foreach (var (level, on, name) in new[] { ("Shop", true, "Ada"), ("Level", false, "Abe") })
        {
            Hosted(level);
            Plugin.ItemProtection.Value = on;
            var player = Server.Join(name, "76561190000000024");
            Item(name + " Lamp", player, 0);
            Server.Leave(player);
            // In the shop with the setting on, and in a level with it off, the leaver's item is
            // destroyed rather than rescued.
            Assert.Null(GameObject.Find(name + " Lamp"));
        }
        Assert.DoesNotContain("[Rescued]", Loaded.Log());
    }

    private static ItemEquippable Item(string name, Player holder, int spot)
    {
        // Items start at y 3 and are equipped to the holder's avatar in the given spot.
        var item = Thing<ItemEquippable>(name, 3f).GetComponent<ItemEquippable>();
        item.Equip(SemiFunc.PlayerAvatarGetFromPhotonPlayer(holder), spot);
        return item;
    }

    [Fact]
    public void CartsGoToTheTruckButNotInTheShopOrWithTheSettingOff()
    {
        // Each row gives a level, a setting and whether the cart should survive; only a level with
        // the setting on rescues it.
        foreach (var (level, on, rescued) in new[] { ("Level", true, true), ("Shop", true, false), ("Level", false, false) })
        {
            Hosted(level);
            Plugin.CartProtection.Value = on;
            var cart = Thing<PhysGrabCart>("Cart " + level + on);
            cart.AddComponent<PhysGrabObjectImpactDetector>().isCart = true;
            // The impact detector marked as a cart is told to destroy its object, and the cart
            // survives only when it is rescued.
            cart.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
            Assert.Equal(rescued, GameObject.Find(cart.name) != null);
            Assert.Equal(rescued, Loaded.Log().Contains($"[Rescued] {cart.name} -> truck"));
        }
    }

    [Fact]
    public void ValuablesBelowTheMapGoToTheTruckAndOtherObjectsAreDestroyed()
    {
        Hosted();
        // At y -60 both objects are below the map, and one step is enough for them to be handled.
        var gold = Thing<ValuableObject>("Void Gold", -60f);
        Thing("Void Crate", -60f);
        Time.Step(0.1f);
        Assert.Equal(Truck.y, gold.transform.position.y);
        // A valuable is rescued to the truck, while an ordinary object is destroyed.
        Assert.Null(GameObject.Find("Void Crate"));
        Assert.Contains("[Rescued] Void Gold -> truck", Loaded.Log());
    }

    [Fact]
    public void GumballGrowsItsLinesForALaterJoiner()
    {
        Hosted();
        // The gumball exists before Gus joins, so its per-player lists must grow for him.
        var gumball = new GameObject("Gumball").AddComponent<GumballValuable>();
        Server.Join("Gus", "76561190000000012");

        Time.Step(0.1f);

        Assert.DoesNotContain("Exception", Loaded.Log());
        int players = SemiFunc.PlayerGetList().Count;
        var lines = Traverse.Create(gumball).Field<List<GameObject>>("hypnosisLines").Value;
        // All three lists match the player count. The newest line carries EyeLines, is inactive
        // and hangs under HypnosisLinesParenTransform.
        Assert.Equal(players, lines.Count);
        Assert.Equal(players, Traverse.Create(gumball).Field<List<bool>>("playerInSight").Value.Count);
        Assert.Equal(players, Traverse.Create(gumball).Field<List<bool>>("previouslySeenList").Value.Count);
        Assert.NotNull(lines[^1].GetComponent<EyeLines>());
        Assert.False(lines[^1].activeSelf);
        Assert.Equal(gumball.HypnosisLinesParenTransform, lines[^1].transform.parent);
    }

    [Fact]
    public void HostAnswersAPingWithAPongToThatClientAlone()
    {
        Hosted();
        var client = Server.Join("Pia", "76561190000000025");
        // A ping carries 1 and the client's version.
        Server.RaiseEvent(client, 171, new object[] { (byte)1, "1.4.0" });
        // The reply carries 2 and goes to the pinging actor's number only, not to everyone.
        Assert.Equal($"event 171 [2, 1.4.0] to actor {client.ActorNumber}", Server.Sent[^1]);
    }

    [Fact]
    public void ClientPingsTheHostOnceAndLogsItsPongAndReports()
    {
        Hosted();
        var host = Server.Join("Max", "76561190000000026");
        int sent = Server.Sent.Count;
        PhotonNetwork.SetMasterClient(host);
        Time.Step(0.1f);
        // Two steps still produce only one ping.
        Time.Step(0.1f);
        Assert.Equal(new[] { "event 171 [1, 1.4.0] to MasterClient" }, Server.Sent.Skip(sent));

        // A pong from the master logs the host's version, and a report carrying 0 is logged behind
        // "[Host]".
        Server.RaiseEvent(host, 171, new object[] { (byte)2, "1.4.0" });
        Server.RaiseEvent(host, 171, new object[] { (byte)0, "[Teleport] Max line" });
        string log = Loaded.Log();
        Assert.Contains("[Info   :Anti Item Teleport] Host has Anti Item Teleport 1.4.0.", log);
        Assert.Contains("[Host] [Teleport] Max line", log);
    }

    [Fact]
    public void WithoutAPongFromTheHostInFiveSecondsTheClientWarnsAndIgnoresOthers()
    {
        Hosted();
        var host = Server.Join("Mo", "76561190000000027");
        var other = Server.Join("Oz", "76561190000000028");
        PhotonNetwork.SetMasterClient(host);
        Time.Step(0.1f);
        // This pong and report come from a player who is not master, so both are ignored.
        Server.RaiseEvent(other, 171, new object[] { (byte)2, "1.4.0" });
        Server.RaiseEvent(other, 171, new object[] { (byte)0, "[Teleport] Oz line" });
        // Six seconds passes the five-second wait, so the missing-plug-in warning is logged.
        Time.Step(6f);

        string log = Loaded.Log();
        Assert.Contains("Host does not have Anti Item Teleport.", log);
        Assert.DoesNotContain("Host has", log);
        Assert.DoesNotContain("Oz line", log);
    }

    [Fact]
    public void ReportsAreLimitedToOneASecondAndTheNextCountsTheRest()
    {
        Hosted();
        var sender = Server.Join("Ray", "76561190000000029");
        var box = Thing("Ray Box");
        int sent = Server.Sent.Count;
        for (int i = 0; i < 3; i++)
            Move(sender, box);
        // Three moves in the same instant give only one broadcast report.
        Assert.Single(Server.Sent.Skip(sent), s => s.StartsWith("event 171 [0,"));
        Time.Step(1.1f);
        Move(sender, box);
        string log = Loaded.Log();
        Assert.Equal(2, log.Split("[Teleport] Ray").Length - 1);
        // After 1.1 seconds the next report is sent, and "(+2)" counts the two that were held
        // back, leaving two report lines in the log.
        Assert.Contains("Ray Box (kicked) (+2)", log);
    }
}
