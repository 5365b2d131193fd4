/*
 * Boots the road mod under BepInEx: it binds settings, builds a client road store, a network
 * client and a server grid component, installs Harmony hooks and registers a console command.
 * Roads resolves to the server store once its world is ready and to the client store otherwise.
 * Each frame it ticks the server, adds or removes the map overlay depending on whether the process
 * can draw, then ticks the network client. Changes from both stores are re-raised through
 * RoadDataChanged, and chunk changes or client world and snapshot steps invalidate the overlay.
 */
using Evtavel.FehuRoads.Commands;
using Evtavel.FehuRoads.Core;
using Evtavel.FehuRoads.Detection;
using Evtavel.FehuRoads.Integration;
using Evtavel.FehuRoads.Networking;
using Evtavel.FehuRoads.Rendering;
using Evtavel.FehuRoadsGrid;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Evtavel.FehuRoads.Plugin;
 
[BepInPlugin("evtavel.fehuroads", "Fehu Roads", "420.2.0")]
[BepInDependency("com.evtavel.clanwarfare", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("evtavel.fehuroads.grid", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class FehuRoadsPlugin : BaseUnityPlugin, IRoadDataProvider
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; stays null when Awake bails out because the legacy
    /// grid mod is loaded.
    /// </summary>
    internal static FehuRoadsPlugin? Instance;
    private bool _commandsRegistered;
    private RoadDatabase _roads = null!;
    private ClientRoadNetwork _network = null!;
    private RoadMapOverlay? _overlay;
    private Harmony? _harmony;
    private long _worldUid; private bool _snapshotComplete;
    internal ConfigEntry<bool> Enabled = null!, LargeMap = null!, MiniMap = null!, KingdomsMap = null!, RespectFog = null!;
    internal ConfigEntry<bool> DirtEnabled = null!, PavedEnabled = null!, NetworkEnabled = null!, DebugLogging = null!;
    internal ConfigEntry<string> DirtColorHex = null!, PavedColorHex = null!;
    internal ConfigEntry<float> DirtWidth = null!, PavedWidth = null!;
    internal GridPlugin Server { get; private set; } = null!;
    public event System.Action<RoadCell, RoadType>? RoadDataChanged;
    /// <summary>
    /// The connectivity queries below go only to the server, but this lookup falls back to the
    /// client store so map drawing and GetRoadType keep working without a ready server world.
    /// </summary>
    internal RoadDatabase Roads => Server != null && Server.WorldReady ? Server.Roads : _roads;
    internal long WorldUid => _worldUid; internal bool SnapshotComplete => _snapshotComplete;
    internal RoadMapOverlay? Overlay => _overlay;
    internal bool FcwTacticalAttached { get; private set; }
    void Awake()
    {
        // With the legacy grid plugin present the component disables itself before any field is
        // set, so Update never runs and OnDestroy exits at its Instance check.
        if (Chainloader.PluginInfos.ContainsKey("evtavel.fehuroads.grid"))
        {
            Logger.LogError($"[FehuRoads] Unified mod DISABLED: legacy FehuRoadsGrid is installed. Stop Valheim and manually remove FehuRoadsGrid.dll; keep both configuration files and config/FehuRoads data.");
            enabled = false;
            return;
        }
        Instance = this;
        Enabled = Config.Bind("General","Enabled",true,"Enable road display.");
        LargeMap = Config.Bind("Display","ShowOnLargeMap",true,"Show roads on the M map."); MiniMap = Config.Bind("Display","ShowOnMinimap",true,"Show roads on the HUD minimap."); KingdomsMap = Config.Bind("Display","ShowOnKingdomsMap",true,"Show roads with the Clan Warfare map."); RespectFog = Config.Bind("Display","RespectFogOfWar",true,"Do not draw in unexplored map areas.");
        DirtEnabled = Config.Bind("DirtRoad","Enabled",false,"Show dirt roads."); PavedEnabled = Config.Bind("PavedRoad","Enabled",true,"Show paved roads.");
        DirtColorHex = Config.Bind("DirtRoad","Color","#D8B27DD0","Warm packed-earth color and opacity."); PavedColorHex = Config.Bind("PavedRoad","Color","#B2B6BBD0","Cool stone color and opacity.");
        DirtWidth = Config.Bind("DirtRoad","WidthMultiplier",2f,"Minimum display pixels."); PavedWidth = Config.Bind("PavedRoad","WidthMultiplier",2f,"Minimum display pixels.");
        NetworkEnabled = Config.Bind("Network","EnableSynchronization",true,"Receive authoritative server road chunks.");
        DebugLogging = Config.Bind("Debug","EnableDebugLogging",false,"Enable diagnostic logging.");
        // Both stores forward their Changed events through ForwardChange, so RoadDataChanged
        // subscribers see edits from either without knowing which one is active.
        _roads = new RoadDatabase(); _roads.Changed += ForwardChange;
        _network = new ClientRoadNetwork(this);
        Server = new GridPlugin(Config, Logger);
        Server.Roads.Changed += ForwardChange;
        Server.Roads.ChunkChanged += ServerChunkChanged;
        Logger.LogInfo("[FehuRoads] Unified plugin loaded version=420.2.0");
        Logger.LogInfo("[FehuRoads] RPC/network initialized");
        // InstallTerrainHook creates _harmony, so it must run before PatchAll and the FCW install,
        // which both use it.
        InstallTerrainHook(); _harmony!.PatchAll(typeof(FehuRoadsPlugin).Assembly);
        try { FcwCompatibility.Install(_harmony, this); } catch (System.Exception exception) { Logger.LogError("[FehuRoads] FCW road access integration unavailable: " + exception); }
        FehuRoadsCommands.Register(this);
        _commandsRegistered = true;
    }
    /// <summary>
    /// Prefixes the clan-warfare map panel's Render, found by type name in that plugin's assembly;
    /// it is retried each time a new overlay is created until it succeeds once.
    /// </summary>
    private void InstallFcwTacticalBridge()
    {
        if (FcwTacticalAttached) return;
        if (!Chainloader.PluginInfos.TryGetValue("com.evtavel.clanwarfare", out PluginInfo fcw) || fcw?.Instance == null)
        {
            Logger.LogInfo("[FehuRoads] FCW map bridge not present; vanilla maps remain enabled");
            return;
        }
        Logger.LogInfo("[FehuRoads] FCW map bridge detected");
        try
        {
            Assembly assembly = fcw.Instance.GetType().Assembly;
            System.Type? panel = assembly.GetType("EvtavelClanWarfare.UI.ClanMapDrawingUi", false);
            MethodInfo? render = panel == null ? null : AccessTools.DeclaredMethod(panel, "Render");
            MethodInfo? bridge = AccessTools.DeclaredMethod(typeof(FcwTacticalMapBridge), nameof(FcwTacticalMapBridge.BeforeClanMapDrawings));
            // A missing type or method becomes an exception so the catch below logs one warning
            // and leaves vanilla maps in use.
            if (render == null || bridge == null) throw new System.MissingMethodException("EvtavelClanWarfare.UI.ClanMapDrawingUi.Render");
            _harmony!.Patch(render, prefix: new HarmonyMethod(bridge));
            FcwTacticalAttached = true;
            Logger.LogInfo("[FehuRoads] FCW ClanMap bridge installed; waiting for actual ClanWorldMapPanel canvas");
        }
        catch (System.Exception exception) { Logger.LogWarning("[FehuRoads] FCW tactical road layer unavailable; vanilla maps remain active: " + exception.Message); }
    }
    /// <summary>
    /// Hooks TerrainOp.Awake with a postfix from TerrainPaintClient; on failure the plugin keeps
    /// running without terrain change hints.
    /// </summary>
    private void InstallTerrainHook()
    {
        _harmony = new Harmony("evtavel.fehuroads");
        try
        {
            MethodInfo original = AccessTools.DeclaredMethod(typeof(TerrainOp), "Awake");
            MethodInfo handler = AccessTools.DeclaredMethod(typeof(TerrainPaintClient), nameof(TerrainPaintClient.TerrainOpPostfix));
            if (original == null || handler == null) throw new System.MissingMethodException("TerrainOp.Awake()");
            _harmony.Patch(original, postfix: new HarmonyMethod(handler));
            Logger.LogInfo("[FehuRoads] Terrain change hint hook installed: TerrainOp.Awake()");
        }
        catch (System.Exception exception) { Logger.LogError("[FehuRoads] Terrain change hook failed; client networking and rendering remain active: " + exception); }
    }
    private void Update()
    {
        Server.Update();
        // Drawing is possible only with a live ZNet that is not a dedicated server and a real
        // graphics device, which excludes headless runs.
        bool visible = ZNet.instance != null && !ZNet.instance.IsDedicated() && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        if (visible && _overlay == null) { _overlay = gameObject.AddComponent<RoadMapOverlay>(); InstallFcwTacticalBridge(); }
        // When visibility is lost the overlay is destroyed; a later visible frame adds a fresh one
        // and retries the FCW bridge.
        if (!visible && _overlay != null) { Destroy(_overlay); _overlay = null; }
        _network.Update();
    }
    private void ServerChunkChanged(RoadChunkCoord coord, uint revision) { InvalidateRender(); }
    /// <summary>
    /// Ends the server world, resets the network session and clears the client world, in that
    /// order; each guard allows calling it when parts were never built.
    /// </summary>
    internal void EndSession() { if (Server != null) Server.EndWorld(); if (_network != null) _network.ResetSession(); EndWorld(); }
    private void ForwardChange(RoadCell cell, RoadType type) { RoadDataChanged?.Invoke(cell, type); }
    /// <summary>
    /// The same uid again is a no-op, so repeated world announcements don't wipe received chunks; a
    /// new uid clears the client store and marks the snapshot incomplete.
    /// </summary>
    internal void BeginWorld(long uid) { if (_worldUid == uid) return; _worldUid = uid; _snapshotComplete = false; _roads.Clear(); InvalidateRender(); }
    internal void EndWorld() { if (_worldUid == 0) return; _worldUid = 0; _snapshotComplete = false; _roads.Clear(); InvalidateRender(); }
    internal void BeginSnapshot() { _snapshotComplete = false; _roads.Clear(); InvalidateRender(); }
    internal void ApplyChunk(RoadChunkData chunk) { if (_roads.ReplaceChunk(chunk)) InvalidateRender(); }
    /// <summary>
    /// Idempotent: only the first completion after a reset triggers a redraw.
    /// </summary>
    internal void CompleteSnapshot() { if (_snapshotComplete) return; _snapshotComplete = true; InvalidateRender(); }
    /// <summary>
    /// Positions map to cells by rounding x and z, so (10.4, y, -3.6) reads cell (10, -4).
    /// </summary>
    public RoadType GetRoadType(Vector3 p) { return Roads.Get(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z)); }
    /// <summary>
    /// An unparsable hex string falls back to the built-in colour instead of failing.
    /// </summary>
    internal Color DirtColor => ColorUtility.TryParseHtmlString(DirtColorHex.Value, out Color c) ? c : new Color(.85f,.70f,.49f,.82f);
    internal Color PavedColor => ColorUtility.TryParseHtmlString(PavedColorHex.Value, out Color c) ? c : new Color(.70f,.71f,.73f,.82f);
    /// <summary>
    /// Walks every entry of whichever store Roads resolves to; role is host or dedicated only when
    /// the server world is ready, otherwise client, and the world id prints in hex.
    /// </summary>
    internal string Stats() { int dirt=0; int paved=0; foreach(KeyValuePair<long,RoadType> e in Roads.Entries) if(e.Value==RoadType.Dirt)dirt++; else if(e.Value==RoadType.Paved)paved++; bool server=Server != null && Server.WorldReady; string role=server ? (ZNet.instance.IsDedicated()?"dedicated":"host"):"client"; long world=server?Server.WorldUid:_worldUid; return $"FehuRoads role={role} protocol={RoadProtocol.Version} world={world:X} snapshot={_snapshotComplete} chunks={Roads.ChunkCount} dirt={dirt} paved={paved}"; }
    internal void InvalidateRender() { if (_overlay != null) _overlay.Invalidate(); }
    internal void SendRoadUpdate(IList<KeyValuePair<long, RoadType>> cells) { _network.SendRoadUpdate(cells); }
    internal void LogInfo(string message) { Logger.LogInfo(message); }
    internal void LogWarning(string message) { Logger.LogWarning(message); }
    /// <summary>
    /// These connectivity queries need a ready server world; without one they return false or None.
    /// </summary>
    public bool IsConnectedByRoad(Vector3 from, Vector3 to) { return Server != null && Server.WorldReady && Server.IsConnectedByRoad(from, to); }
    public bool IsConnectedByPavedRoad(Vector3 from, Vector3 to) { return Server != null && Server.WorldReady && Server.IsConnectedByPavedRoad(from, to); }
    public bool FindRoadConnection(Vector3 from, Vector3 to, out RoadConnectionStatus status) { status = GetConnectionStatus(from, to); return status == RoadConnectionStatus.Connected; }
    public RoadConnectionStatus GetConnectionStatus(Vector3 from, Vector3 to) { return Server == null || !Server.WorldReady ? RoadConnectionStatus.None : Server.GetConnectionStatus(from, to); }
    public bool TryGetClanAffiliation(Vector3 position, out RoadClanAffiliation affiliation) { return ClanAffiliationService.TryGetAffiliation(position, out affiliation); }
    /// <summary>
    /// Ends the session, drops the overlay and command, detaches event handlers, disposes the
    /// server, clears FCW hooks, then removes every Harmony patch made under this id.
    /// </summary>
    void OnDestroy()
    {
        // Stops a disabled or duplicate instance from tearing down state it never set up.
        if (Instance != this) return;
        EndSession();
        if (_overlay != null) Destroy(_overlay);
        if (_commandsRegistered) FehuRoadsCommands.Unregister();
        if (Server != null) { Server.Roads.Changed -= ForwardChange; Server.Roads.ChunkChanged -= ServerChunkChanged; Server.Dispose(); }
        if (_roads != null) _roads.Changed -= ForwardChange;
        FcwCompatibility.Clear(this);
        if (_harmony != null) _harmony.UnpatchSelf();
        Instance = null;
    }
}
