/*
 * Stand-in for the game the plug-in runs in: a run level that generates with the local player
 * avatar and controller, the game director and its camera, the pause menu's page, run stats,
 * the level change, and the truck and mine-cart sound holders. In a room, each other player has an
 * avatar that follows that player, Spawn and death on it reach its owner, and the master's level
 * change reaches everyone, as the game's network code does. Nothing of the game's own play
 * (enemies, valuables, physics) is here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public enum InputKey { Jump, Interact, Menu, Crouch, Sprint, Grab }

[Serializable]
public class Sound
{
    public AudioClip[] Sounds;
    public AudioSource Source;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    private bool deadSet;
    private bool isDisabled;
    public float fallDamageResetTimer;
    /// <summary>Called by the network stand-in when a Spawn or death is meant for another peer's avatar.</summary>
    public static Action<PlayerAvatar, Vector3?> Remote;
    public bool IsLocal => this == instance;
    public void Spawn(Vector3 position, Quaternion rotation, bool _ = false)
    {
        if (!IsLocal && Remote != null) { Remote(this, position); return; }
        transform.SetPositionAndRotation(position, rotation);
    }
    public void FallDamageResetSet(float time) => fallDamageResetTimer = Mathf.Max(fallDamageResetTimer, time);
    public void PlayerDeath(int enemyIndex)
    {
        if (!IsLocal && Remote != null) { Remote(this, null); return; }
        deadSet = true;
    }
    public bool Dead { get => deadSet; set => deadSet = value; }
    private void Update() => fallDamageResetTimer = Mathf.Max(0f, fallDamageResetTimer - Time.deltaTime);
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    float inputDisableUntil, turnDisableUntil;
    public void InputDisable(float time) => inputDisableUntil = Mathf.Max(inputDisableUntil, Time.time + time);
    public void OverrideDisableTurn(float time) => turnDisableUntil = Mathf.Max(turnDisableUntil, Time.time + time);
    public bool InputDisabled => Time.time < inputDisableUntil;
    public bool TurnDisabled => Time.time < turnDisableUntil;
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public Quaternion aim = Quaternion.identity;
    public void SetPlayerAim(Quaternion rotation, bool setRotation) => aim = rotation;
}

public class MenuPage : MonoBehaviour { }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    private MenuPage currentMenuPage;
    /// <summary>Opens the pause page, or closes the menu.</summary>
    public void Pause(bool open)
    {
        if (open && !currentMenuPage) currentMenuPage = new GameObject("Menu Page Esc").AddComponent<MenuPage>();
        else if (!open && currentMenuPage) { Destroy(currentMenuPage.gameObject); currentMenuPage = null; }
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, EndWait, End }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public Camera MainCamera;
    private void LateUpdate()
    {
        if (PlayerAvatar.instance && MainCamera)
            MainCamera.transform.SetPositionAndRotation(PlayerAvatar.instance.transform.position + Vector3.up * 1.5f,
                CameraAim.Instance ? CameraAim.Instance.aim : Quaternion.identity);
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> runStats = new() { { "level", 0 }, { "currency", 0 }, { "totalHaul", 0 } };
}

public class TruckScreenText : MonoBehaviour { public Sound chatMessageResultSuccess, newPageSound; }
public class TruckDoor : MonoBehaviour { public Sound doorLoopStart, doorLoopEnd, doorSound; }
public class MineCart : MonoBehaviour { public Sound wheelLoop, railClonk, startSqueakQuick, stopSqueakSlow, impactSoundSmall, buttonPress; }

/// <summary>
/// Generates the run level: one frame after Generate the level's objects exist, and the next
/// frame the game is in its main state.
/// </summary>
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    int frames;
    private void Update()
    {
        if (Generated) { if (GameDirector.instance) GameDirector.instance.currentState = GameDirector.gameState.Main; return; }
        if (++frames < 2) return;
        RunManager.instance.Populate();
        Generated = true;
    }
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Shop, Lobby, MainMenu }
    public static RunManager instance;
    public int levelsCompleted;
    public bool leftRoom;
    /// <summary>The actors whose avatars the room shows beside the local one.</summary>
    public readonly List<int> others = new();
    public int localActor = 1;
    public Vector3 spawn = new(0f, 0f, -4f);

    /// <summary>Starts a run: the managers that outlive a level, then the first level.</summary>
    public static RunManager StartRun()
    {
        var root = new GameObject("Run");
        DontDestroyOnLoad(root);
        instance = root.AddComponent<RunManager>();
        StatsManager.instance = root.AddComponent<StatsManager>();
        MenuManager.instance = root.AddComponent<MenuManager>();
        if (PhotonNetwork.InRoom) instance.Online();
        instance.NewLevel();
        return instance;
    }
    void Online()
    {
        localActor = PhotonNetwork.LocalPlayer.ActorNumber;
        others.AddRange(PhotonNetwork.CurrentRoom.Players.Keys.Where(actor => actor != localActor));
        PhotonNetwork.PlayerEntered += p => { others.Add(p.ActorNumber); if (LevelGenerator.Instance && LevelGenerator.Instance.Generated) Avatar(p.ActorNumber, spawn); };
        PhotonNetwork.PlayerLeft += p =>
        {
            others.Remove(p.ActorNumber);
            var gone = SemiFunc.PlayerGetList().Find(a => !a.IsLocal && a.photonView.OwnerActorNr == p.ActorNumber);
            if (gone) Destroy(gone.gameObject);
        };
        PlayerAvatar.Remote = (avatar, at) => PhotonNetwork.RaiseEvent(at.HasValue ? (byte)201 : (byte)202, at.HasValue ? Mm(at.Value) : Array.Empty<int>(),
            new RaiseEventOptions { TargetActors = new[] { avatar.photonView.OwnerActorNr } }, SendOptions.SendReliable);
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }
    static int[] Mm(Vector3 v) => new[] { Mathf.RoundToInt(v.x * 1000f), Mathf.RoundToInt(v.y * 1000f), Mathf.RoundToInt(v.z * 1000f) };
    static Vector3 At(int[] mm) => new Vector3(mm[0], mm[1], mm[2]) * 0.001f;
    float nextSync;
    /// <summary>Online, the local avatar's position and death go to the other players 20 times a second.</summary>
    private void Update()
    {
        var me = PlayerAvatar.instance;
        if (!PhotonNetwork.InRoom || !me || Time.unscaledTime < nextSync) return;
        nextSync = Time.unscaledTime + 0.05f;
        PhotonNetwork.RaiseEvent(200, Mm(me.transform.position).Append(me.Dead ? 1 : 0).ToArray(),
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }
    /// <summary>200: another avatar's position and death; 201 and 202: Spawn and death of the local avatar; 203: the master's level change.</summary>
    void OnEvent(EventData e)
    {
        var me = PlayerAvatar.instance;
        if (!this || e.CustomData is not int[] d) return;
        if (e.Code == 200 && SemiFunc.PlayerGetList().Find(a => !a.IsLocal && a.photonView.OwnerActorNr == e.Sender) is { } avatar && avatar)
        {
            avatar.transform.position = At(d);
            avatar.Dead = d[3] != 0;
        }
        else if (e.Code == 201 && me) me.Spawn(At(d), Quaternion.identity);
        else if (e.Code == 202 && me) me.PlayerDeath(-1);
        else if (e.Code == 203)
        {
            StatsManager.instance.runStats["currency"] = d[0];
            StatsManager.instance.runStats["totalHaul"] = d[1];
            ChangeLevel(true, false);
        }
    }
    void NewLevel()
    {
        LevelGenerator.Instance = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        var director = new GameObject("Game Director");
        GameDirector.instance = director.AddComponent<GameDirector>();
        GameDirector.instance.MainCamera = new GameObject("Main Camera").AddComponent<Camera>();
        CameraAim.Instance = GameDirector.instance.MainCamera.gameObject.AddComponent<CameraAim>();
    }
    /// <summary>The level's content: the truck, the players, the cart module prefab.</summary>
    internal void Populate()
    {
        var truck = new GameObject("Truck");
        var music = truck.AddComponent<AudioSource>(); music.volume = 0.7f; music.loop = true;
        music.clip = Blank("truck hum", 4f); music.Play();
        truck.AddComponent<TruckScreenText>().chatMessageResultSuccess = Holder("chat success");
        truck.GetComponent<TruckScreenText>().newPageSound = Holder("new page");
        var door = truck.AddComponent<TruckDoor>();
        door.doorLoopStart = Holder("door loop start"); door.doorLoopEnd = Holder("door loop end"); door.doorSound = Holder("door");
        const string module = "Level/Desert/Modules/Module - Desert - E - 3 - Minecart Madness";
        if (!Resources.Load<GameObject>(module))
        {
            var prefab = new GameObject("Module - Desert - E - 3 - Minecart Madness");
            var cart = new GameObject("Mine Cart"); cart.transform.SetParent(prefab.transform, false);
            var c = cart.AddComponent<MineCart>();
            c.wheelLoop = Holder("cart wheel loop"); c.railClonk = Holder("cart rail clonk"); c.startSqueakQuick = Holder("cart start");
            c.stopSqueakSlow = Holder("cart stop"); c.impactSoundSmall = Holder("cart impact"); c.buttonPress = Holder("cart button");
            Resources.Register(module, prefab);
            Resources.Register("PostProcessResources", ScriptableObject.CreateInstance<UnityEngine.Rendering.PostProcessing.PostProcessResources>());
        }
        PlayerAvatar.instance = Avatar(localActor, spawn);
        PlayerController.instance = PlayerAvatar.instance.gameObject.AddComponent<PlayerController>();
        PlayerController.instance.rb = PlayerAvatar.instance.gameObject.AddComponent<Rigidbody>();
        foreach (var actor in others) Avatar(actor, spawn + Vector3.right * actor);
    }
    internal static PlayerAvatar Avatar(int actor, Vector3 at)
    {
        var body = new GameObject("Player " + actor);
        body.transform.position = at;
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.photonView = body.AddComponent<PhotonView>();
        avatar.photonView.OwnerActorNr = actor;
        return avatar;
    }
    static Sound Holder(string name) => new() { Sounds = new[] { Blank(name, 0.6f) } };
    /// <summary>A silent placeholder clip.</summary>
    static AudioClip Blank(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
    public void ChangeLevel(bool completedLevel, bool levelFailed, ChangeLevelType changeLevelType = ChangeLevelType.Normal)
    {
        if (PhotonNetwork.IsMasterClient)
            PhotonNetwork.RaiseEvent(203, new[] { SemiFunc.StatGetRunCurrency(), SemiFunc.StatGetRunTotalHaul() },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        if (completedLevel) levelsCompleted++;
        StatsManager.instance.runStats["level"] = levelsCompleted;
        Engine.Later(() => { Engine.UnloadScene(); NewLevel(); });
    }
    public void LeavePhotonRoom() { leftRoom = true; PhotonNetwork.LeaveRoom(); }
}

public static class SemiFunc
{
    /// <summary>The keys pressed down this frame; the host fills it.</summary>
    public static readonly HashSet<InputKey> Down = new();
    public static bool InputDown(InputKey key) => Down.Contains(key);
    public static List<PlayerAvatar> PlayerGetList() => UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();
    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];
    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;
    public static int StatGetRunTotalHaul() => StatsManager.instance.runStats["totalHaul"];
    public static void StatSetRunTotalHaul(int value) => StatsManager.instance.runStats["totalHaul"] = value;
}
