// Stand-in for FishNet (FishNet.Runtime): connections, network objects and behaviours, broadcast marker, transport
// states and the namespaces that src only names in using directives.
using System;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Broadcast {
  public interface IBroadcast {}
}

namespace FishNet.Transporting {
  public enum Channel : byte { Reliable = 0, Unreliable = 1 }
  public enum LocalConnectionState : byte { Stopped, Starting, Started, Stopping }
  public enum RemoteConnectionState : byte { Stopped = 0, Started = 2 }

  public struct ServerConnectionStateArgs {
    public LocalConnectionState ConnectionState;
    public int TransportIndex;
    public ServerConnectionStateArgs(LocalConnectionState connectionState, int transportIndex) { ConnectionState = connectionState; TransportIndex = transportIndex; }
  }

  public struct ClientConnectionStateArgs {
    public LocalConnectionState ConnectionState;
    public int TransportIndex;
    public ClientConnectionStateArgs(LocalConnectionState connectionState, int transportIndex) { ConnectionState = connectionState; TransportIndex = transportIndex; }
  }

  public struct RemoteConnectionStateArgs {
    public RemoteConnectionState ConnectionState;
    public int ConnectionId;
    public int TransportIndex;
    public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId, int transportIndex) {
      ConnectionState = connectionState; ConnectionId = connectionId; TransportIndex = transportIndex;
    }
  }
}

namespace FishNet.Connection {
  // One client as the server sees it. ClientId 0 is the host's own client; -1 is the empty connection that FishNet
  // gives objects without an owner.
  public class NetworkConnection {
    internal static readonly NetworkConnection Empty = new(null, -1, false);
    internal readonly NetworkManager _nm;
    internal RemoteClient _remote;

    internal NetworkConnection(NetworkManager nm, int clientId, bool local) { _nm = nm; ClientId = clientId; IsLocalClient = local; IsActive = clientId >= 0; }

    public int ClientId { get; }
    public bool IsLocalClient { get; }
    public bool IsActive { get; internal set; }
    public bool IsValid => ClientId >= 0;
    /// <summary>
    /// Here this follows IsActive and there is no authenticator step, whereas in FishNet a
    /// connection can be active before it has passed authentication.
    /// </summary>
    public bool IsAuthenticated => IsActive;
    public HashSet<NetworkObject> Objects { get; } = new();
    public NetworkObject FirstObject { get; internal set; }

    /// <summary>
    /// The immediately argument is ignored here, whereas in FishNet it chooses whether the client
    /// is dropped at once or after the data still waiting to be sent.
    /// </summary>
    public void Disconnect(bool immediately) { if (_nm) _nm.ServerManager.Drop(this, false); }
    public void Kick(KickReason kickReason, LoggingType loggingType = LoggingType.Common, string log = "") {
      if (_nm) _nm.ServerManager.Kick(this, kickReason, loggingType, log);
    }
    public override string ToString() => $"Id [{ClientId}] Address [{(IsLocalClient ? "localhost" : "remote")}]";
  }
}

namespace FishNet.Object {
  using FishNet.Connection;

  public enum DespawnType : byte { Destroy = 0, Pool = 1 }

  public class NetworkObject : MonoBehaviour {
    public ushort PrefabId { get; internal set; }
    [field: NonSerialized] public int ObjectId { get; internal set; } = -1;
    [field: NonSerialized] public bool IsSpawned { get; internal set; }
    [field: NonSerialized] public bool IsDeinitializing { get; internal set; }
    [field: NonSerialized] public NetworkManager NetworkManager { get; internal set; }
    [NonSerialized] internal NetworkConnection _owner;

    public NetworkConnection Owner => _owner ?? NetworkConnection.Empty;
    public int OwnerId => Owner.ClientId;
    public bool IsOwner => Owner.IsLocalClient && Owner.IsActive;
    public bool IsServerInitialized => IsSpawned && NetworkManager && NetworkManager.IsServerStarted;
    public bool IsClientInitialized => IsSpawned && NetworkManager && NetworkManager.IsClientStarted;

    public void Despawn(DespawnType? despawnType = null) { if (IsSpawned && NetworkManager) NetworkManager.ServerManager.Despawn(this, despawnType); }

    // Destroying a spawned object despawns it, as FishNet does.
    void OnDestroy() { if (IsSpawned && NetworkManager) NetworkManager.ServerManager.Forget(this); }
  }

  // Base of the game's networked classes: everything comes from the NetworkObject on this object or a parent.
  public class NetworkBehaviour : MonoBehaviour {
    [NonSerialized] NetworkObject _nob;
    public NetworkObject NetworkObject => _nob ? _nob : (_nob = GetComponentInParent<NetworkObject>(true));
    public int ObjectId => NetworkObject ? NetworkObject.ObjectId : -1;
    public NetworkConnection Owner => NetworkObject ? NetworkObject.Owner : NetworkConnection.Empty;
    public int OwnerId => Owner.ClientId;
    public bool IsOwner => NetworkObject && NetworkObject.IsOwner;
    public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
    public bool IsDeinitializing => NetworkObject && NetworkObject.IsDeinitializing;
    public bool IsServerInitialized => NetworkObject && NetworkObject.IsServerInitialized;
    public bool IsClientInitialized => NetworkObject && NetworkObject.IsClientInitialized;
    public NetworkManager NetworkManager => NetworkObject ? NetworkObject.NetworkManager : InstanceFinder.NetworkManager;
  }
}

namespace FishNet.Object.Synchronizing {
  // One process is server and client, so the value is the same on both sides.
  public class SyncVar<T> : Internal.SyncBase {
    public SyncVar() {}
    public SyncVar(T initialValue) => Value = initialValue;
    /// <summary>
    /// In this stub Value is a plain property with no OnChange event, whereas in FishNet a change
    /// set on the server is sent to clients and raises OnChange.
    /// </summary>
    public T Value { get; set; }
  }
}

// src only has using directives for the namespaces below; each type is here so that its namespace exists.
namespace FishNet.Object.Synchronizing.Internal {
  public abstract class SyncBase {}
}
namespace FishNet.Utility.Extension {
  public static class CollectionExtensions {}
}
namespace FishNet.Component.Animating {
  /// <summary>
  /// This stub is empty, whereas FishNet's NetworkAnimator synchronises an Animator's parameters
  /// and states over the network.
  /// </summary>
  public class NetworkAnimator : NetworkBehaviour {}
}
namespace FishNet.CodeGenerating {
  public class AllowMutableSyncTypeAttribute : Attribute {}
}
namespace FishNet.Managing.Timing {
  public struct PreciseTick {}
}
