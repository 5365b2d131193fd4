/*
 * The server's authoritative road grid. Update begins a world once ZNet runs as a server with a
 * world: it loads roads_{world}.bin from the FehuRoads config folder, registers the Request and
 * Update RPCs and backfills roads already painted into the loaded terrain. Requests are answered
 * with Begin, one Chunk per chunk and End to the sender; cells from clients' updates and from the
 * local player are recorded, and each chunk they change is broadcast to everybody on the next
 * Update. Its own settings decide whether stone (paved) and dirt roads are recorded at all. The
 * world is saved when it ends and on Dispose.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Evtavel.FehuRoads.Core;
using Evtavel.FehuRoads.Detection;
using Evtavel.FehuRoads.Networking;
using Evtavel.FehuRoads.Persistence;
using Evtavel.FehuRoads.Plugin;
using HarmonyLib;
using UnityEngine;

namespace Evtavel.FehuRoadsGrid;

public sealed class GridPlugin
{
    private readonly ManualLogSource _logger;
    private readonly ConfigEntry<bool> _stoneRoads, _dirtRoads;
    private readonly RoadConnectivityService _connectivity;
    private readonly TerrainRoadDetector _detector;
    private readonly RpcBindings _bindings = new();
    private readonly HashSet<RoadChunkCoord> _changedChunks = new();
    private RoadPersistence? _persistence;

    public GridPlugin(ConfigFile config, ManualLogSource logger)
    {
        _logger = logger;
        _stoneRoads = config.Bind("Server", "RecordStoneRoads", true, "Record paved (stone) roads on the server grid.");
        _dirtRoads = config.Bind("Server", "RecordDirtRoads", true, "Record dirt roads on the server grid.");
        _connectivity = new RoadConnectivityService(Roads);
        _detector = new TerrainRoadDetector(Roads);
        Roads.ChunkChanged += (coord, revision) => { if (WorldReady) _changedChunks.Add(coord); };
    }

    public RoadDatabase Roads { get; } = new();
    public bool WorldReady { get; private set; }
    public long WorldUid { get; private set; }

    public void Update()
    {
        var znet = ZNet.instance;
        var rpc = ZRoutedRpc.instance;
        var serving = znet != null && rpc != null && znet.IsServer() && ZNet.World != null;
        if (WorldReady && (!serving || znet!.GetWorldUID() != WorldUid || !_bindings.IsCurrent(rpc!))) EndWorld();
        if (!WorldReady && serving) BeginWorld(znet!, rpc!);
        if (!WorldReady) return;
        foreach (var coord in _changedChunks) rpc!.InvokeRoutedRPC(ZRoutedRpc.Everybody, "FehuRoads_Chunk", RoadProtocol.EncodeChunk(WorldUid, Roads.GetChunk(coord)));
        _changedChunks.Clear();
    }

    private void BeginWorld(ZNet znet, ZRoutedRpc rpc)
    {
        WorldUid = znet.GetWorldUID();
        _persistence = new RoadPersistence(Path.Combine(Paths.ConfigPath, "FehuRoads"), ZNet.World!.m_name);
        Roads.Clear();
        var loaded = _persistence.Load(Roads);
        _bindings.Register(rpc, "FehuRoads_Request", OnRequest);
        _bindings.Register(rpc, "FehuRoads_Update", OnUpdate);
        WorldReady = true;
        _logger.LogInfo($"[FehuRoads] Server world ready world={WorldUid:X} name={ZNet.World.m_name} loaded={loaded} chunks={Roads.ChunkCount} cells={Roads.Count}");
        var backfill = new LegacyScanResult();
        foreach (var comp in TerrainComp.s_loaded)
        {
            var scan = _detector.ScanLegacy(comp, _stoneRoads.Value, _dirtRoads.Value);
            backfill.PavedFound += scan.PavedFound; backfill.DirtFound += scan.DirtFound;
            backfill.NewRoadCells += scan.NewRoadCells; backfill.AlreadyKnown += scan.AlreadyKnown;
        }
        _logger.LogInfo($"[FehuRoads] Legacy backfill paved={backfill.PavedFound} dirt={backfill.DirtFound} new={backfill.NewRoadCells} known={backfill.AlreadyKnown}");
    }

    /// <summary>Saves and empties the grid; nothing happens while no world is ready.</summary>
    public void EndWorld()
    {
        if (!WorldReady) return;
        _persistence!.Save(Roads);
        _logger.LogInfo($"[FehuRoads] Server world saved world={WorldUid:X} cells={Roads.Count}");
        _bindings.Clear();
        WorldReady = false;
        WorldUid = 0;
        _changedChunks.Clear();
        Roads.Clear();
    }

    public void Dispose() => EndWorld();

    public void ReceiveLocal(IList<KeyValuePair<long, RoadType>> cells) => Apply(cells);

    /// <summary>Records the road vertices of a patch the server's terrain just painted.</summary>
    internal void Scan(TerrainComp comp)
    {
        var result = _detector.Scan(comp, _stoneRoads.Value, _dirtRoads.Value);
        if (result.Changed > 0) _logger.LogInfo($"[FehuRoads] Terrain scan paved={result.Paved} dirt={result.Dirt} changed={result.Changed}");
    }

    public bool IsConnectedByRoad(Vector3 from, Vector3 to) => _connectivity.IsConnectedByRoad(from, to);
    public bool IsConnectedByPavedRoad(Vector3 from, Vector3 to) => _connectivity.IsConnectedByPavedRoad(from, to);
    public RoadConnectionStatus GetConnectionStatus(Vector3 from, Vector3 to) => _connectivity.GetConnectionStatus(from, to);

    private void OnRequest(long sender, ZPackage package)
    {
        if (!RoadProtocol.ReadAndValidateHeader(package, WorldUid)) return;
        var rpc = ZRoutedRpc.instance!;
        rpc.InvokeRoutedRPC(sender, "FehuRoads_Begin", RoadProtocol.Header(WorldUid));
        foreach (var chunk in Roads.Chunks) rpc.InvokeRoutedRPC(sender, "FehuRoads_Chunk", RoadProtocol.EncodeChunk(WorldUid, chunk));
        rpc.InvokeRoutedRPC(sender, "FehuRoads_End", RoadProtocol.Header(WorldUid));
        _logger.LogInfo($"[FehuRoads] Snapshot sent peer={sender} chunks={Roads.ChunkCount}");
    }

    private void OnUpdate(long sender, ZPackage package)
    {
        if (RoadProtocol.TryDecodeUpdate(package, WorldUid, out var cells))
            _logger.LogInfo($"[FehuRoads] Update received peer={sender} cells={cells.Count} changed={Apply(cells)}");
    }

    /// <summary>Writes each cell whose type is recorded; None always clears. Returns the cells changed.</summary>
    private int Apply(IEnumerable<KeyValuePair<long, RoadType>> cells)
    {
        var changed = 0;
        if (!WorldReady) return changed;
        foreach (var cell in cells)
        {
            if (cell.Value == RoadType.Paved && !_stoneRoads.Value || cell.Value == RoadType.Dirt && !_dirtRoads.Value) continue;
            RoadDatabase.Decode(cell.Key, out var x, out var z);
            if (Roads.Set(x, z, cell.Value)) changed++;
        }
        return changed;
    }
}

/// <summary>After the server's terrain applies paint to a patch, the grid scans that patch.</summary>
[HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.ApplyOperation))]
internal static class ServerTerrainScanPatch
{
    private static void Postfix(TerrainComp __instance)
    {
        var server = FehuRoadsPlugin.Instance == null ? null : FehuRoadsPlugin.Instance.Server;
        if (server != null && server.WorldReady) server.Scan(__instance);
    }
}
