/*
 * Keeps a client's road data in step with the host through routed RPCs. Update runs each frame. It
 * tears state down when networking is off or the network objects vanish or are replaced, and it
 * lets a listen host use its own data directly. On a connected client it registers the Begin,
 * Chunk and End handlers once, starts a world when the world id changes, and requests a snapshot,
 * retrying every 10 seconds until the plugin reports completion. Incoming messages count only from
 * the server peer and with a header for the current world. Outgoing cell lists are split into
 * batches of at most 512.
 */
using System.Collections.Generic;
using Evtavel.FehuRoads.Core;
using Evtavel.FehuRoads.Plugin;
using UnityEngine;

namespace Evtavel.FehuRoads.Networking;

internal sealed class ClientRoadNetwork
{
    private const int ProtocolVersion = RoadProtocol.Version;
    private const int DeltaChunkCells = 512;
    private readonly FehuRoadsPlugin _plugin;
    private readonly RpcBindings _bindings = new();
    private bool _registered, _snapshotRequested;
    private long _requestedWorld;
    private ZRoutedRpc _routedRpc;
    private float _retrySnapshot;

    internal ClientRoadNetwork(FehuRoadsPlugin plugin) { _plugin = plugin; }

    internal void Update()
    {
        if (!_plugin.NetworkEnabled.Value) { ResetSession(); return; }
        var znet = ZNet.instance;
        var rpc = ZRoutedRpc.instance;
        if (znet == null || rpc == null) { ResetSession(); return; }
        // A new ZRoutedRpc instance means a new session: handlers on the old instance are removed
        // before the new one is adopted.
        if (_routedRpc != rpc) { ResetSession(); _routedRpc = rpc; }
        if (znet.IsServer())
        {
            // A non-dedicated server uses its own server state once it is ready, beginning the
            // world and marking the snapshot complete on every such frame instead of requesting
            // one.
            if (!znet.IsDedicated() && _plugin.Server.WorldReady)
            {
                _plugin.BeginWorld(znet.GetWorldUID());
                _plugin.CompleteSnapshot();
            }
            return;
        }
        // Losing the connection, peer or world resets only the world state; handler registrations
        // stay in place.
        if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) { ResetWorld(); return; }
        if (znet.GetServerPeer() == null || ZNet.World == null) { ResetWorld(); return; }

        if (!_registered)
        {
            _bindings.Register(rpc, "FehuRoads_Begin", OnBegin);
            _bindings.Register(rpc, "FehuRoads_Chunk", OnChunk);
            _bindings.Register(rpc, "FehuRoads_End", OnEnd);
            _registered = true;
            _plugin.LogInfo("[FehuRoads] Protocol registered version=" + ProtocolVersion);
        }

        var world = znet.GetWorldUID();
        // Id 0 means no world is known yet, so nothing is requested.
        if (world == 0) return;
        if (world != _requestedWorld)
        {
            _requestedWorld = world;
            _snapshotRequested = false;
            _plugin.BeginWorld(world);
        }

        // Requests again only while the snapshot is incomplete, and only if no request is pending
        // or the 10-second retry time has passed.
        if (_plugin.SnapshotComplete || (_snapshotRequested && Time.time < _retrySnapshot)) return;
        _snapshotRequested = true;
        _retrySnapshot = Time.time + 10f;
        rpc.InvokeRoutedRPC("FehuRoads_Request", RoadProtocol.Header(world));
        _plugin.LogInfo("[FehuRoads] Snapshot requested world=" + world.ToString("X"));
    }

    private void ResetWorld()
    {
        // EndWorld runs here only if a world had been started by this object.
        if (_requestedWorld != 0) _plugin.EndWorld();
        _requestedWorld = 0;
        _snapshotRequested = false;
    }

    /// <summary>
    /// Full reset: removes the RPC handlers and clears _registered, so the next connected Update
    /// registers them again.
    /// </summary>
    internal void ResetSession()
    {
        _plugin.EndWorld();
        _bindings.Clear();
        ResetWorld();
        _registered = false;
        _routedRpc = null;
    }

    internal void SendRoadUpdate(IList<KeyValuePair<long, RoadType>> cells)
    {
        var znet = ZNet.instance;
        var rpc = ZRoutedRpc.instance;
        if (!_plugin.NetworkEnabled.Value) return;
        // On the server, batches go straight to the local server object instead of over the
        // network, using the same 512-cell slicing.
        if (znet != null && znet.IsServer())
        {
            if (cells == null) return;
            for (var offset = 0; offset < cells.Count; offset += DeltaChunkCells)
            {
                var batch = new List<KeyValuePair<long, RoadType>>();
                for (var i = offset; i < cells.Count && i < offset + DeltaChunkCells; i++) batch.Add(cells[i]);
                _plugin.Server.ReceiveLocal(batch);
            }
            return;
        }
        // Without registration, a started world, a server peer or a live connection, the cells are
        // dropped without any message.
        if (!_registered || cells == null || cells.Count == 0 || _plugin.WorldUid == 0 || znet == null || rpc == null ||
            ZNet.World == null || znet.GetServerPeer() == null || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
        // Slices into messages of at most DeltaChunkCells; e.g. 1,100 cells go out as 512, 512 and
        // 76.
        for (var offset = 0; offset < cells.Count; offset += DeltaChunkCells)
        {
            var batch = new List<KeyValuePair<long, RoadType>>();
            for (var i = offset; i < cells.Count && i < offset + DeltaChunkCells; i++) batch.Add(cells[i]);
            rpc.InvokeRoutedRPC("FehuRoads_Update", RoadProtocol.EncodeUpdate(_plugin.WorldUid, batch));
        }
        _plugin.LogInfo("[FehuRoads] Sending road update cells=" + cells.Count);
    }

    private bool IsServer(long sender)
    {
        var peer = ZNet.instance == null ? null : ZNet.instance.GetServerPeer();
        // Matches the sender against the server peer's uid, so messages routed from other peers
        // are ignored.
        return peer != null && peer.m_uid == sender;
    }

    private void OnBegin(long sender, ZPackage package)
    {
        if (IsServer(sender) && RoadProtocol.ReadAndValidateHeader(package, _plugin.WorldUid))
            _plugin.BeginSnapshot();
    }

    private void OnChunk(long sender, ZPackage package)
    {
        if (IsServer(sender) && RoadProtocol.TryDecodeChunk(package, _plugin.WorldUid, out var chunk))
        {
            _plugin.ApplyChunk(chunk);
            _plugin.LogInfo("[FehuRoads] Delta received world=" + _plugin.WorldUid.ToString("X") + " cells=" + chunk.Cells.Length);
        }
    }

    private void OnEnd(long sender, ZPackage package)
    {
        if (IsServer(sender) && RoadProtocol.ReadAndValidateHeader(package, _plugin.WorldUid))
        {
            // Marking the snapshot complete stops the retry requests in Update.
            _plugin.CompleteSnapshot();
            _plugin.LogInfo("[FehuRoads] Snapshot received chunks=" + _plugin.Roads.ChunkCount + " cells=" + _plugin.Roads.Count);
        }
    }
}

/// <summary>
/// Records which entries in ZRoutedRpc's private m_functions table were added here, so Clear
/// removes those and nothing else.
/// </summary>
internal sealed class RpcBindings
{
    private static readonly System.Reflection.FieldInfo Functions =
        HarmonyLib.AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
    private readonly Dictionary<int, object> _owned = new();
    private ZRoutedRpc _rpc;

    internal bool IsCurrent(ZRoutedRpc rpc) { return ReferenceEquals(_rpc, rpc); }

    internal void Register(ZRoutedRpc rpc, string name, System.Action<long, ZPackage> handler)
    {
        // Moving to a different rpc instance first drops ownership of the previous instance's
        // entries.
        if (!IsCurrent(rpc)) { Clear(); _rpc = rpc; }
        var functions = (System.Collections.IDictionary)Functions.GetValue(rpc);
        var hash = name.GetStableHashCode();
        // Refuses a name whose hash is already in the table, whoever registered it.
        if (functions.Contains(hash)) throw new System.InvalidOperationException("FehuRoads RPC already registered: " + name);
        rpc.Register<ZPackage>(name, handler);
        // Keeps the exact handler object placed in the table, for the identity check in Clear.
        _owned.Add(hash, functions[hash]);
    }

    internal void Clear()
    {
        if (_rpc != null)
        {
            var functions = (System.Collections.IDictionary)Functions.GetValue(_rpc);
            // Removes an entry only while it is still the object added here; an entry replaced by
            // someone else is left alone.
            foreach (var item in _owned) if (functions[item.Key] == item.Value) functions.Remove(item.Key);
        }
        _owned.Clear();
        _rpc = null;
    }
}
