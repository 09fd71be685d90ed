// Stand-in for FishNet (FishNet.Runtime, FishNet.Managing): the NetworkManager and its server, client and scene
// managers. One process is the server and its local client; remote clients are RemoteClient (see NetworkHost.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Logging;
using FishNet.Managing.Object;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing {
  public class NetworkManager : MonoBehaviour {
    internal static readonly List<NetworkManager> Instances = new();

    [field: NonSerialized] public ServerManager ServerManager { get; private set; }
    [field: NonSerialized] public ClientManager ClientManager { get; private set; }
    [field: NonSerialized] public SceneManager SceneManager { get; private set; }
    public PrefabObjects SpawnablePrefabs { get; set; }
    public bool IsServerStarted => ServerManager && ServerManager.Started;
    public bool IsClientStarted => ClientManager && ClientManager.Started;
    public bool IsHostStarted => IsServerStarted && IsClientStarted;

    void Awake() {
      NetworkHost.Hook();
      Instances.Add(this);
      (ServerManager = gameObject.AddComponent<ServerManager>()).NetworkManager = this;
      (ClientManager = gameObject.AddComponent<ClientManager>()).NetworkManager = this;
      (SceneManager = gameObject.AddComponent<SceneManager>()).NetworkManager = this;
      if (!SpawnablePrefabs) SpawnablePrefabs = ScriptableObject.CreateInstance<SinglePrefabObjects>();
    }

    void OnDestroy() => Instances.Remove(this);
  }

  // The broadcast handlers of one side, by message type.
  class Handlers {
    readonly Dictionary<Type, List<Delegate>> _by = new();
    public void Add<T>(Delegate d) { if (!_by.TryGetValue(typeof(T), out var l)) _by[typeof(T)] = l = new(); l.Add(d); }
    public void Remove<T>(Delegate d) { if (_by.TryGetValue(typeof(T), out var l)) l.Remove(d); }
    public Delegate[] Of<T>() => _by.TryGetValue(typeof(T), out var l) ? l.ToArray() : Array.Empty<Delegate>();
  }
}

namespace FishNet.Managing.Logging {
  public enum LoggingType : byte { Off, Error, Warning, Common }
}

namespace FishNet.Managing.Object {
  public class ManagedObjects {
    public Dictionary<int, NetworkObject> Spawned { get; } = new();
  }

  public abstract class PrefabObjects : ScriptableObject {
    public abstract int GetObjectCount();
  }

  public class SinglePrefabObjects : PrefabObjects {
    readonly List<NetworkObject> _prefabs = new();
    public override int GetObjectCount() => _prefabs.Count;

    /// <summary>
    /// In this stub, initializeAdded is ignored and the prefab id is always set to the list
    /// position; FishNet initializes the added prefab only when initializeAdded is true.
    /// </summary>
    public void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true) {
      if (checkForDuplicates && _prefabs.Contains(networkObject)) return;
      networkObject.PrefabId = (ushort)_prefabs.Count;
      _prefabs.Add(networkObject);
    }
  }
}

namespace FishNet.Managing.Scened {
  public class SceneManager : MonoBehaviour {
    [field: NonSerialized] public NetworkManager NetworkManager { get; internal set; }
    public event Action<NetworkConnection, bool> OnClientLoadedStartScenes;
    internal void Loaded(NetworkConnection conn, bool asServer) => OnClientLoadedStartScenes?.Invoke(conn, asServer);
  }
}

namespace FishNet.Managing.Server {
  public enum KickReason : short { Unset, ExploitAttempt, MalformedData, ExploitExcessiveData, ExcessiveData, UnusualActivity, UnexpectedProblem }

  public class ServerObjects : ManagedObjects {}

  public class ServerManager : MonoBehaviour {
    [field: NonSerialized] public NetworkManager NetworkManager { get; internal set; }
    [NonSerialized] readonly Handlers _handlers = new();
    [NonSerialized] int _nextObjectId = 1;
    [field: NonSerialized] public LocalConnectionState State { get; private set; }
    public bool Started => State == LocalConnectionState.Started;
    public Dictionary<int, NetworkConnection> Clients { get; } = new();
    public ServerObjects Objects { get; } = new();
    public event Action<ServerConnectionStateArgs> OnServerConnectionState;
    public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

    internal void SetState(LocalConnectionState state) { State = state; OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(state, 0)); }

    internal void Connect(NetworkConnection conn) {
      Clients[conn.ClientId] = conn;
      OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Started, conn.ClientId, 0));
    }

    // The connection leaves: its objects are despawned and the server hears it stop.
    internal void Drop(NetworkConnection conn, bool kicked) {
      if (!conn.IsActive) return;
      if (kicked && conn._remote != null) conn._remote.Kicked = true;
      conn.IsActive = false;
      Clients.Remove(conn.ClientId);
      foreach (var nob in conn.Objects.ToArray()) Despawn(nob);
      OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, conn.ClientId, 0));
      if (conn.IsLocalClient && NetworkManager.ClientManager.Started) NetworkManager.ClientManager.StopConnection();
    }

    /// <summary>
    /// requireAuthentication is ignored here, so broadcasts from unauthenticated connections still
    /// reach the handler; FishNet does not hand them to a handler registered with it set to true.
    /// </summary>
    public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
      => _handlers.Add<T>(handler);
    public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast => _handlers.Remove<T>(handler);

    // A message from a client, already turned into bytes by its writer.
    internal void Receive<T>(NetworkConnection from, byte[] data, Channel channel) {
      if (!Started || !from.IsActive) return;
      var msg = NetworkHost.Unpack<T>(data, NetworkManager);
      foreach (var h in _handlers.Of<T>()) NetworkHost.Call(() => ((Action<NetworkConnection, T, Channel>)h)(from, msg, channel));
    }

    /// <summary>
    /// requireAuthenticated is ignored, so every active client gets the message; FishNet skips
    /// clients that have not authenticated when it is true.
    /// </summary>
    public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast {
      var data = NetworkHost.Pack(message);
      if (!Started) { Debug.LogWarning($"Cannot send broadcast {typeof(T).Name} because the server is not started."); return; }
      foreach (var conn in Clients.Values.ToArray()) if (conn.IsActive) NetworkHost.SendTo<T>(conn, data, channel);
    }

    /// <summary>
    /// requireAuthenticated is ignored here as well; FishNet does not send to an unauthenticated
    /// connection when it is true.
    /// </summary>
    public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast {
      var data = NetworkHost.Pack(message);
      if (!Started) { Debug.LogWarning($"Cannot send broadcast {typeof(T).Name} because the server is not started."); return; }
      if (connection != null && connection.IsActive) NetworkHost.SendTo<T>(connection, data, channel);
    }

    public void Kick(NetworkConnection conn, KickReason kickReason, LoggingType loggingType = LoggingType.Common, string log = "") {
      if (loggingType == LoggingType.Common) Debug.Log(log);
      else if (loggingType == LoggingType.Warning) Debug.LogWarning(log);
      else if (loggingType == LoggingType.Error) Debug.LogError(log);
      Drop(conn, true);
    }

    public void Spawn(GameObject go, NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default) {
      var nob = go.GetComponent<NetworkObject>();
      Spawn(nob ? nob : go.AddComponent<NetworkObject>(), ownerConnection, scene);
    }

    /// <summary>
    /// The scene argument is ignored and the object stays where it is; FishNet moves a spawned
    /// object into the given scene when that scene is valid.
    /// </summary>
    public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default) {
      if (!Started) { Debug.LogWarning($"Cannot spawn {nob.name} because the server is not started."); return; }
      if (nob.IsSpawned) return;
      nob.ObjectId = _nextObjectId++;
      nob.NetworkManager = NetworkManager;
      nob.IsSpawned = true;
      nob.IsDeinitializing = false;
      if (ownerConnection != null && ownerConnection.IsValid) {
        nob._owner = ownerConnection;
        ownerConnection.Objects.Add(nob);
        if (!ownerConnection.FirstObject) ownerConnection.FirstObject = nob;
      }
      Objects.Spawned[nob.ObjectId] = nob;
      if (NetworkManager.ClientManager.Started) NetworkManager.ClientManager.Objects.Spawned[nob.ObjectId] = nob;
    }

    public void Despawn(GameObject go, DespawnType? despawnType = null) { var nob = go.GetComponent<NetworkObject>(); if (nob) Despawn(nob, despawnType); }

    public void Despawn(NetworkObject nob, DespawnType? despawnType = null) {
      if (!nob.IsSpawned) return;
      Forget(nob);
      if (despawnType == DespawnType.Pool) nob.gameObject.SetActive(false);
      else Destroy(nob.gameObject);
    }

    internal void Forget(NetworkObject nob) {
      nob.IsDeinitializing = true;
      nob.IsSpawned = false;
      Objects.Spawned.Remove(nob.ObjectId);
      NetworkManager.ClientManager.Objects.Spawned.Remove(nob.ObjectId);
      var owner = nob._owner;
      if (owner != null) {
        owner.Objects.Remove(nob);
        if (owner.FirstObject == nob) owner.FirstObject = owner.Objects.FirstOrDefault();
      }
      nob._owner = null;
    }
  }
}

namespace FishNet.Managing.Client {
  public class ClientObjects : ManagedObjects {}

  public class ClientManager : MonoBehaviour {
    [field: NonSerialized] public NetworkManager NetworkManager { get; internal set; }
    [NonSerialized] readonly Handlers _handlers = new();
    [field: NonSerialized] public LocalConnectionState State { get; private set; }
    public bool Started => State == LocalConnectionState.Started;
    [field: NonSerialized] public NetworkConnection Connection { get; internal set; } = NetworkConnection.Empty;
    public ClientObjects Objects { get; } = new();
    public event Action<ClientConnectionStateArgs> OnClientConnectionState;

    internal void SetState(LocalConnectionState state) { State = state; OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(state, 0)); }

    public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => _handlers.Add<T>(handler);
    public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => _handlers.Remove<T>(handler);

    internal void Receive<T>(byte[] data, Channel channel) {
      if (!Started) return;
      var msg = NetworkHost.Unpack<T>(data, NetworkManager);
      foreach (var h in _handlers.Of<T>()) NetworkHost.Call(() => ((Action<T, Channel>)h)(msg, channel));
    }

    public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast {
      var data = NetworkHost.Pack(message);
      if (!Started) { Debug.LogWarning($"Cannot send broadcast {typeof(T).Name} because the client is not started."); return; }
      var from = Connection;
      var server = NetworkManager.ServerManager;
      NetworkHost.Post(() => { if (server) server.Receive<T>(from, data, channel); });
    }

    // Leaves the server: the host's server keeps running without its local client.
    public bool StopConnection() {
      if (!Started) return false;
      SetState(LocalConnectionState.Stopping);
      var conn = Connection;
      Connection = NetworkConnection.Empty;
      Objects.Spawned.Clear();
      State = LocalConnectionState.Stopped;
      if (conn.IsActive) NetworkManager.ServerManager.Drop(conn, false);
      SetState(LocalConnectionState.Stopped);
      return true;
    }
  }
}
