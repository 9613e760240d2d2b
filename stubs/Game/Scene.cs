// Stand-in scene building for the game: ground, managers, camera, an offline driving-range host and its players.
using System.Collections.Generic;
using System.Linq;
using Epic.OnlineServices;
using Mirror;
using UnityEngine;

public static class GameScene
{
    static PlayerInfo pendingLocal;

    public static PlayerInfo LocalPlayer { get; private set; }
    public static OrbitCameraModule Orbit { get; private set; }
    public static FirstPersonCameraModule FirstPerson { get; private set; }

    // Forgets every object, registry, clock and network state, so a new scene starts clean.
    public static void Reset()
    {
        NetworkClient.Shutdown();
        NetworkServer.Shutdown();
        foreach (var go in Object.FindObjectsOfType<GameObject>(true))
            if (go && go.transform.parent == null) Object.DestroyImmediate(go);
        PlayerLoop.Clear();
        Physics.ResetWorld();
        Time.Reset();
        GameManager.Reset();
        CameraModuleController.Clear();
        TerrainManager.Clear();
        TerrainManager.Settings = new TerrainSettings();
        PhysicsManager.TerrainAdditionPerColliderId.Clear();
        MatchSetupRules.Reset();
        BEosLobbyManager.Reset();
        FMODUnity.RuntimeManager.Played.Clear();
        VfxPersistentData.Clear();
        TextChatManager.SentMessages.Clear();
        CourseManager.MatchState = MatchState.None;
        CourseManager.PlayerStates.Clear();
        MatchEndCountdown.DisplayedTime = -1;
        RadialMenu.IsVisible = false;
        GameSettings.All.General.MuteTextChat = GameSettings.All.General.InvertMouseY = false;
        BNetworkManager.IsChangingSceneOrShuttingDown = BNetworkManager.CurrentlyPlayingOffline = false;
        BNetworkManager.LobbyMode = LobbyMode.Public;
        pendingLocal = LocalPlayer = null;
        Orbit = null; FirstPerson = null;
    }

    // The offline driving range: managers, camera, a flat floor at y = 0 and the local player at spawn.
    // The player joins the host on the first Step or Frame (or StartHost), after the plug-in has loaded.
    public static PlayerInfo CreateDrivingRange(Vector3 spawn = default)
    {
        AddManagers(drivingRange: true);
        AddFloor();
        var player = CreatePlayer(spawn, "Local Player");
        AddCameraModules(player.transform);
        pendingLocal = LocalPlayer = player;
        return player;
    }

    public static BoxCollider AddBox(Vector3 center, Vector3 size, TerrainLayer? layer = null, string name = "Box")
    {
        var go = new GameObject(name) { layer = LayerSettings.DefaultLayer };
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.hasModifiableContacts = true;
        if (layer.HasValue) TerrainManager.SetLayer(box, layer.Value);
        return box;
    }

    public static BoxCollider AddFloor(float y = 0f, float halfSize = 200f, TerrainLayer? layer = null) =>
        AddBox(new Vector3(0f, y - 0.5f, 0f), new Vector3(2f * halfSize, 1f, 2f * halfSize), layer, "Floor");

    public static TerrainCollider AddTerrain(Vector3 origin, TerrainData data, TerrainLayer layer = TerrainLayer.Grass)
    {
        var go = new GameObject("Terrain") { layer = LayerSettings.TerrainLayerIndex };
        go.transform.position = origin;
        go.AddComponent<Terrain>().terrainData = data;
        var collider = go.AddComponent<TerrainCollider>();
        collider.terrainData = data;
        collider.hasModifiableContacts = true;
        TerrainManager.SetLayer(collider, layer);
        return collider;
    }

    // GameManager, PhysicsManager, InfoFeed, the range (or course) manager, text chat and the main camera.
    public static GameObject AddManagers(bool drivingRange = true)
    {
        var go = new GameObject("Game Managers");
        go.AddComponent<GameManager>();
        go.AddComponent<PhysicsManager>();
        go.AddComponent<InfoFeed>();
        if (drivingRange) go.AddComponent<DrivingRangeManager>();
        var network = new GameObject("Network Managers");
        network.AddComponent<NetworkIdentity>();
        network.AddComponent<TextChatManager>();
        if (!drivingRange) network.AddComponent<CourseManager>();
        GameManager.Camera = new GameObject("Main Camera").AddComponent<Camera>();
        AddAnimationSet();
        return go;
    }

    public static void AddCameraModules(Transform subject)
    {
        Orbit = new OrbitCameraModule { Subject = subject };
        FirstPerson = new FirstPersonCameraModule { Viewer = subject };
        CameraModuleController.Register(Orbit);
        CameraModuleController.Register(FirstPerson);
    }

    // A player: body, upright/diving/hittable capsules, a small skeleton under an animator, and the player components.
    public static PlayerInfo CreatePlayer(Vector3 position, string name = "Player")
    {
        var go = new GameObject(name) { layer = LayerSettings.PlayerLayer };
        go.transform.position = position;
        var body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.freezeRotation = true;
        body.mass = 70f;
        var frictionless = new PhysicsMaterial("Player") { staticFriction = 0f, dynamicFriction = 0f, frictionCombine = PhysicsMaterialCombine.Minimum };
        var upright = AddCapsule(go.transform, "Upright Collider", new Vector3(0f, 1f, 0f), 2f, 0.4f, 1, LayerSettings.PlayerLayer);
        var diving = AddCapsule(go.transform, "Diving Collider", new Vector3(0f, 0.35f, 0.1f), 1.6f, 0.35f, 2, LayerSettings.PlayerLayer);
        var hittable = AddCapsule(go.transform, "Hittable Collider", new Vector3(0f, 1f, 0f), 2.1f, 0.5f, 1, LayerSettings.HittableLayer);
        upright.sharedMaterial = diving.sharedMaterial = frictionless;
        diving.enabled = false;
        hittable.isTrigger = true;

        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        var animator = model.AddComponent<Animator>();
        animator.runtimeAnimatorController = baseController;
        var root = Bone("Root", model.transform, Vector3.zero);
        var hip = Bone("Hip", root, new Vector3(0f, 1f, 0f));
        var spine = Bone("Spine1", hip, new Vector3(0f, 0.2f, 0f));
        var chest = Bone("Chest", spine, new Vector3(0f, 0.3f, 0f));
        var head = Bone("Head", chest, new Vector3(0f, 0.35f, 0f));
        var toes = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            string side = i == 0 ? "L" : "R";
            float x = i == 0 ? -1f : 1f;
            var upper = Bone(side + "_UpperArm", chest, new Vector3(0.2f * x, 0.25f, 0f));
            var fore = Bone(side + "_Forearm", upper, new Vector3(0.05f * x, -0.3f, 0f));
            Bone(side + "_Wrist", fore, new Vector3(0f, -0.28f, 0f));
            var thigh = Bone(side + "_Thigh", hip, new Vector3(0.1f * x, -0.05f, 0f));
            var calf = Bone(side + "_Calf", thigh, new Vector3(0f, -0.45f, 0f));
            var foot = Bone(side + "_Foot", calf, new Vector3(0f, -0.45f, 0f));
            toes[i] = Bone(side + "_Toe", foot, new Vector3(0f, -0.05f, 0.15f));
        }

        go.AddComponent<NetworkIdentity>();
        var info = go.AddComponent<PlayerInfo>();
        info.BonesParent = root; info.HipBone = hip; info.Spine1Bone = spine; info.ChestBone = chest; info.HeadBone = head;
        info.LeftToeBone = toes[0]; info.RightToeBone = toes[1];
        var id = go.AddComponent<PlayerId>();
        id.PlayerName = name;
        id.Guid = (ulong)info.GetInstanceID();
        id.EosProductUserId = ProductUserId.FromString("user-" + info.GetInstanceID());
        go.AddComponent<Hittable>();
        go.AddComponent<PlayerSpectator>();
        go.AddComponent<Entity>();
        go.AddComponent<PlayerGolfer>();
        go.AddComponent<PlayerMovement>().SetColliders(upright, diving, hittable);
        go.AddComponent<PlayerInventory>();
        go.AddComponent<PlayerInput>();
        go.AddComponent<PlayerAudio>();
        go.AddComponent<PlayerAnimatorIo>();
        return info;
    }

    // Starts the offline host if needed, spawns the network managers and makes the player the host's local player
    // (and its user the lobby service's local user).
    public static void StartHost(PlayerInfo local)
    {
        BEosLobbyManager.LocalUserId = local.PlayerId.EosProductUserId;
        BNetworkManager.CurrentlyPlayingOffline = true;
        if (!NetworkServer.active) NetworkServer.Listen();
        if (!NetworkClient.active) NetworkClient.ConnectHost();
        NetworkClient.Ready();
        foreach (var identity in Object.FindObjectsOfType<NetworkIdentity>())
            if (identity.netId == 0 && !identity.GetComponent<PlayerInfo>()) NetworkServer.Spawn(identity.gameObject);
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, local.gameObject);
        if (pendingLocal == local) pendingLocal = null;
    }

    // A player of another client joined to the running host; returns the player and the client that plays it.
    public static PlayerInfo AddRemotePlayer(Vector3 position, string name, out RemotePeer peer)
    {
        BNetworkManager.CurrentlyPlayingOffline = false;
        peer = NetworkServer.AddRemoteClient(name);
        peer.Ready();
        var info = CreatePlayer(position, name);
        info.Rigidbody.isKinematic = true;
        NetworkServer.AddPlayerForConnection(peer.Connection, info.gameObject);
        GameManager.AddRemotePlayer(info, peer.Connection.connectionId);
        return info;
    }

    // One physics step as the game runs it: every FixedUpdate (players first as they were created), then Physics.Simulate.
    public static void Step()
    {
        StartPending();
        PlayerLoop.FixedStep();
    }

    public static void Steps(int count) { for (int i = 0; i < count; i++) Step(); }

    // One frame: the fixed steps that fall due, then Update and LateUpdate.
    public static void Frame(float seconds = 1f / 60f)
    {
        StartPending();
        PlayerLoop.Frame(seconds);
    }

    static void StartPending()
    {
        if (pendingLocal) StartHost(pendingLocal);
        pendingLocal = null;
    }

    static CapsuleCollider AddCapsule(Transform parent, string name, Vector3 center, float height, float radius, int direction, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = center; capsule.height = height; capsule.radius = radius; capsule.direction = direction;
        capsule.hasModifiableContacts = true;
        return capsule;
    }

    static Transform Bone(string name, Transform parent, Vector3 localPosition)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = localPosition;
        return bone;
    }

    static RuntimeAnimatorController baseController;

    // The player's animation clips, the smoke-bomb sneak overrides and the backflip item's override.
    static void AddAnimationSet()
    {
        var clips = new Dictionary<string, AnimationClip>();
        // Assigns the clip's length in its initializer, which this stub allows; in Unity,
        // AnimationClip.length is read-only and comes from the clip's keyframes.
        AnimationClip Clip(string name) => clips.TryGetValue(name, out var c) ? c : clips[name] = new AnimationClip { name = name, length = 1f };
        baseController = new RuntimeAnimatorController { name = "Player" };
        // Sets the controller's clip list directly in this stub; in Unity,
        // RuntimeAnimatorController.animationClips is read-only and lists the clips used by an
        // authored controller.
        baseController.animationClips = new[] { "Player_Idle", "Player_Walk_Forward", "Player_Run_Forward", "Player_Strafe_Left", "Player_Strafe_Right",
            "Player_Jump_Forward_L_Foot", "Player_Fall_Loop", "Player_Land_Stationary", "Player_Dive_Start", "Player_Dive_Prone_Cycle", "Player_Swing" }
            .Select(Clip).ToArray();
        // The state paths are a list that exists only in this stub; Unity's
        // RuntimeAnimatorController has no such member.
        baseController.statePaths = new List<string> { "Base Layer.Grounded.Locomotion", "Base Layer.Grounded.Land",
            "Base Layer.In air.Jump.Left foot jump", "Base Layer.In air.Fall", "Base Layer.Dive.Start", "Base Layer.Dive.Prone" };
        var sneak = new AnimatorOverrideController(baseController) { name = "Smoke Bomb Sneak" };
        sneak["Player_Idle"] = Clip("Player_Smoke_Bomb_Sneak_Idle");
        sneak["Player_Walk_Forward"] = Clip("Player_Smoke_Bomb_Sneak_Walk");
        sneak["Player_Run_Forward"] = Clip("Player_Smoke_Bomb_Sneak_Run");
        sneak["Player_Fall_Loop"] = Clip("Player_Smoke_Bomb_Sneak_Jump_Stationary");
        sneak["Player_Land_Stationary"] = Clip("Player_Smoke_Bomb_Sneak_Land_Stationary");
        GameManager.ItemSettings.SmokeBombInvisibilityAnimatorController = sneak;
        var flip = new AnimatorOverrideController(baseController) { name = "Backflip" };
        flip["Player_Jump_Forward_L_Foot"] = Clip("Player_Spring_Boots_Jump_Forward_L_Foot");
        var backflip = ScriptableObject.CreateInstance<ItemData>();
        backflip.Type = ItemType.Backflip_01;
        backflip.AnimatorOverrideController = flip;
        GameManager.AllItems.Items.Add(backflip);
    }
}
