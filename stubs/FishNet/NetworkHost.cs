// Stand-in for FishNet (FishNet.Runtime): InstanceFinder, plus the stand-in's own host API (NetworkHost,
// RemoteClient; not FishNet API) that starts one process as server and local client, adds remote test
// connections, and delivers broadcasts, as bytes, at the start of the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet {
  public static class InstanceFinder {
    public static NetworkManager NetworkManager => NetworkManager.Instances.FirstOrDefault(x => x);
    public static ServerManager ServerManager => NetworkManager is { } nm && nm ? nm.ServerManager : null;
    public static ClientManager ClientManager => NetworkManager is { } nm && nm ? nm.ClientManager : null;
    public static bool IsServerStarted => NetworkManager is { } nm && nm && nm.IsServerStarted;
    public static bool IsClientStarted => NetworkManager is { } nm && nm && nm.IsClientStarted;
    public static bool IsHostStarted => NetworkManager is { } nm && nm && nm.IsHostStarted;
  }

  public static class NetworkHost {
    static readonly List<(int wait, Action run)> _queue = new();
    static int _nextClientId;

    // The NetworkManager, made if there is none (as the game has one from its start), without starting anything.
    public static NetworkManager Boot() {
      Hook();
      if (InstanceFinder.NetworkManager is { } nm) return nm;
      var go = new GameObject("NetworkManager");
      UnityEngine.Object.DontDestroyOnLoad(go);
      return go.AddComponent<NetworkManager>();
    }

    // Starts the server and the local client (ClientId 0). The client reports its start scenes loaded after one
    // whole frame, so that behaviours that register on the new NetworkManager in their Update hear it.
    public static NetworkManager StartHost() {
      var nm = Boot();
      var sm = nm.ServerManager; var cm = nm.ClientManager;
      if (sm.Started) return nm;
      _nextClientId = 0;
      sm.SetState(LocalConnectionState.Starting);
      sm.SetState(LocalConnectionState.Started);
      var local = new NetworkConnection(nm, _nextClientId++, true);
      cm.Connection = local;
      cm.SetState(LocalConnectionState.Starting);
      sm.Connect(local);
      cm.SetState(LocalConnectionState.Started);
      Post(() => { if (local.IsActive) { nm.SceneManager.Loaded(local, false); nm.SceneManager.Loaded(local, true); } }, 1);
      return nm;
    }

    public static void StopHost() {
      var nm = InstanceFinder.NetworkManager;
      if (!nm) return;
      nm.ClientManager.StopConnection();
      var sm = nm.ServerManager;
      if (!sm.Started) return;
      sm.SetState(LocalConnectionState.Stopping);
      foreach (var conn in sm.Clients.Values.ToArray()) sm.Drop(conn, false);
      foreach (var nob in sm.Objects.Spawned.Values.ToArray()) sm.Despawn(nob);
      sm.SetState(LocalConnectionState.Stopped);
      _queue.Clear();
    }

    // A second client (ClientId 1, 2, ...) that joins the running server.
    public static RemoteClient AddRemoteClient() {
      var nm = InstanceFinder.NetworkManager;
      if (!nm || !nm.IsServerStarted) throw new InvalidOperationException("AddRemoteClient needs a started host (NetworkHost.StartHost).");
      var conn = new NetworkConnection(nm, _nextClientId++, false);
      var rc = new RemoteClient(conn);
      conn._remote = rc;
      nm.ServerManager.Connect(conn);
      Post(() => { if (conn.IsActive) nm.SceneManager.Loaded(conn, true); });
      return rc;
    }

    internal static void Hook() {
      Host.BeforeFrame -= Pump; Host.BeforeFrame += Pump;
      Host.OnReset -= Reset; Host.OnReset += Reset;
    }

    static void Reset() { _queue.Clear(); NetworkManager.Instances.Clear(); _nextClientId = 0; }

    // Runs what is due this frame, in the order it was posted; what they post waits for the next frame.
    static void Pump() {
      var due = new List<Action>();
      for (int i = 0; i < _queue.Count; i++) {
        var (wait, run) = _queue[i];
        if (wait <= 0) { due.Add(run); _queue.RemoveAt(i--); }
        else _queue[i] = (wait - 1, run);
      }
      foreach (var run in due) Call(run);
    }

    internal static void Post(Action run, int wait = 0) { Hook(); _queue.Add((wait, run)); }

    internal static void Call(Action run) {
      try { run(); } catch (Exception e) { Host.Fail(e); }
    }

    // A broadcast type without the mod's writer and reader cannot be sent (FishNet would have no serializer).
    internal static byte[] Pack<T>(T message) {
      if (GenericWriter<T>.Write == null || GenericReader<T>.Read == null)
        throw new InvalidOperationException($"No serializer for broadcast {typeof(T).FullName}: GenericWriter<{typeof(T).Name}>.SetWrite and GenericReader<{typeof(T).Name}>.SetRead must be called first.");
      var w = new Writer();
      GenericWriter<T>.Write(w, message);
      return w.GetArraySegment().ToArray();
    }

    internal static T Unpack<T>(byte[] data, NetworkManager nm) {
      var r = new Reader(data, nm);
      var msg = GenericReader<T>.Read(r);
      if (r.Remaining != 0) throw new InvalidOperationException($"Broadcast {typeof(T).Name}: the reader left {r.Remaining} of {data.Length} bytes unread.");
      return msg;
    }

    internal static void SendTo<T>(NetworkConnection conn, byte[] data, Channel channel) => Post(() => {
      if (!conn.IsActive || !conn._nm) return;
      if (conn._remote != null) conn._remote.Received.Add(Unpack<T>(data, conn._nm));
      else conn._nm.ClientManager.Receive<T>(data, channel);
    });
  }

  // A remote client as a test drives it: what it sends goes to the server's handlers through the bytes, and what
  // the server sends it is kept, deserialised, in Received.
  public class RemoteClient {
    internal RemoteClient(NetworkConnection connection) => Connection = connection;
    public NetworkConnection Connection { get; }
    public int ClientId => Connection.ClientId;
    public List<object> Received { get; } = new();
    public bool Kicked { get; internal set; }

    public T Last<T>() => Received.OfType<T>().LastOrDefault();

    public void Send<T>(T msg) where T : struct, IBroadcast {
      var data = NetworkHost.Pack(msg);
      var conn = Connection;
      NetworkHost.Post(() => { if (conn._nm) conn._nm.ServerManager.Receive<T>(conn, data, Channel.Reliable); });
    }

    public void Disconnect() { if (Connection._nm) Connection._nm.ServerManager.Drop(Connection, false); }
  }
}
