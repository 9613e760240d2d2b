// Stand-in for Mirror: an in-process server and clients (host mode, remote peers), message handlers, NetworkIdentity and NetworkBehaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public static class Channels { public const int Reliable = 0, Unreliable = 1; }

    /// <summary>Message handlers by message type. Messages are structs passed by value, so a receiver gets its own copy.</summary>
    public sealed class MessageHandlers
    {
        readonly Dictionary<Type, Action<NetworkConnection, object>> table = new Dictionary<Type, Action<NetworkConnection, object>>();
        public void Register<T>(Action<NetworkConnection, T> handler) where T : struct, NetworkMessage
            => table[typeof(T)] = (c, m) => handler(c, (T)m);
        public bool Unregister<T>() where T : struct, NetworkMessage => table.Remove(typeof(T));
        public bool Has<T>() where T : struct, NetworkMessage => table.ContainsKey(typeof(T));
        public bool Has(Type t) => table.ContainsKey(t);
        public int Count => table.Count;
        public void Clear() => table.Clear();

        /// <summary>Runs the handler for the message's type; an exception in a handler is logged, as the receiving side would.</summary>
        internal bool Dispatch(NetworkConnection from, object message, string where)
        {
            if (!table.TryGetValue(message.GetType(), out var h))
            {
                Debug.LogWarning(where + ": no handler for " + message.GetType().Name);
                return false;
            }
            try { h(from, message); }
            catch (Exception e) { Debug.LogException(e); }
            return true;
        }
    }

    internal interface IClientEnd { bool Receive(object message); void Dropped(); }
    internal interface IServerEnd { bool Receive(NetworkConnectionToClient from, object message); void SetReady(NetworkConnectionToClient conn); void Drop(NetworkConnectionToClient conn); }

    public abstract class NetworkConnection
    {
        public int connectionId { get; protected set; }
        public bool isReady { get; set; }
        public NetworkIdentity identity { get; set; }
        public bool isConnected { get; internal set; } = true;
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();

        /// <summary>Delivers the message to the other end's handler at once. Returns nothing; a closed connection drops it.</summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (isConnected) Deliver(message);
        }
        internal abstract void Deliver(object message);
        public abstract void Disconnect();
        public override string ToString() => GetType().Name + " " + connectionId;
    }

    /// <summary>The server's side of one client: the local host client (id 0) or a remote one.</summary>
    public class NetworkConnectionToClient : NetworkConnection
    {
        internal IClientEnd client;
        internal IServerEnd server;
        public string address { get; }
        public NetworkConnectionToClient(int networkConnectionId, string address = "localhost") { connectionId = networkConnectionId; this.address = address; }
        internal override void Deliver(object message) => client?.Receive(message);

        /// <summary>Closes the connection: the server forgets it and the client end learns it was dropped.</summary>
        public override void Disconnect()
        {
            if (!isConnected) return;
            isConnected = false; isReady = false;
            server?.Drop(this);
            client?.Dropped();
        }
    }

    /// <summary>A client's side of its connection to a server (the local NetworkServer in host mode, or a RemoteServer).</summary>
    public class NetworkConnectionToServer : NetworkConnection
    {
        internal IServerEnd server;
        internal NetworkConnectionToClient serverSide;
        internal override void Deliver(object message) => server?.Receive(serverSide, message);
        public override void Disconnect() => serverSide?.Disconnect();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; set; }
        public bool isServer { get; set; }
        public bool isClient { get; set; }
        public bool isLocalPlayer { get; set; }
        public bool isOwned { get; set; }
        public NetworkConnectionToClient connectionToClient { get; set; }
        public NetworkConnection connectionToServer { get; set; }
        /// <summary>Connections that see this object (every ready client, as with no interest management).</summary>
        public readonly Dictionary<int, NetworkConnectionToClient> observers = new Dictionary<int, NetworkConnectionToClient>();
        public NetworkBehaviour[] NetworkBehaviours => GetComponentsInChildren<NetworkBehaviour>(true);

        internal void Each(Action<NetworkBehaviour> a)
        {
            foreach (var b in NetworkBehaviours)
                try { a(b); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identityCache;
        public NetworkIdentity netIdentity => identityCache ? identityCache : identityCache = GetComponentInParent<NetworkIdentity>(true);
        public uint netId => netIdentity ? netIdentity.netId : 0;
        public bool isServer => netIdentity && netIdentity.isServer;
        public bool isClient => netIdentity && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;
        public bool isOwned => netIdentity && netIdentity.isOwned;
        public NetworkConnectionToClient connectionToClient => netIdentity ? netIdentity.connectionToClient : null;
        public NetworkConnection connectionToServer => netIdentity ? netIdentity.connectionToServer : null;

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStopLocalPlayer() { }
        public virtual void OnStartAuthority() { }
    }

    /// <summary>
    /// The in-process server. Listen starts it; NetworkClient.ConnectHost adds the host's own client as localConnection (id 0);
    /// AddRemoteClient adds a remote client that a host or test drives. Sends are delivered at once.
    /// </summary>
    public static class NetworkServer
    {
        sealed class End : IServerEnd
        {
            public bool Receive(NetworkConnectionToClient from, object message)
                => active && connections.ContainsKey(from.connectionId) && handlers.Dispatch(from, message, "Server");
            public void SetReady(NetworkConnectionToClient conn) => SetClientReady(conn);
            public void Drop(NetworkConnectionToClient conn) => RemoveConnection(conn);
        }
        static readonly End end = new End();
        static readonly MessageHandlers handlers = new MessageHandlers();
        static int nextConnectionId = 1;
        internal static uint nextNetId = 1;

        public static bool active { get; private set; }
        public static bool activeHost => active && localConnection != null;
        public static int maxConnections { get; private set; } = 100;
        public static NetworkConnectionToClient localConnection { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static MessageHandlers Handlers => handlers;
        public static event Action<NetworkConnectionToClient> OnConnectedEvent;
        public static event Action<NetworkConnectionToClient> OnDisconnectedEvent;

        public static void Listen(int maxConns = 100) { maxConnections = maxConns; active = true; }

        /// <summary>Disconnects every client, forgets spawned objects and handlers, and stops.</summary>
        public static void Shutdown()
        {
            foreach (var c in connections.Values.ToArray()) c.Disconnect();
            connections.Clear(); spawned.Clear(); handlers.Clear();
            localConnection = null; active = false; nextConnectionId = 1;
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => handlers.Register<T>((c, m) => handler((NetworkConnectionToClient)c, m));
        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Unregister<T>();

        /// <summary>Adds a remote client connection and returns the peer that plays that client.</summary>
        public static RemotePeer AddRemoteClient(string address = "remote")
        {
            if (!active) throw new InvalidOperationException("The server is not active.");
            var peer = new RemotePeer();
            var conn = new NetworkConnectionToClient(nextConnectionId++, address) { client = peer, server = end };
            peer.Attach(conn, end);
            AddConnection(conn);
            return peer;
        }

        internal static NetworkConnectionToClient ConnectLocal(IClientEnd client)
        {
            localConnection = new NetworkConnectionToClient(0, "localhost") { client = client, server = end };
            AddConnection(localConnection);
            return localConnection;
        }
        internal static IServerEnd End_ => end;

        static void AddConnection(NetworkConnectionToClient conn)
        {
            connections[conn.connectionId] = conn;
            OnConnectedEvent?.Invoke(conn);
        }

        static void RemoveConnection(NetworkConnectionToClient conn)
        {
            if (!connections.TryGetValue(conn.connectionId, out var live) || live != conn) return;
            connections.Remove(conn.connectionId);
            foreach (var id in spawned.Values) id.observers.Remove(conn.connectionId);
            if (conn == localConnection) localConnection = null;
            OnDisconnectedEvent?.Invoke(conn);
        }

        /// <summary>Marks the connection ready and lets it observe every spawned object.</summary>
        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            foreach (var id in spawned.Values) if (id) id.observers[conn.connectionId] = conn;
        }

        /// <summary>Spawns a scene object on the server (and on the host's client); owner gets authority over it.</summary>
        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            var identity = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            if (identity.netId == 0) identity.netId = nextNetId++;
            spawned[identity.netId] = identity;
            identity.isServer = true;
            identity.connectionToClient = ownerConnection;
            ownerConnection?.owned.Add(identity);
            foreach (var c in connections.Values) if (c.isReady) identity.observers[c.connectionId] = c;
            identity.Each(b => b.OnStartServer());
            if (activeHost && NetworkClient.active)
            {
                NetworkClient.StartOnClient(identity, ownerConnection != null && ownerConnection == localConnection, false);
            }
        }

        /// <summary>Makes player the connection's player object and spawns it; for the host's own connection it becomes the local player.</summary>
        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            var identity = player.GetComponent<NetworkIdentity>() ?? player.AddComponent<NetworkIdentity>();
            conn.identity = identity;
            Spawn(player, conn);
            if (conn == localConnection && NetworkClient.active) NetworkClient.StartLocalPlayer(identity);
            return true;
        }

        /// <summary>Unspawns and destroys the object.</summary>
        public static void Destroy(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity)
            {
                if (identity.isLocalPlayer) identity.Each(b => b.OnStopLocalPlayer());
                if (identity.isClient) identity.Each(b => b.OnStopClient());
                identity.Each(b => b.OnStopServer());
                spawned.Remove(identity.netId);
                NetworkClient.spawned.Remove(identity.netId);
                identity.connectionToClient?.owned.Remove(identity);
            }
            UnityEngine.Object.Destroy(obj);
        }
    }

    /// <summary>
    /// The local client. ConnectHost joins the local server (host mode); Connect(RemoteServer) joins a server that a host or
    /// test plays. Ready marks the connection ready on the server. Handlers receive what the server sends, at once.
    /// </summary>
    public static class NetworkClient
    {
        sealed class End : IClientEnd
        {
            public bool Receive(object message) => active && handlers.Dispatch(connection, message, "Client");
            public void Dropped() => Disconnected();
        }
        static readonly End end = new End();
        static readonly MessageHandlers handlers = new MessageHandlers();

        public static bool active => connection != null;
        public static bool activeHost => active && NetworkServer.activeHost && NetworkServer.localConnection == connection?.serverSide;
        public static bool ready { get; private set; }
        public static bool isConnected => connection != null && connection.isConnected;
        public static NetworkConnectionToServer connection { get; private set; }
        public static NetworkIdentity localPlayer { get; private set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static MessageHandlers Handlers => handlers;
        public static event Action OnConnectedEvent;
        public static event Action OnDisconnectedEvent;

        /// <summary>Connects the local client to the active local server as NetworkServer.localConnection.</summary>
        public static void ConnectHost()
        {
            if (!NetworkServer.active) throw new InvalidOperationException("Start the server (NetworkServer.Listen) first.");
            var serverSide = NetworkServer.ConnectLocal(end);
            connection = new NetworkConnectionToServer { server = NetworkServer.End_, serverSide = serverSide };
            OnConnectedEvent?.Invoke();
        }

        /// <summary>Connects the local client to a server played by the host or a test.</summary>
        public static void Connect(RemoteServer server)
        {
            var serverSide = server.Accept(end);
            connection = new NetworkConnectionToServer { server = server, serverSide = serverSide };
            OnConnectedEvent?.Invoke();
        }

        public static bool Ready()
        {
            if (connection == null || ready) return false;
            ready = true; connection.isReady = true;
            connection.server.SetReady(connection.serverSide);
            return true;
        }

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection == null) { Debug.LogError("NetworkClient.Send with no connection"); return; }
            connection.Send(message, channelId);
        }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => handlers.Register<T>((c, m) => handler(m));
        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Unregister<T>();

        public static void Disconnect() => connection?.Disconnect();

        /// <summary>Disconnects and forgets handlers and spawned objects.</summary>
        public static void Shutdown()
        {
            Disconnect();
            Disconnected();
            handlers.Clear(); spawned.Clear();
        }

        static void Disconnected()
        {
            if (connection == null) return;
            connection.isConnected = false;
            connection = null; ready = false; localPlayer = null;
            OnDisconnectedEvent?.Invoke();
        }

        /// <summary>Spawns an object on a client-only scene (sent by a RemoteServer); localPlayer makes it the local player.</summary>
        public static void Spawn(GameObject obj, bool isLocalPlayer = false)
        {
            var identity = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            if (identity.netId == 0) identity.netId = NetworkServer.nextNetId++;
            StartOnClient(identity, isLocalPlayer, isLocalPlayer);
        }

        internal static void StartOnClient(NetworkIdentity identity, bool owned, bool local)
        {
            spawned[identity.netId] = identity;
            identity.isClient = true;
            identity.connectionToServer = connection;
            identity.Each(b => b.OnStartClient());
            if (owned) { identity.isOwned = true; identity.Each(b => b.OnStartAuthority()); }
            if (local) StartLocalPlayer(identity);
        }

        internal static void StartLocalPlayer(NetworkIdentity identity)
        {
            identity.isLocalPlayer = true;
            localPlayer = identity;
            identity.Each(b => b.OnStartLocalPlayer());
        }
    }

    /// <summary>A remote client of the local server, played by a host or test: its own handlers and a log of what it received.</summary>
    public sealed class RemotePeer : IClientEnd
    {
        public NetworkConnectionToClient Connection { get; private set; }
        public NetworkConnectionToServer ConnectionToServer { get; private set; }
        public MessageHandlers Handlers { get; } = new MessageHandlers();
        public List<object> Received { get; } = new List<object>();
        public bool IsConnected => Connection.isConnected;
        public event Action Disconnected;

        internal void Attach(NetworkConnectionToClient conn, IServerEnd server)
        {
            Connection = conn;
            ConnectionToServer = new NetworkConnectionToServer { server = server, serverSide = conn };
        }

        public IEnumerable<T> ReceivedOf<T>() => Received.OfType<T>();
        public void RegisterHandler<T>(Action<T> handler) where T : struct, NetworkMessage => Handlers.Register<T>((c, m) => handler(m));
        public bool UnregisterHandler<T>() where T : struct, NetworkMessage => Handlers.Unregister<T>();
        public void Send<T>(T message) where T : struct, NetworkMessage => ConnectionToServer.Send(message);
        /// <summary>Marks the peer ready on the server, as a client that finished loading.</summary>
        public void Ready() { ConnectionToServer.isReady = true; ConnectionToServer.server.SetReady(Connection); }
        public void Disconnect() => Connection.Disconnect();

        bool IClientEnd.Receive(object message)
        {
            Received.Add(message);
            return Handlers.Has(message.GetType()) && Handlers.Dispatch(ConnectionToServer, message, "Remote peer " + Connection.connectionId);
        }
        void IClientEnd.Dropped() { ConnectionToServer.isConnected = false; Disconnected?.Invoke(); }
    }

    /// <summary>A server played by a host or test, for a scene where the local player is a client only.</summary>
    public sealed class RemoteServer : IServerEnd
    {
        public NetworkConnectionToClient Connection { get; private set; }
        public MessageHandlers Handlers { get; } = new MessageHandlers();
        public List<object> Received { get; } = new List<object>();

        internal NetworkConnectionToClient Accept(IClientEnd client)
        {
            Connection = new NetworkConnectionToClient(1, "local client") { client = client, server = this };
            return Connection;
        }

        public IEnumerable<T> ReceivedOf<T>() => Received.OfType<T>();
        public void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler) where T : struct, NetworkMessage
            => Handlers.Register<T>((c, m) => handler((NetworkConnectionToClient)c, m));
        public bool UnregisterHandler<T>() where T : struct, NetworkMessage => Handlers.Unregister<T>();
        /// <summary>Sends to the local client.</summary>
        public void Send<T>(T message) where T : struct, NetworkMessage => Connection?.Send(message);
        /// <summary>Drops the local client.</summary>
        public void Disconnect() => Connection?.Disconnect();

        bool IServerEnd.Receive(NetworkConnectionToClient from, object message)
        {
            Received.Add(message);
            return Handlers.Has(message.GetType()) && Handlers.Dispatch(from, message, "Remote server");
        }
        void IServerEnd.SetReady(NetworkConnectionToClient conn) => conn.isReady = true;
        void IServerEnd.Drop(NetworkConnectionToClient conn) { }
    }
}
