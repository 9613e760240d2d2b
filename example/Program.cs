// The start: does what BepInEx and the game do and no more. It builds an offline driving range in the
// stand-in game (a flat hilltop that falls away on every side, the local player, the camera), lets the
// stand-in BepInEx loader create the plug-in, then runs frames while holding a short script of inputs,
// and prints what the plug-in logs and, every half second, the player's state and the speedometer.
// With "lobby" it hosts a public lobby instead, with a member that runs the plug-in and one that does
// not, and prints the lobby chat and who stays connected.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using SourceGolf;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Epic.OnlineServices.Lobby;

static class Program
{
    static void Main(string[] args)
    {
        bool lobby = args.Contains("lobby");
        string folder = Path.GetFullPath(args.FirstOrDefault(a => a != "lobby")
            ?? Path.Combine(AppContext.BaseDirectory, "run", DateTime.Now.ToString("yyyyMMdd-HHmmss")));
        Application.persistentDataPath = folder;
        BepInEx.Logging.Logger.WriteToConsole = false;
        BepInEx.Logging.Logger.Logged += entry => Console.WriteLine($"[{entry.Level}] {entry.Message}");

        if (lobby) { Lobby(folder); return; }
        GameScene.CreateDrivingRange(new Vector3(0f, 6f, 0f));
        GameScene.AddTerrain(new Vector3(-60f, 0f, -60f), Hill(), TerrainLayer.Grass);
        Chainloader.Load<Plugin>(new GameObject("BepInEx Manager"), Path.Combine(folder, "config"));
        GameScene.Frame();

        PlayerInfo player = GameScene.LocalPlayer;
        PlayerMovement movement = player.Movement;
        GameControls controls = PlayerInput.Controls;
        InputAction move = controls.Gameplay.Move, jump = controls.Gameplay.Jump, dive = controls.Gameplay.Dive;
        InputAction crouch = controls.asset.FindAction("Gameplay/CrouchSlide");
        InputAction boots = controls.asset.FindAction("Gameplay/Use Spring Boots");
        InputAction freeLook = controls.asset.FindAction("Gameplay/Free Look (Hold)");
        // A low box beside the hill: 1.4 m of room under it, enough for a crouch and not for standing.
        GameScene.AddBox(new Vector3(40f, 1.6f, 6f), new Vector3(4f, 0.4f, 4f), name: "Low Box");
        void Tap(InputAction action) { action.Press(); action.Release(); }
        bool turning = false;
        bool Grounded() => movement.IsGrounded;
        // Each step waits for its delay after the one before and for its condition.
        var script = new (float delay, Func<bool> ready, string what, Action act)[]
        {
            (0f, Grounded, "run forward", () => move.SetValue(new Vector2(0f, 1f))),
            (1.5f, Grounded, "jump, and strafe while the view turns right", () => { Tap(jump); turning = true; }),
            (0.1f, Grounded, "jump again on landing", () => Tap(jump)),
            (0.1f, Grounded, null, () => turning = false),
            (0f, () => Grounded() && player.transform.position.y < 5.5f, "crouch on the slope", () => crouch.Press()),
            (0.5f, () => CrouchSlide.Mode(movement) != Stance.Sliding, "stand up", () => crouch.Release()),
            (0.5f, Grounded, "jump", () => Tap(jump)),
            (0.3f, null, "double jump", () => Tap(jump)),
            (0.2f, null, "third jump", () => Tap(jump)),
            (0.1f, Grounded, "jump, then tap crouch twice", () => Tap(jump)),
            (0.3f, null, null, () => Tap(crouch)),
            (0.1f, null, null, () => Tap(crouch)),
            (0.5f, Grounded, "dive while the view turns left", () => { Tap(dive); turning = true; }),
            (0.1f, Grounded, "spring boots from their key", () =>
            {
                turning = false;
                player.Inventory.AddItem(ItemType.SpringBoots);
                Tap(boots);
            }),
            (0.5f, Grounded, "hold free look while the view turns right", () => { freeLook.Press(); turning = true; }),
            (1f, null, "let go of free look", () => { freeLook.Release(); turning = false; }),
            (0.5f, Grounded, "crouch-walk under a low box", () =>
            {
                movement.Teleport(new Vector3(40f, 0f, 0f), Quaternion.identity);
                GameScene.Orbit.SetYaw(0f);
                crouch.Press();
            }),
            (1.6f, null, "let go of crouch under the box", () => crouch.Release()),
            (2f, null, "place a golf cart on the move", () =>
            {
                player.Inventory.Equip(player.Inventory.AddItem(ItemType.GolfCart));
                Tap(controls.Gameplay.UseItem);
            }),
            (1f, null, "let go", () => move.SetValue(Vector2.zero)),
        };
        const float frame = 1f / 60f;
        float now = 0f, last = 0f;
        for (int next = 0, i = 0; (next < script.Length || now < last + 1f) && now < 60f; i++)
        {
            if (next < script.Length && now >= last + script[next].delay && (script[next].ready?.Invoke() ?? true))
            {
                if (script[next].what != null) Console.WriteLine($"-- {now:0.00}s: {script[next].what}");
                script[next++].act();
                last = now;
                Print(now, player);
            }
            if (turning && (!movement.IsGrounded || freeLook.IsPressed()))
            {
                // The view turns 90 degrees a second, as a mouse would, through the camera module's Rotate.
                float degrees = 90f * frame * (movement.DivingState == DivingState.NotDiving ? 1f : -1f);
                GameScene.Orbit.Rotate(new Vector2(degrees / GameScene.Orbit.AxisSensitivity, 0f));
            }
            GameScene.Frame(frame);
            now += frame;
            if (i % 30 == 29) Print(now, player);
        }
        Chainloader.Unload(Chainloader.PluginInfos.Values.First().Instance);
        Console.WriteLine("Unloaded.");
    }

    static void Lobby(string folder)
    {
        // Settings made for the run: warnings on and a short grace time.
        Directory.CreateDirectory(Path.Combine(folder, "config"));
        File.WriteAllText(Path.Combine(folder, "config", Plugin.Id + ".cfg"),
            "[Profile]\nInitializedVersion = 1.3.2\n[PublicLobby]\nSendMismatchWarning = true\nDisconnectSeconds = 8\n");
        GameScene.CreateDrivingRange();
        Chainloader.Load<Plugin>(new GameObject("BepInEx Manager"), Path.Combine(folder, "config"));
        GameScene.Frame();
        BEosLobby lobby = BEosLobbyManager.CreateLobby(BEosLobbyManager.LocalUserId, 0);
        PlayerInfo friend = GameScene.AddRemotePlayer(new Vector3(2f, 0f, 0f), "Friend", out var friendPeer);
        lobby.AddMember(friend.PlayerId.EosProductUserId,
            new BEosAttribute(SessionRules.MemberKey, SessionRules.MemberVersion, LobbyAttributeVisibility.Public));
        PlayerInfo visitor = GameScene.AddRemotePlayer(new Vector3(-2f, 0f, 0f), "Visitor", out var visitorPeer);
        lobby.AddMember(visitor.PlayerId.EosProductUserId);
        int said = 0;
        for (int second = 0; second <= 10; second++)
        {
            if (second == 2) friendPeer.Send(new GolferStanceMessage { Player = friend.netId, Mode = Stance.Crouched });
            for (int i = 0; i < 60; i++) GameScene.Frame(1f / 60f);
            for (; said < TextChatManager.SentMessages.Count; said++) Console.WriteLine("   chat: " + TextChatManager.SentMessages[said]);
            Console.WriteLine($"{second + 1,2}s  movement {(Plugin.MovementEnabled ? "on" : "off")}  friend {(friendPeer.IsConnected ? "connected" : "gone")} {CrouchSlide.Mode(friend.Movement)}  visitor {(visitorPeer.IsConnected ? "connected" : "disconnected")}");
        }
        Chainloader.Unload(Chainloader.PluginInfos.Values.First().Instance);
    }

    static void Print(float time, PlayerInfo player)
    {
        // In a cart, the cart's motion.
        Vector3 v = player.ActiveGolfCartSeat.IsValid() ? player.ActiveGolfCartSeat.cart.Velocity : player.Rigidbody.linearVelocity;
        var text = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault()?.text ?? "";
        Console.WriteLine(FormattableString.Invariant(
            $"{time,5:0.00}s  speed {new Vector2(v.x, v.z).magnitude,5:0.00}  heading {Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg,4:0}  view {GameScene.Orbit.Yaw,3:0}  vy {v.y,6:0.00}  y {player.transform.position.y,5:0.00}  {(player.Movement.IsGrounded ? "grounded" : "airborne")}  {CrouchSlide.Mode(player.Movement),-8}  {(player.ActiveGolfCartSeat.IsValid() ? "in cart" : player.Movement.DivingState.ToString()),-8}  speedometer \"{text.Replace("\n", " | ")}\""));
    }

    // A hilltop 6 m high and 24 m across, falling to the range floor over 20 m on every side.
    static TerrainData Hill()
    {
        const int resolution = 121;
        var data = new TerrainData { heightmapResolution = resolution, size = new Vector3(120f, 6f, 120f) };
        var heights = new float[resolution, resolution];
        for (int z = 0; z < resolution; z++)
            for (int x = 0; x < resolution; x++)
            {
                float r = new Vector2(x - 60f, z - 60f).magnitude;
                heights[z, x] = Mathf.Clamp01((32f - r) / 20f);
            }
        data.SetHeights(0, 0, heights);
        return data;
    }
}
