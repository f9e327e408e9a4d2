// The start: plays the mod loader's part and one short round of the game and its server through
// the stand-ins in stubs/, printing each step ("> ..."), what this client sent ("  sent ...")
// and the plug-in's own log.
using System;
using System.Linq;
using AntiItemTeleport;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace Example;

/// <summary>
/// Plays one scripted round in order; every Step ends with a 0.1 s frame, so anything spawned
/// between Steps first runs its Update in the next Step.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Count of Server.Sent entries already printed, so each Step prints only what was sent during
    /// it.
    /// </summary>
    private static int _shown;

    private static void Main()
    {
        // The plug-in comes first, while RunManager.instance and the other managers are still
        // null; the first RunManager.Load builds them.
        Step("loader: creates the plug-in", () => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
        Step("game: loads the menu", () => RunManager.Load("Menu"));
        Step("photon: connects", () => PhotonNetwork.ConnectUsingSettings());
        // The new RoomOptions has PublishUserId false, and a room keeps the value it was created
        // with; Server.Join then gives joiners a null UserId, which prints as nothing below.
        Step("host: creates room Round", () => PhotonNetwork.CreateRoom("Round", new RoomOptions()));
        // No member has the ID ending 03 that Bob's avatar will claim.
        Step("steam: host, Alice (..02) and Bob (..04) are in the lobby", () => SteamManager.instance.EnterLobby(
            Member("Host", 76561190000000001), Member("Alice", 76561190000000002), Member("Bob", 76561190000000004)));
        Step("game: starts a level", () => RunManager.Load("Level"));

        Player alice = null, bob = null;
        Step("Alice joins", () => alice = Server.Join("Alice", "76561190000000002"));
        // Bob becomes actor 3 with user ID ..04, while his avatar's steamID is ..03.
        Step("Bob joins, his avatar claiming Steam ID ..03", () => bob = Server.Join("Bob", "76561190000000004", "76561190000000003"));
        Console.WriteLine($"  user IDs seen: Alice {alice.UserId}, Bob {bob.UserId}");

        var vase = Spawn("Vase", new Vector3(5f, 0f, 0f));
        vase.AddComponent<ValuableObject>();
        Step("Bob sends SetPositionRPC to move the Vase to (0, 100, 0)",
            () => Server.SendRpc(bob, PhotonView.Get(vase.transform), "SetPositionRPC", new Vector3(0f, 100f, 0f), Quaternion.identity));
        Console.WriteLine($"  Vase is at {vase.transform.position}; avatars in the room: {Avatars()}");

        var aliceAvatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(alice);
        var lamp = Spawn("Lamp", new Vector3(8f, 0f, 0f)).AddComponent<ItemEquippable>();
        var drum = Spawn("Drum", new Vector3(9f, 0f, 0f)).AddComponent<ItemEquippable>();
        // Equip saves each item's name under the avatar's steamID, ..02, which the lookup below
        // reads.
        Step("Alice equips the Lamp in slot 0 and the Drum in slot 2", () => { lamp.Equip(aliceAvatar, 0); drum.Equip(aliceAvatar, 2); });
        var slots = StatsManager.instance.playerInventories["76561190000000002"];
        Console.WriteLine($"  Alice's saved slots: 0 = '{slots[0]}', 2 = '{slots[2]}'");
        // OnPlayerLeftRoom destroys the items her avatar still has equipped, then the avatar.
        Step("Alice leaves holding them", () => Server.Leave(alice));
        // A destroyed object only leaves the live list, so its transform still reports its last
        // position.
        Console.WriteLine($"  Lamp is at {lamp.transform.position}, Drum at {drum.transform.position}; "
            + $"Alice's saved slots: 0 = '{slots[0]}', 2 = '{slots[2]}'");
        Console.WriteLine($"  truck is at {TruckSafetySpawnPoint.instance.transform.position}");

        var cart = Spawn("Cart", new Vector3(20f, 0f, 0f));
        cart.AddComponent<PhysGrabCart>();
        var detector = cart.AddComponent<PhysGrabObjectImpactDetector>();
        detector.isCart = true;
        // Destroy removes the Cart from the live objects at once, and Find searches only those.
        Step("game: destroys the Cart", detector.DestroyObject);
        Console.WriteLine($"  Cart exists: {GameObject.Find("Cart") != null}, at {cart.transform.position}");

        Spawn("Gold Bar", new Vector3(0f, -60f, 0f)).AddComponent<ValuableObject>();
        var crate = Spawn("Crate", new Vector3(0f, -60f, 0f));
        // An empty action that only plays a frame, in which PhysGrabObject.Update destroys
        // whatever is then below y = -50.
        Step("game: the Gold Bar (a valuable) and a Crate fall below y = -50", () => { });
        Console.WriteLine($"  Gold Bar is at {GameObject.Find("Gold Bar").transform.position}; Crate exists: {GameObject.Find("Crate") != null}");

        Step("game: a Gumball spawns", () => Spawn("Gumball", Vector3.zero).AddComponent<GumballValuable>());
        Player carol = null;
        Step("Carol joins", () => carol = Server.Join("Carol", "76561190000000005"));
        Step("game: another frame with the Gumball", () => { });

        // Server.RaiseEvent passes code 171, Carol's actor number and the array straight to the
        // client's EventReceived handlers; the first element is a byte.
        Step("Carol pings (event 171, [1, 1.4.0])", () => Server.RaiseEvent(carol, 171, new object[] { (byte)1, "1.4.0" }));
        // The switch is immediate, so PhotonNetwork.IsMasterClient is false for this client from
        // here on.
        Step("Carol becomes master", () => PhotonNetwork.SetMasterClient(carol));
        Step("Carol answers with a pong", () => Server.RaiseEvent(carol, 171, new object[] { (byte)2, "1.4.0" }));
        Step("Carol sends a report", () => Server.RaiseEvent(carol, 171, new object[] { (byte)0, "[Teleport] Dave (76561190000000006) -> Item: Lamp" }));
    }

    // Does one thing, plays a frame, and shows what this client sent meanwhile.
    private static void Step(string what, Action act)
    {
        Console.WriteLine("> " + what);
        act();
        Time.Step(0.1f);
        foreach (string sent in Server.Sent.Skip(_shown))
            Console.WriteLine("  sent " + sent);
        _shown = Server.Sent.Count;
    }

    /// <summary>
    /// Every thing gets a fresh PhotonView with the next ViewID, and a PhysGrabObject whose Awake
    /// adds a Rigidbody.
    /// </summary>
    private static GameObject Spawn(string name, Vector3 position)
    {
        var thing = new GameObject(name);
        thing.transform.position = position;
        thing.AddComponent<PhotonView>();
        thing.AddComponent<PhysGrabObject>();
        return thing;
    }

    private static Friend Member(string name, ulong steamId) => new() { Name = name, Id = new SteamId { Value = steamId } };

    private static string Avatars() => string.Join(", ", SemiFunc.PlayerGetList().Select(a => a.name));
}
