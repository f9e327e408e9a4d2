// Stand-in for the game's own classes: only the members the plug-in calls, doing the game's part
// plainly. The host's calls: RunManager.Load, SteamManager.EnterLobby and ItemEquippable.Equip.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class SemiFunc
{
    public static bool RunIsShop() => RunManager.instance.level == "Shop";
    public static bool RunIsArena() => RunManager.instance.level == "Arena";
    public static bool MenuLevel() => RunManager.instance.level == "Menu";
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    // By the player itself: actor numbers repeat in other rooms, whose avatars stay here.
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player player) =>
        PlayerGetList().FirstOrDefault(a => a.player == player);

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatarGetFromPhotonPlayer(PhotonNetwork.LocalPlayer);
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    internal string level;

    // host: loads "Menu", "Level", "Shop" or "Arena"; the first load builds the game's managers
    // and the truck.
    public static void Load(string level)
    {
        if (instance == null)
        {
            var game = new GameObject("Game");
            instance = game.AddComponent<RunManager>();
            LevelGenerator.Instance = game.AddComponent<LevelGenerator>();
            GameDirector.instance = game.AddComponent<GameDirector>();
            NetworkManager.instance = game.AddComponent<NetworkManager>();
            SteamManager.instance = game.AddComponent<SteamManager>();
            StatsManager.instance = game.AddComponent<StatsManager>();
            TruckSafetySpawnPoint.instance = new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>();
            TruckSafetySpawnPoint.instance.transform.position = new Vector3(0f, 1f, -10f);
        }
        instance.level = level;
        LevelGenerator.Instance.Generated = level != "Menu";
        GameDirector.instance.currentState = level == "Menu" ? GameDirector.gameState.Load : GameDirector.gameState.Main;
        SceneManager.LoadScene(level);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public gameState currentState;

    public enum gameState
    {
        Load,
        Main,
    }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool dead;
    public bool spawned = true;

    private void Awake() => rb = gameObject.AddComponent<Rigidbody>();

    public void OverrideDeactivateReset()
    {
    }

    public void Teleport(Vector3 position, Quaternion rotation) =>
        PhotonView.Get(this).RPC("SetPositionRPC", RpcTarget.All, position, rotation);

    private void SetPositionRPC(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }

    // What falls out of the map is gone.
    private void Update()
    {
        if (transform.position.y < -50f)
            Destroy(gameObject);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isCart;

    public void DestroyObject() => Destroy(gameObject);
}

public class PhysGrabCart : MonoBehaviour
{
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    private readonly List<Player> _kicked = new();

    // The kicked client is told to go; the room hears that it left on the next frame.
    public void KickPlayer(PlayerAvatar playerAvatar) => _kicked.Add(playerAvatar.player);

    private void Update()
    {
        _kicked.ForEach(Server.Leave);
        _kicked.Clear();
    }

    // The leaver's avatar goes, and with it whatever it still has equipped.
    public void OnPlayerLeftRoom(Player otherPlayer)
    {
        var avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(otherPlayer);
        if (avatar == null)
            return;
        foreach (var item in FindObjectsOfType<ItemEquippable>())
            if (item.GetOwnerPlayerAvatar() == avatar)
                Destroy(item.gameObject);
        Destroy(avatar.gameObject);
    }
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    private Lobby currentLobby;

    // host: this client is in a Steam lobby with these members.
    public void EnterLobby(params Friend[] members) => currentLobby = new Lobby { Members = members };
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    // Item names by Steam ID and inventory slot.
    public readonly Dictionary<string, Dictionary<int, string>> playerInventories = new();

    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot, bool sync)
    {
        if (!playerInventories.TryGetValue(_steamID, out var slots))
            playerInventories[_steamID] = slots = new Dictionary<int, string>();
        slots[spot] = itemName;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    internal Player player;
    internal string steamID;
    internal string playerName;
    public PlayerLocalCamera localCamera;

    // An avatar with its view, owned by the player, and its camera.
    internal static void Spawn(Player owner, string steamId)
    {
        var body = new GameObject(owner.NickName);
        body.AddComponent<PhotonView>().OwnerActorNr = owner.ActorNumber;
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.player = owner;
        avatar.steamID = steamId;
        avatar.playerName = owner.NickName;
        avatar.localCamera = new GameObject("Camera").AddComponent<PlayerLocalCamera>();
        avatar.localCamera.transform.SetParent(body.transform);
    }
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class ItemEquippable : MonoBehaviourPun
{
    private int inventorySpotIndex = -1;
    private bool isForceUnequipping;
    private PlayerAvatar _owner;

    public bool IsEquipped() => _owner != null;
    public PlayerAvatar GetOwnerPlayerAvatar() => _owner;

    // host: the avatar equips this item in an inventory slot, which is saved.
    public void Equip(PlayerAvatar avatar, int spot)
    {
        _owner = avatar;
        inventorySpotIndex = spot;
        StatsManager.instance.PlayerInventoryUpdate(avatar.steamID, name, spot, true);
    }

    // State 3 unequips.
    private void RPC_UpdateItemState(int state, int spot, int actorViewId)
    {
        if (state != 3)
            return;
        _owner = null;
        inventorySpotIndex = spot;
    }
}

// Holds a line per player present when it spawned; a later joiner has none, so
// HandleLineVisuals throws for him.
public class GumballValuable : MonoBehaviour
{
    private readonly List<GameObject> hypnosisLines = new();
    private readonly List<bool> playerInSight = new();
    private readonly List<bool> previouslySeenList = new();
    public GameObject hypnosisLine;
    public Transform HypnosisLinesParenTransform;

    private void Awake()
    {
        hypnosisLine = new GameObject("Hypnosis Line");
        hypnosisLine.AddComponent<EyeLines>();
        HypnosisLinesParenTransform = new GameObject("Hypnosis Lines").transform;
        HypnosisLinesParenTransform.SetParent(transform);
        foreach (var player in SemiFunc.PlayerGetList())
        {
            var line = Instantiate(hypnosisLine, transform.position, Quaternion.identity);
            line.GetComponent<EyeLines>().InitializeLine(player);
            line.transform.SetParent(HypnosisLinesParenTransform);
            line.SetActive(false);
            hypnosisLines.Add(line);
            playerInSight.Add(false);
            previouslySeenList.Add(false);
        }
    }

    private void Update() => HandleLineVisuals();

    private void HandleLineVisuals()
    {
        var players = SemiFunc.PlayerGetList();
        for (int i = 0; i < players.Count; i++)
        {
            bool inSight = hypnosisLines[i].GetComponent<EyeLines>().IsLookedAt();
            previouslySeenList[i] |= inSight;
            playerInSight[i] = inSight;
        }
    }
}

public class EyeLines : MonoBehaviour
{
    internal PlayerAvatar player;

    public void InitializeLine(PlayerAvatar playerAvatar) => player = playerAvatar;

    // Nothing renders here, so no player looks at a line.
    public bool IsLookedAt() => false;
}

public class ValuableObject : MonoBehaviour
{
}

public class ItemAttributes : MonoBehaviour
{
}

public class ItemMine : MonoBehaviour
{
}

public class CosmeticWorldObject : MonoBehaviour
{
}

public class EnemyParent : MonoBehaviour
{
}

public class EnemySlowMouth : MonoBehaviour
{
}

public class PlayerTumble : MonoBehaviour
{
}

public class PlayerDeathHead : MonoBehaviour
{
}
