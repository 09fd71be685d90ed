/*
 * Exchanges a build string between host and clients through a ModHello broadcast. Each client
 * sends one once its local player exists, and the server records it, always replies with its own
 * build and schedules a kick when the two differ. A non-host client that receives a different host
 * build leaves by itself. The host kicks remote players who report nothing within the answer
 * window, and the client warns when the host stays silent that long. Handlers are registered once
 * for each NetworkManager instance, and the per-client dictionaries are cleared when a remote
 * connection stops.
 */
namespace BranoVo;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

/// <summary>Makes sure the host and every client run the same build of the mod; a mismatched client is kicked or leaves.</summary>
public class VersionCheck : MonoBehaviour
{
    public static readonly string Build;

    /// <summary>
    /// The limit, in seconds, applies both to the client waiting for the host's reply and to the
    /// host waiting for a newly seen player's hello.
    /// </summary>
    private const float AnswerWithin = 20f;

    private NetworkManager _registeredOn;
    private bool _answered;
    private bool _warnedHost;
    private bool _leaving;
    /// <summary>
    /// A negative value means no hello has been sent yet in this connection.
    /// </summary>
    private float _sentAt = -1f;
    private readonly Dictionary<int, string> _heard = new Dictionary<int, string>();   // client id -> build it reported
    private readonly Dictionary<int, float> _seen = new Dictionary<int, float>();      // client id -> time its player was first seen
    /// <summary>
    /// Client ids with a kick already scheduled. Add returning false stops a second kick and a
    /// second banner.
    /// </summary>
    private readonly HashSet<int> _kicking = new HashSet<int>();

    static VersionCheck()
    {
        Build = MakeBuild();
        // A null build is written as an empty string, so the reader never gets null.
        GenericWriter<ModHello>.SetWrite((w, v) => w.WriteString(v.Build ?? ""));
        GenericReader<ModHello>.SetRead(r => new ModHello { Build = r.ReadString() });
    }

    /// <summary>The version plus a short hash of the mod's own file, so two different builds of the same version still differ.</summary>
    private static string MakeBuild()
    {
        System.Reflection.Assembly asm = typeof(VersionCheck).Assembly;
        try
        {
            // The first three hash bytes become six hex characters, for example 0a, ff, 12 gives
            // "0aff12".
            using (SHA256 sha = SHA256.Create())
                return "0.2.8-" + string.Concat(sha.ComputeHash(File.ReadAllBytes(asm.Location)).Take(3).Select(b => b.ToString("x2")));
        }
        catch
        {
            // When the file can't be read, six characters of the module's version id stand in, so
            // the suffix keeps the same length.
            return "0.2.8-" + asm.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 6);
        }
    }

    private void Start() => BuildSystem.Log.LogInfo("BranoVo build " + Build);

    private void Update()
    {
        NetworkManager manager = InstanceFinder.NetworkManager;
        // Comparing against the remembered manager means a new NetworkManager instance gets its
        // handlers registered again.
        if (manager && manager != _registeredOn)
        {
            _registeredOn = manager;
            manager.ServerManager.RegisterBroadcast<ModHello>((conn, hello, channel) =>
            {
                _heard[conn.ClientId] = hello.Build;
                // The reply goes out before any rejection, so a mismatched client learns the host
                // build and can leave on its own.
                InstanceFinder.ServerManager.Broadcast(conn, new ModHello { Build = Build }, true, Channel.Reliable);
                if (hello.Build != Build) Reject(conn, hello.Build);
            }, true);
            manager.ClientManager.RegisterBroadcast<ModHello>((hello, channel) =>
            {
                _answered = true;
                // On the host the server handler already compares builds, so only a pure client
                // acts on the reply.
                if (!InstanceFinder.IsServerStarted && hello.Build != Build) Mismatch(hello.Build);
            });
            manager.ServerManager.OnRemoteConnectionState += (conn, args) =>
            {
                if (args.ConnectionState != RemoteConnectionState.Stopped) return;
                _heard.Remove(conn.ClientId);
                _seen.Remove(conn.ClientId);
                _kicking.Remove(conn.ClientId);
            };
            manager.ClientManager.OnClientConnectionState += args =>
            {
                // Resetting at Starting lets each new connection attempt send its hello again and
                // wait for a fresh answer.
                if (args.ConnectionState == LocalConnectionState.Starting)
                {
                    _sentAt = -1f;
                    _answered = _warnedHost = _leaving = false;
                }
            };
        }

        if (InstanceFinder.IsServerStarted)
        {
            HostChecks();
            return;
        }

        if (!InstanceFinder.IsClientStarted) return;

        if (_sentAt < 0f && Player.LocalPlayer)
        {
            _sentAt = Time.time;
            InstanceFinder.ClientManager.Broadcast(new ModHello { Build = Build }, Channel.Reliable);
        }

        if (_sentAt >= 0f && !_answered && !_warnedHost && Time.time - _sentAt > AnswerWithin)
        {
            _warnedHost = true;
            Say(L10n.T("versionHostNone"));
        }
    }

    /// <summary>Kicks any remote player who hasn't reported a build within the time allowed.</summary>
    private void HostChecks()
    {
        foreach (Player player in PlayerManager.Players)
        {
            // The host's own player needs no check.
            if (!player || player.Owner == null || player.Owner.IsLocalClient) continue;

            int id = player.Owner.ClientId;
            // The clock starts the first time the host sees a player, not when it connects.
            if (!_seen.TryGetValue(id, out float since)) _seen[id] = since = Time.time;
            if (_heard.ContainsKey(id) || Time.time - since <= AnswerWithin) continue;

            NetworkConnection conn = player.Owner;
            if (conn != null && _kicking.Add(id))
            {
                Say(L10n.T("versionNoneKick", Loot.NameOf(player)));
                StartCoroutine(KickSoon(conn));
            }
        }
    }

    private static string NameOf(int clientId)
    {
        Player player = PlayerManager.Players.FirstOrDefault(x => x && x.Owner != null && x.Owner.ClientId == clientId);
        return player ? Loot.NameOf(player) : "Player " + clientId;
    }

    private void Reject(NetworkConnection conn, string build)
    {
        if (conn == null || !_kicking.Add(conn.ClientId)) return;
        Say(L10n.T("versionKick", NameOf(conn.ClientId), build, Build));
        StartCoroutine(KickSoon(conn));
    }

    private IEnumerator KickSoon(NetworkConnection conn)
    {
        // The client's own leave waits 1.5 seconds, so a client that got the reply can leave
        // before this kick.
        yield return new WaitForSeconds(2f);
        try
        {
            // The connection may have dropped during the wait, so the kick runs only if it is
            // still active.
            if (conn != null && conn.IsActive) conn.Kick(KickReason.UnusualActivity, LoggingType.Warning, "OVER 99: build mismatch");
        }
        catch (Exception e)
        {
            BuildSystem.Log.LogWarning("Version kick failed: " + e.Message);
        }
    }

    private void Mismatch(string hostBuild)
    {
        // Stops a repeated reply from starting a second leave.
        if (_leaving) return;
        _leaving = true;
        Say(L10n.T("versionLeave", Build, hostBuild));
        StartCoroutine(LeaveSoon());
    }

    private IEnumerator LeaveSoon()
    {
        yield return new WaitForSeconds(1.5f);
        try
        {
            InstanceFinder.NetworkManager.ClientManager.StopConnection();
        }
        catch (Exception e)
        {
            BuildSystem.Log.LogWarning("Leaving on a version mismatch failed: " + e.Message);
        }
    }

    private static void Say(string text)
    {
        BuildSystem.Log.LogWarning(text);
        Hud.Banner(text, 12f, Hud.Bad);
    }
}

internal static class Net
{
    /// <summary>Wraps a server broadcast handler so a message that throws is logged instead of escaping.</summary>
    public static Action<NetworkConnection, T, Channel> Safe<T>(Action<NetworkConnection, T, Channel> handler) => (conn, msg, ch) =>
    {
        try
        {
            handler(conn, msg, ch);
        }
        catch (Exception e)
        {
            BuildSystem.Log.LogError($"{typeof(T).Name} from client {conn.ClientId}: {e}");
        }
    };
}
