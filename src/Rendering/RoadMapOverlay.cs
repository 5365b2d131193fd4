/*
 * Draws road cells from the plugin's road database as small colored squares over the vanilla
 * minimap, the large map and a clan-warfare map canvas. Awake subscribes to the plugin's
 * RoadDataChanged event, and that event only marks both cached cell lists dirty, so the queries
 * run later, on the next repaint that needs them. OnGUI picks the active map image. DrawVanillaMap
 * then re-queries only the window shown by that image's uvRect, and only when data, mode or view
 * changed, before projecting each cell to local pixels and skipping cells hidden by fog.
 * DrawClanMapLayer is called from outside on each repaint, and Update uses its frame stamp to
 * notice when that map stops being drawn.
 */
using System.Collections.Generic;
using System.Reflection;
using Evtavel.FehuRoads.Core;
using Evtavel.FehuRoads.Plugin;
using UnityEngine;
using UnityEngine.UI;

namespace Evtavel.FehuRoads.Rendering;

/// <summary>
/// Draws persistent Dirt/Paved road cells over the active vanilla map textures.
/// Vanilla exploration + fog remain authoritative without re-download or full redraws.
/// </summary>
internal sealed class RoadMapOverlay : MonoBehaviour
{
    /// <summary>
    /// Query fills this list in Rebuild, and DrawVanillaMap reads it; it holds only cells inside
    /// the last queried minimap window.
    /// </summary>
    private readonly List<KeyValuePair<long, RoadType>> _visible = new();
    /// <summary>
    /// Cells inside the square bounding the clan map, queried again only when _clanMapDirty is set.
    /// </summary>
    private readonly List<KeyValuePair<long, RoadType>> _clanMapRoads = new();
    /// <summary>
    /// Together with _lastUv, this records the mode and view of the last Rebuild, so a change in
    /// either forces a re-query even if no road data changed.
    /// </summary>
    private int _lastMode = -1;
    /// <summary>
    /// -1 never equals a real rendered count, so the first clan-map frame after a reset always logs
    /// its count.
    /// </summary>
    private int _lastClanMapCount = -1, _clanMapLastFrame = -100;
    private Rect _lastUv;
    /// <summary>
    /// Invalidate sets both flags, but each renderer clears only its own, so one view rebuilding
    /// does not hide a change from the other.
    /// </summary>
    private bool _dirty = true, _clanMapDirty = true, _clanMapOpen;
    private FehuRoadsPlugin _plugin;

    /// <summary>
    /// Half-extent of the clan map in world units; world coordinates are divided by it to place
    /// cells, and cells outside this circle are dropped.
    /// </summary>
    private const float ClanMapWorldRadius = 10500f;

    /// <summary>
    /// Reflected handle to the minimap's private exploration array; if the lookup fails, IsExplored
    /// treats every cell as unexplored whenever fog is respected.
    /// </summary>
    private static readonly FieldInfo Explored = typeof(Minimap)
        .GetField("m_explored", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Ignores which cell changed and marks both cached lists stale.
    /// </summary>
    private void RoadChanged(RoadCell cell, RoadType type) => Invalidate();

    private void OnDestroy()
    {
        // Unsubscribes only if Awake found a plugin and subscribed.
        if (_plugin != null) _plugin.RoadDataChanged -= RoadChanged;
    }

    private void Awake()
    {
        var plugin = FehuRoadsPlugin.Instance;
        // With no plugin yet, no subscription is made, so road edits alone will not mark the
        // caches dirty.
        if (plugin == null) return;
        _plugin = plugin;
        plugin.RoadDataChanged += RoadChanged;
        plugin.LogInfo("[FehuRoads] Minimap hook installed");
        plugin.LogInfo("[FehuRoads] Large map overlay initialized");
    }

    internal void Invalidate()
    {
        _dirty = true;
        _clanMapDirty = true;
    }

    private void Update()
    {
        // DrawClanMapLayer stamps the frame each time it draws; more than two frames without a
        // stamp counts as closed, so the next draw re-queries and logs again.
        if (_clanMapOpen && Time.frameCount - _clanMapLastFrame > 2)
        {
            _clanMapOpen = false;
            _lastClanMapCount = -1;
        }
    }

    /// <summary>
    /// Maps each uv edge to world units as (u - 0.5) * textureSize * pixelSize, because texture
    /// coordinate 0.5 is world origin; e.g. textureSize 2048 and pixelSize 12 give 24576, and
    /// uv.xMin 0.45 becomes floor(-1228.8) = -1229.
    /// </summary>
    private void Rebuild(Minimap minimap, RawImage image)
    {
        var uv = image.uvRect;
        if (!_dirty && _lastMode == (int)minimap.m_mode && uv == _lastUv) return;
        _lastMode = (int)minimap.m_mode;
        _lastUv = uv;
        _dirty = false;

        var worldTextureSize = minimap.m_textureSize * minimap.m_pixelSize;
        // Flooring the minimum and ceiling the maximum widen the window, so partly visible edge
        // cells are still returned.
        FehuRoadsPlugin.Instance.Roads.Query(
            Mathf.FloorToInt((uv.xMin - 0.5f) * worldTextureSize),
            Mathf.FloorToInt((uv.yMin - 0.5f) * worldTextureSize),
            Mathf.CeilToInt((uv.xMax - 0.5f) * worldTextureSize),
            Mathf.CeilToInt((uv.yMax - 0.5f) * worldTextureSize),
            _visible);
    }

    private void OnGUI()
    {
        var plugin = FehuRoadsPlugin.Instance;
        var minimap = Minimap.instance;
        if (plugin == null || !plugin.Enabled.Value || minimap == null) return;
        // OnGUI also runs for layout and input events; drawing happens only during Repaint.
        if (Event.current.type != EventType.Repaint) return;

        var large = minimap.m_mode == Minimap.MapMode.Large;
        var small = minimap.m_mode == Minimap.MapMode.Small;
        // Exits when the current mode's toggle is off, or when the map is in any mode other than
        // small or large.
        if (large && !plugin.LargeMap.Value || small && !plugin.MiniMap.Value ||
            !large && !small) return;

        DrawVanillaMap(minimap, large ? minimap.m_mapImageLarge : minimap.m_mapImageSmall);
    }

    private void DrawVanillaMap(Minimap minimap, RawImage image)
    {
        if (image == null) return;
        // Runs first so _visible matches the current uv before cells are projected.
        Rebuild(minimap, image);

        var corners = new Vector3[4];
        image.rectTransform.GetWorldCorners(corners);
        // The corners are used as screen pixels with y pointing up, but IMGUI y points down, so
        // the top edge is Screen.height minus the top-right corner's y.
        var rect = new Rect(corners[0].x, Screen.height - corners[2].y,
            corners[2].x - corners[0].x, corners[2].y - corners[0].y);
        var uv = image.uvRect;
        var worldTextureSize = minimap.m_textureSize * minimap.m_pixelSize;
        // Pixels per world unit across the shown window, used as a floor on square size; e.g. a
        // 200-pixel image showing uv.width 0.02 of 24576 units gives 200 / 491.52 ≈ 0.41, so
        // squares are at least about 0.76 pixels.
        var visibleX = rect.width / (worldTextureSize * uv.width);
        var visibleY = rect.height / (worldTextureSize * uv.height);
        var plugin = FehuRoadsPlugin.Instance;
        // Inside the group, coordinates are relative to the map image's top-left corner.
        GUI.BeginGroup(rect);

        foreach (var kvp in _visible)
        {
            RoadDatabase.Decode(kvp.Key, out var x, out var y);
            var type = kvp.Value;
            if (!TypeEnabled(plugin, type)) continue;

            // Inverse of the mapping in Rebuild: world units to a normalized texture coordinate.
            var mapX = (x / minimap.m_pixelSize + minimap.m_textureSize * 0.5f) / minimap.m_textureSize;
            var mapY = (y / minimap.m_pixelSize + minimap.m_textureSize * 0.5f) / minimap.m_textureSize;
            if (!IsExplored(minimap, mapX, mapY, plugin.RespectFog.Value)) continue;

            var localX = (mapX - uv.x) / uv.width * rect.width;
            // Texture v grows upward while GUI y grows downward, hence the 1 minus flip.
            var localY = (1f - (mapY - uv.y) / uv.height) * rect.height;
            var baseWidth = type == RoadType.Paved ? plugin.PavedWidth.Value : plugin.DirtWidth.Value;
            var width = Mathf.Max(baseWidth, visibleX + 0.35f);
            var height = Mathf.Max(baseWidth, visibleY + 0.35f);
            GUI.color = type == RoadType.Paved ? plugin.PavedColor : plugin.DirtColor;
            GUI.DrawTexture(new Rect(localX - width * 0.5f, localY - height * 0.5f, width, height), Texture2D.whiteTexture);
        }

        GUI.EndGroup();
        // Resets the global GUI tint so later IMGUI drawing in the frame is not colored like the
        // last road.
        GUI.color = Color.white;
    }

    /// <summary>
    /// local is the canvas rect in group coordinates; center is where world origin lands, because
    /// px equals center.x when x is 0; baseDiameter times zoom is the pixel span of the full 2 *
    /// ClanMapWorldRadius.
    /// </summary>
    internal void DrawClanMapLayer(Rect local, Vector2 center, float baseDiameter, float zoom)
    {
        var plugin = FehuRoadsPlugin.Instance;
        if (plugin == null || !plugin.Enabled.Value || !plugin.KingdomsMap.Value ||
            Event.current.type != EventType.Repaint) return;

        _clanMapLastFrame = Time.frameCount;
        // The first repaint after opening forces a re-query and writes the attach diagnostics
        // once.
        if (!_clanMapOpen)
        {
            _clanMapOpen = true;
            _clanMapDirty = true;
            plugin.LogInfo("[FehuRoads] FCW tactical UI OPEN");
            plugin.LogInfo("[FehuRoads] FCW tactical root path=IMGUI/EvtavelClanWarfare.UI.ClanWorldMapPanel/DrawCanvas");
            plugin.LogInfo("[FehuRoads] FCW tactical parent path=GUI.BeginGroup(canvas) instance=static");
            plugin.LogInfo("[FehuRoads] FCW tactical layer attached after=DrawPolygons before=ClanMapDrawingUi.Render");
        }
        if (_clanMapDirty)
        {
            // Queries the square that bounds the map circle; the circle test is applied per cell
            // below.
            plugin.Roads.Query(-(int)ClanMapWorldRadius, -(int)ClanMapWorldRadius,
                (int)ClanMapWorldRadius, (int)ClanMapWorldRadius, _clanMapRoads);
            _clanMapDirty = false;
        }

        var radius = baseDiameter * 0.5f * zoom;
        // Pixels per world unit; e.g. baseDiameter 600 at zoom 2 gives 1200 / 21000 ≈ 0.057, so
        // squares are at least about 0.41 pixels wide.
        var cellPx = baseDiameter * zoom / (ClanMapWorldRadius * 2f);
        var rendered = 0;
        foreach (var kvp in _clanMapRoads)
        {
            RoadDatabase.Decode(kvp.Key, out var x, out var y);
            var type = kvp.Value;
            if (!TypeEnabled(plugin, type)) continue;
            // Drops the corner cells of the queried square that lie outside the circular map.
            if ((long)x * x + (long)y * y > (long)(ClanMapWorldRadius * ClanMapWorldRadius)) continue;

            var minimap = Minimap.instance;
            if (plugin.RespectFog.Value)
            {
                // With fog respected but no minimap to check exploration against, the cell is
                // hidden.
                if (minimap == null) continue;
                var mapX = (x / minimap.m_pixelSize + minimap.m_textureSize * 0.5f) / minimap.m_textureSize;
                var mapY = (y / minimap.m_pixelSize + minimap.m_textureSize * 0.5f) / minimap.m_textureSize;
                if (!IsExplored(minimap, mapX, mapY, true)) continue;
            }

            var px = center.x + x / ClanMapWorldRadius * radius;
            // World y points up on the canvas, so it is subtracted from the center.
            var py = center.y - y / ClanMapWorldRadius * radius;
            // Culls cells pushed off the canvas by zoom.
            if (px < 0f || py < 0f || px > local.width || py > local.height) continue;
            var baseWidth = type == RoadType.Paved ? plugin.PavedWidth.Value : plugin.DirtWidth.Value;
            var width = Mathf.Max(baseWidth, cellPx + 0.35f);
            GUI.color = type == RoadType.Paved ? plugin.PavedColor : plugin.DirtColor;
            GUI.DrawTexture(new Rect(px - width * 0.5f, py - width * 0.5f, width, width), Texture2D.whiteTexture);
            rendered++;
        }
        GUI.color = Color.white;
        // Logs only when the drawn count changes, so steady frames add nothing to the log.
        if (rendered != _lastClanMapCount)
        {
            _lastClanMapCount = rendered;
            plugin.LogInfo("[FehuRoads] FCW tactical renderer roadCells=" + _clanMapRoads.Count +
                " rendered=" + rendered + " canvas=" + local.width.ToString("F0") + "x" +
                local.height.ToString("F0") + " zoom=" + zoom.ToString("F2"));
        }
    }

    /// <summary>
    /// Passes unless the cell's own type toggle is off; types other than Dirt and Paved always
    /// pass.
    /// </summary>
    private static bool TypeEnabled(FehuRoadsPlugin plugin, RoadType type)
    {
        return (type != RoadType.Dirt || plugin.DirtEnabled.Value) && (type != RoadType.Paved || plugin.PavedEnabled.Value);
    }

    /// <summary>
    /// When required, rounds the normalized coordinate to the nearest exploration texel, stored
    /// row-major as y * textureSize + x; out-of-range texels and an unavailable array count as
    /// unexplored.
    /// </summary>
    private static bool IsExplored(Minimap minimap, float mapX, float mapY, bool required)
    {
        if (!required) return true;
        var values = Explored == null ? null : Explored.GetValue(minimap) as bool[];
        var x = Mathf.RoundToInt(mapX * minimap.m_textureSize);
        var y = Mathf.RoundToInt(mapY * minimap.m_textureSize);
        return values != null && x >= 0 && y >= 0 &&
               x < minimap.m_textureSize && y < minimap.m_textureSize &&
               values[y * minimap.m_textureSize + x];
    }
}
