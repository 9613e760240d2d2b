// Shared set-up: every test builds its own stand-in scene and loads the plug-in the way BepInEx does.
// Harmony patches and the plug-in's statics are process-wide, so all tests run one at a time.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Mirror;
using SourceGolf;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SourceGolf.Tests
{
    public abstract class GameTest : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "sourcegolf-tests", Guid.NewGuid().ToString("N"));
        protected Plugin Plugin;
        /// <summary>Exceptions that reached the player loop (Unity logs and swallows them).</summary>
        readonly System.Collections.Generic.List<string> exceptions = new System.Collections.Generic.List<string>();
        void OnLogged(string message, LogType type) { if (type == LogType.Exception) exceptions.Add(message); }

        protected GameTest()
        {
            GameScene.Reset();
            BepInEx.Logging.Logger.Clear();
            BepInEx.Logging.Logger.WriteToConsole = false;
            PlayerPrefs.DeleteAll();
            Directory.CreateDirectory(Folder);
            Application.persistentDataPath = Folder;
            Debug.logged += OnLogged;
        }

        protected string ConfigPath => Path.Combine(Folder, "config", Plugin.Id + ".cfg");

        /// <summary>Loads the plug-in (Plugin.Awake) as the chainloader does.</summary>
        protected Plugin Load()
        {
            Plugin = Chainloader.Load<Plugin>(new GameObject("BepInEx Manager"), Path.Combine(Folder, "config"));
            return Plugin;
        }

        /// <summary>The driving range with the local player, then the plug-in, then the first frame.</summary>
        protected PlayerInfo Range(Vector3 spawn = default)
        {
            var player = GameScene.CreateDrivingRange(spawn);
            Load();
            GameScene.Frame();
            return player;
        }

        /// <summary>The local player joins another player's server as a client; that player owns an open lobby.</summary>
        protected BEosLobby JoinOwnersLobby(params BEosAttribute[] ownerAttributes)
        {
            GameScene.AddManagers(drivingRange: false);
            GameScene.AddFloor();
            var me = GameScene.CreatePlayer(Vector3.zero, "Me");
            var owner = GameScene.CreatePlayer(new Vector3(3f, 0f, 0f), "Owner");
            Load();
            NetworkClient.Connect(new RemoteServer());
            NetworkClient.Ready();
            NetworkClient.Spawn(owner.gameObject);
            NetworkClient.Spawn(me.gameObject, isLocalPlayer: true);
            BEosLobbyManager.LocalUserId = me.PlayerId.EosProductUserId;
            var lobby = BEosLobbyManager.CreateLobby(owner.PlayerId.EosProductUserId, 0);
            lobby.AddMember(owner.PlayerId.EosProductUserId, ownerAttributes);
            BEosLobbyManager.JoinLobby(lobby, me.PlayerId.EosProductUserId);
            return lobby;
        }

        protected static string[] Log => BepInEx.Logging.Logger.Lines();

        protected static GameControls.GameplayActions Gameplay => PlayerInput.Controls.Gameplay;
        protected static UnityEngine.InputSystem.InputAction Crouch => PlayerInput.Controls.asset.FindAction("Gameplay/CrouchSlide");
        protected static void Tap(UnityEngine.InputSystem.InputAction action, double? time = null) { action.Press(time); action.Release(time); }
        /// <summary>Frames of one physics step each.</summary>
        protected static void Run(int frames) { for (int i = 0; i < frames; i++) GameScene.Frame(0.02f); }

        protected static void Frames(int count) { for (int i = 0; i < count; i++) GameScene.Frame(); }

        public virtual void Dispose()
        {
            if (Plugin) Chainloader.Unload(Plugin);
            GameScene.Reset();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
            Debug.logged -= OnLogged;
            Assert.Empty(exceptions);
        }
    }
}
