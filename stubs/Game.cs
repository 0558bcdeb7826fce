// Stand-in for the game's own assembly: the types and members that src/ names, with plain bodies
// that do the game's part. The methods that the plug-in patches hold the code their patches work on
// and are kept from inlining. GameScenes builds the scenes the code loads, and the assets load with
// the first scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[Serializable]
public class TeamColor { public int team; public Color fill, border, saturated; }
public class TeamColors : ScriptableObject { public TeamColor[] teamColors; }

[Serializable]
public class PlayerColor { public int colorIndex; public Material uiMaterial, playerMaterial; }
public class PlayerColors : ScriptableObject { public PlayerColor[] playerColors; }

[Serializable]
public class NamedSprite { public string name; public Sprite sprite; public GameObject associatedGameObject; }
public class NamedSpriteList : ScriptableObject { public List<NamedSprite> sprites = new List<NamedSprite>(); }

public static class Constants { public static int MAX_PLAYERS = 4; }
public static class GameLobby { public static bool isOnlineGame, isPlayingAReplay; }
public static class GameSession { public static int Round; public static void Init() { Round = 0; } }
public class Settings { private static readonly Settings Instance = new Settings(); public int NumberOfAbilities = 3; public static Settings Get() => Instance; }
public class AudioManager { private static readonly AudioManager Instance = new AudioManager(); public static AudioManager Get() => Instance; public void Play(string sound) { } }
public static class AchievementHandler { private static int[] killsThisFrame = new int[4]; }

public static class SceneBounds
{
    public static Fix Camera_XMin = (Fix)(-40L), Camera_XMax = (Fix)40L, Camera_YMax = (Fix)30L, WaterHeight = (Fix)(-6L);
}

public class AnimateInOutUI : MonoBehaviour
{
    public float startHeight, endHeight, delay;
    public bool horizontalInstead, autoCallAnimateInOnStart;
    public RectTransform[] animatedTransforms;
    private float[] originalHeights;
}

public class CharacterSelectBox : MonoBehaviour
{
    public static bool[] occupiedRectangles = new bool[5];
    public static int[] deviceIds = { -1, -1, -1, -1, -1 };
    public int RectangleIndex;
    public List<GameObject> selectables = new List<GameObject>();
    public GameObject abilityGrid;
}

public class CharacterSelectHandler : MonoBehaviour
{
    public CharacterSelectBox[] characterSelectBoxes;
    public Vector2 center;
    private float[] animateOutDelays;
}

public class WinnerTriangleCanvas : MonoBehaviour
{
    public static bool HasBeenSpawned;
    private void Awake() { HasBeenSpawned = true; DontDestroyOnLoad(gameObject); }
}

public class PlayerAverageCamera : MonoBehaviour
{
    public float MIN_ZOOM = 8f, MAX_ZOOM = 20f, extraZoomRoom = 4f, zoomWeight = 1f, weight = 0.5f, outsideLevelX = 10f, MinHeightAboveFloor = 2f;
    public bool useMinMaxForCameraX = true, UpdateX = true, UpdateY = true;
    public float zoom;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { zoom = MIN_ZOOM; }
}

/// <summary>The scenes of the build, by index, and what each one holds.</summary>
public static class GameScenes
{
    public static readonly string[] Names = { "MainMenu", "CharacterSelect", "winnerTriangle", "Level1", "Level2" };

    /// <summary>Every level of the stand-in has the same four spawn points.</summary>
    public static readonly Vec2[] LevelSpawns = { new Vec2((Fix)(-30L), (Fix)0L), new Vec2((Fix)(-10L), (Fix)0L), new Vec2((Fix)10L, (Fix)0L), new Vec2((Fix)30L, (Fix)0L) };

    public static void Build(string scene)
    {
        if (scene == "MainMenu")
        {
            if (SteamManager.instance == null) UnityEngine.Object.DontDestroyOnLoad(new GameObject("SteamManager", typeof(SteamManager)));
        }
        else if (scene == "CharacterSelect")
        {
            var go = new GameObject("CharacterSelectHandler_online", typeof(CharacterSelectHandler_online));
            var handler = go.GetComponent<CharacterSelectHandler_online>();
            handler.networkPlayerBoxes = Enumerable.Range(0, 5).Select(i => new GameObject("CSBox_online " + i, typeof(RectTransform), typeof(CSBox_online)).GetComponent<CSBox_online>()).ToArray();
            foreach (var box in handler.networkPlayerBoxes) box.transform.parent = go.transform;
        }
        else if (scene == "winnerTriangle")
        {
            new GameObject("WinnerTriangleCanvas", typeof(WinnerTriangleCanvas));
        }
        else
        {
            new GameObject("GameSessionHandler", typeof(GameSessionHandler));
            new GameObject("Main Camera", typeof(PlayerAverageCamera));
        }
    }

    private static bool _assetsLoaded;

    /// <summary>The game's assets: one TeamColors and one PlayerColors asset of four entries, with materials that have a colour.</summary>
    internal static void LoadAssets()
    {
        if (_assetsLoaded) return;
        _assetsLoaded = true;
        var shader = new Shader("Custom/PlayerShader", ("_Color", ShaderPropertyType.Color), ("_Glow", ShaderPropertyType.Float), ("_MainTex", ShaderPropertyType.Texture));
        var teams = ScriptableObject.CreateInstance<TeamColors>();
        teams.name = "TeamColors";
        var players = ScriptableObject.CreateInstance<PlayerColors>();
        players.name = "PlayerColors";
        float[] hues = { 0f, 0.6f, 0.33f, 0.08f };
        teams.teamColors = hues.Select((h, i) => new TeamColor { team = i, fill = Color.HSVToRGB(h, 0.6f, 0.95f), border = Color.HSVToRGB(h, 0.8f, 0.6f), saturated = Color.HSVToRGB(h, 1f, 1f) }).ToArray();
        players.playerColors = hues.Select((h, i) => new PlayerColor { colorIndex = i, uiMaterial = Tinted(shader, "ui_" + i, h), playerMaterial = Tinted(shader, "player_" + i, h) }).ToArray();
    }

    private static Material Tinted(Shader shader, string name, float hue)
    {
        var m = new Material(shader) { name = name };
        m.SetColor("_Color", Color.HSVToRGB(hue, 0.75f, 1f));
        m.SetFloat("_Glow", 0.5f);
        return m;
    }
}

public class PlayerHandler
{
    private static readonly PlayerHandler Instance = new PlayerHandler();
    private List<Player> _players = new List<Player>();
    public static PlayerHandler Get() => Instance;
    public List<Player> PlayerList() => _players;
    public void SetPlayerList(List<Player> players) { _players = players; }
    public int NumberOfPlayers() => _players.Count;
}

public class Player
{
    public int Id, Team;
    public Material Color;
    public bool UsesKeyboardAndMouse, CanUseAbilities, IsLocalPlayer;
    public InputDevice inputDevice;
    public object CustomKeyBinding;
    public List<GameObject> Abilities = new List<GameObject>();
    public List<Sprite> AbilityIcons = new List<Sprite>();
    public SteamId steamId;
    public Vec2 Position;
    /// <summary>The input the network gave this player for the coming tick, if any.</summary>
    public InputPacket? networkInput;

    public Player() { }
    public Player(int id, int team) { Id = id; Team = team; }

    public void OverrideInputWithNetworkInput(InputPacket packet) { networkInput = packet; }
}

public class GameSessionHandler : MonoBehaviour
{
    public static Vec2[] playerSpawns_readonly;
    public Vec2[] teamSpawns;
    public int levelType;
    public Fix teammateSpawnSpacing = (Fix)2L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        teamSpawns = (Vec2[])GameScenes.LevelSpawns.Clone();
        playerSpawns_readonly = teamSpawns;
    }

    private void Start() { SpawnPlayers(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnPlayers()
    {
        var players = PlayerHandler.Get().PlayerList();
        int[] ids = new int[4];
        int[] teams = new int[4];
        for (int i = 0; i < players.Count; i++)
        {
            ids[i] = players[i].Id;
            teams[i] = players[i].Team;
            players[i].Position = teamSpawns[i];
        }
        Console.WriteLine("[game] SpawnPlayers: " + players.Count + " graczy: " + string.Join(" ", players.Select(p => "p" + p.Id + ((Vector2)p.Position).ToString("F1"))));
    }
}

// ---------------------------------------------------------------- online

public struct InputPacket
{
    public byte playerId;
    public uint seqNumber;
    /// <summary>-1 left, 0 still, 1 right.</summary>
    public sbyte moveX;
}

public struct InputPacketQuad { public InputPacket p1, p2, p3, p4; }

public struct Ack { public byte playerId; public uint seqNumber; }

public struct StartRequestPacket
{
    public uint seed;
    public byte nrOfPlayers, nrOfAbilites, currentLevel;
    public ulong p1_id, p2_id, p3_id, p4_id;
    public byte p1_color, p1_team, p1_ability1, p1_ability2, p1_ability3;
    public byte p2_color, p2_team, p2_ability1, p2_ability2, p2_ability3;
    public byte p3_color, p3_team, p3_ability1, p3_ability2, p3_ability3;
    public byte p4_color, p4_team, p4_ability1, p4_ability2, p4_ability3;
}

/// <summary>The 6-byte wire format of inputs, pings and acks: player id or type, sequence number, move.</summary>
public static class NetworkTools
{
    public static byte[] Write(InputPacket p)
    {
        var data = new byte[6];
        data[0] = p.playerId;
        Array.Copy(BitConverter.GetBytes(p.seqNumber), 0, data, 1, 4);
        data[5] = (byte)p.moveX;
        return data;
    }

    public static InputPacket ReadInput(byte[] data) =>
        new InputPacket { playerId = data[0], seqNumber = BitConverter.ToUInt32(data, 1), moveX = (sbyte)data[5] };

    public static Ack ReadAck(byte[] data, ref byte[] uintBytes)
    {
        if (uintBytes == null || uintBytes.Length < 4) uintBytes = new byte[4];
        Array.Copy(data, 1, uintBytes, 0, 4);
        return new Ack { playerId = data[0], seqNumber = BitConverter.ToUInt32(uintBytes, 0) };
    }
}

public class SteamConnection
{
    public SteamId id;
    public Connection connection;
    public int lobby_color;
    public byte lobby_team, lobby_ability1, lobby_ability2, lobby_ability3;
    public uint pingSeq, lastAckSeq;
    public float pingSentAt, ping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPing()
    {
        InputPacket pingPacket = default;
        pingPacket.playerId = 5;
        pingPacket.seqNumber = ++pingSeq;
        pingSentAt = Time.timeSinceLevelLoad;
        connection.SendMessage(NetworkTools.Write(pingPacket));
    }

    public void ReceiveAck(Ack ack, float time)
    {
        lastAckSeq = ack.seqNumber;
        if (ack.seqNumber == pingSeq) ping = time - pingSentAt;
    }
}

public class SteamSocket : SocketManager
{
    private readonly byte[] _buffer = new byte[2048];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel)
    {
        System.Runtime.InteropServices.Marshal.Copy(data, _buffer, 0, size);
        Host host = SteamManager.networkClientHandle;
        if (size == 6 && host != null && host.hasBeenInitialized) host.ReadPacket(_buffer, size);
    }
}

public class Client
{
    public int PlayerId;
    public SteamConnection connection;
    /// <summary>Checked inputs, in sequence order.</summary>
    public Queue<InputPacket> inputHistory = new Queue<InputPacket>();
    internal readonly Queue<InputPacket> received = new Queue<InputPacket>();
    private uint _lastSeq;

    public Client(int playerId, SteamConnection connection) { PlayerId = playerId; this.connection = connection; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessNetworkPackets()
    {
        while (received.Count > 0)
        {
            var p = received.Dequeue();
            if (p.seqNumber <= _lastSeq) continue;
            _lastSeq = p.seqNumber;
            inputHistory.Enqueue(p);
            if (inputHistory.Count > 32) inputHistory.Dequeue();
        }
    }
}

public class Host
{
    public bool hasBeenInitialized;
    internal int localPlayerId;
    internal Queue<InputPacket> sentPacketHistory = new Queue<InputPacket>();
    internal InputPacketQuad previousInputQuad;
    private List<Client> _clients = new List<Client>();
    private uint _seq;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(List<Client> clients, int localPlayerId, int currentLevel, int startFrameBuffer, bool checkForDesyncs)
    {
        _clients = clients;
        this.localPlayerId = localPlayerId;
        sentPacketHistory.Clear();
        _seq = 0;
        hasBeenInitialized = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReadPacket(byte[] data, int size)
    {
        var p = NetworkTools.ReadInput(data);
        foreach (var c in _clients) if (c.PlayerId == p.playerId) c.received.Enqueue(p);
    }

    /// <summary>Takes this client's input for the next sequence number and sends it to every connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLocalInputHistory()
    {
        var p = new InputPacket { playerId = (byte)localPlayerId, seqNumber = ++_seq, moveX = Updater.KeyboardMove() };
        sentPacketHistory.Enqueue(p);
        if (sentPacketHistory.Count > 32) sentPacketHistory.Dequeue();
        var data = NetworkTools.Write(p);
        foreach (var c in _clients) c.connection.connection.SendMessage(data);
    }

    /// <summary>One network step a frame: own input, received inputs, and the quad of players 1 to 4 for this sequence number.</summary>
    internal void Step()
    {
        UpdateLocalInputHistory();
        foreach (var c in _clients) c.ProcessNetworkPackets();
        var quad = new InputPacketQuad { p1 = InputOf(1), p2 = InputOf(2), p3 = InputOf(3), p4 = InputOf(4) };
        previousInputQuad = quad;
    }

    private InputPacket InputOf(int id)
    {
        var history = id == localPlayerId ? sentPacketHistory : _clients.FirstOrDefault(c => c.PlayerId == id)?.inputHistory;
        return history == null ? default : history.FirstOrDefault(p => p.seqNumber == _seq);
    }

    internal InputPacket QuadInput(int id) =>
        id == 1 ? previousInputQuad.p1 : id == 2 ? previousInputQuad.p2 : id == 3 ? previousInputQuad.p3 : previousInputQuad.p4;
}

public static class Updater
{
    /// <summary>Player speed in units a second, and the simulation's fixed step.</summary>
    private static readonly Fix Speed = (Fix)10L, Step = (Fix)(1f / 60f);
    public static uint Seed;
    public static int Frame;

    public static void ReInit() { Frame = 0; }
    public static void InitSeed(uint seed) { Seed = seed; }

    internal static sbyte KeyboardMove()
    {
        var kb = Keyboard.current;
        return (sbyte)((kb.IsPressed(Key.D) ? 1 : 0) - (kb.IsPressed(Key.A) ? 1 : 0));
    }

    /// <summary>One fixed step: online, players 1 to 4 take their input from the host's quad; keyboard players read the keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TickSimulation()
    {
        Frame++;
        Host host = SteamManager.networkClientHandle;
        bool online = GameLobby.isOnlineGame && host != null && host.hasBeenInitialized;
        foreach (var p in PlayerHandler.Get().PlayerList())
        {
            if (online && p.Id <= 4) p.OverrideInputWithNetworkInput(host.QuadInput(p.Id));
            int move = p.networkInput.HasValue ? p.networkInput.Value.moveX : p.UsesKeyboardAndMouse ? KeyboardMove() : 0;
            p.Position.x = p.Position.x + (Fix)(long)move * Speed * Step;
            p.networkInput = null;
        }
    }
}

public class CSBox_online : MonoBehaviour
{
    public List<int> teamChoices = new List<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        teamChoices.Clear();
        for (int team = 0; team < 4; team++) teamChoices.Add(team);
    }
}

public class PlayerInit
{
    public InputDevice inputDevice;
    public bool usesKeyboardMouse;
    public object keybindOverride;
    public byte color, team, ability1 = 1, ability2 = 2, ability3 = 3;
}

public class CharacterSelectHandler_online : MonoBehaviour
{
    public static bool hasMods, startButtonAvailable;
    public static PlayerInit localPlayerInit = new PlayerInit { inputDevice = Keyboard.current, usesKeyboardMouse = true };
    private static CharacterSelectHandler_online selfRef;
    public PlayerColors playerColors;
    public CharacterSelectBox characterSelectBox;
    public CSBox_online[] networkPlayerBoxes = new CSBox_online[0];
    public Image[] loadingCircles = new Image[0];
    public List<int> teamsShown = new List<int>();

    private void Awake()
    {
        selfRef = this;
        playerColors = Resources.FindObjectsOfTypeAll<PlayerColors>().FirstOrDefault();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        CheckForMods();
        for (int team = 0; team < 4; team++) teamsShown.Add(team);
        foreach (var box in networkPlayerBoxes) box.Init();
        Console.WriteLine("[game] wybór drużyny online: " + teamsShown.Count + " drużyn, w polu gracza " + networkPlayerBoxes.FirstOrDefault()?.teamChoices.Count);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForMods() { hasMods = false; }

    /// <summary>The game's start for up to four players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ForceStartGame(PlayerColors pcs)
    {
        var sp = SteamManager.startParameters;
        var players = new List<Player>();
        ulong[] ids = { sp.p1_id, sp.p2_id, sp.p3_id, sp.p4_id };
        for (int i = 0; i < 4 && i < sp.nrOfPlayers; i++)
            players.Add(new Player(i + 1, i) { steamId = ids[i], Color = pcs?.playerColors?[i].playerMaterial, IsLocalPlayer = ids[i] == SteamClient.SteamId });
        PlayerHandler.Get().SetPlayerList(players);
        SteamManager.instance.StartHostedGame();
        SceneManager.LoadScene("Level1");
    }
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public static Host networkClientHandle;
    public static StartRequestPacket startParameters;
    public NamedSpriteList abilityIcons;
    public Lobby currentLobby;
    public List<SteamConnection> connectedPlayers = new List<SteamConnection>();
    public Host networkClient = new Host();
    public int startFrameBuffer = 2;
    public bool checkForDesyncs;

    private void Awake()
    {
        instance = this;
        GameScenes.LoadAssets();
        abilityIcons = ScriptableObject.CreateInstance<NamedSpriteList>();
        foreach (var ability in new[] { "none", "dash", "grapple", "rock", "bow", "blink" })
        {
            var prefab = new GameObject(ability);
            DontDestroyOnLoad(prefab);
            abilityIcons.sprites.Add(new NamedSprite { name = ability, sprite = new Sprite { name = ability + "_icon" }, associatedGameObject = prefab });
        }
        SteamMatchmaking.OnLobbyEntered += OnLobbyEnteredCallback;
        SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoinedCallback;
    }

    private void Update()
    {
        if (GameLobby.isOnlineGame && networkClient.hasBeenInitialized) networkClient.Step();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLobbyEnteredCallback(Lobby lobby) { currentLobby = lobby; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLobbyMemberJoinedCallback(Lobby lobby, Friend friend) { }

    /// <summary>Fills the start request: the host in slot 1 and the first three connections after it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HostGame()
    {
        var me = CharacterSelectHandler_online.localPlayerInit;
        var sp = new StartRequestPacket { seed = 1234, nrOfPlayers = (byte)(1 + connectedPlayers.Count), nrOfAbilites = 3, p1_id = SteamClient.SteamId };
        sp.p1_color = me.color; sp.p1_team = me.team; sp.p1_ability1 = me.ability1; sp.p1_ability2 = me.ability2; sp.p1_ability3 = me.ability3;
        var c = connectedPlayers;
        if (c.Count > 0) { sp.p2_id = c[0].id; sp.p2_color = (byte)c[0].lobby_color; sp.p2_team = c[0].lobby_team; sp.p2_ability1 = c[0].lobby_ability1; sp.p2_ability2 = c[0].lobby_ability2; sp.p2_ability3 = c[0].lobby_ability3; }
        if (c.Count > 1) { sp.p3_id = c[1].id; sp.p3_color = (byte)c[1].lobby_color; sp.p3_team = c[1].lobby_team; sp.p3_ability1 = c[1].lobby_ability1; sp.p3_ability2 = c[1].lobby_ability2; sp.p3_ability3 = c[1].lobby_ability3; }
        if (c.Count > 2) { sp.p4_id = c[2].id; sp.p4_color = (byte)c[2].lobby_color; sp.p4_team = c[2].lobby_team; sp.p4_ability1 = c[2].lobby_ability1; sp.p4_ability2 = c[2].lobby_ability2; sp.p4_ability3 = c[2].lobby_ability3; }
        startParameters = sp;
        CharacterSelectHandler_online.ForceStartGame(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HostNextLevel()
    {
        ForceLoadNextLevel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceLoadNextLevel()
    {
        startParameters.currentLevel++;
        SceneManager.LoadScene("Level" + (startParameters.currentLevel % 2 + 1));
    }

    public void StartHostedGame()
    {
        GameLobby.isOnlineGame = true;
        InitNetworkClient();
    }

    /// <summary>The game's clients for players 2 to 4.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitNetworkClient()
    {
        var sp = startParameters;
        ulong[] ids = { sp.p1_id, sp.p2_id, sp.p3_id, sp.p4_id };
        var clients = connectedPlayers.Where(c => Array.IndexOf(ids, c.id.Value) > 0).Select(c => new Client(Array.IndexOf(ids, c.id.Value) + 1, c)).ToList();
        networkClient.Init(clients, Array.IndexOf(ids, SteamClient.SteamId.Value) + 1, sp.currentLevel, startFrameBuffer, checkForDesyncs);
        networkClientHandle = networkClient;
    }
}
