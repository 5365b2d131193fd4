/*
 * Given a TerrainOp that clears paint within 32 units of the local player, maps Dirt and Paved
 * paint to road types and Cultivate and Reset to None, ignoring other paint types. It then
 * collects every integer world cell inside the clamped paint radius and sends the list through the
 * plugin.
 */
using Evtavel.FehuRoads.Core;
using Evtavel.FehuRoads.Plugin;
using System.Collections.Generic;
using UnityEngine;

namespace Evtavel.FehuRoads.Detection;
internal static class TerrainPaintClient
{
    internal static void TerrainOpPostfix(TerrainOp __instance)
    {
        if (!__instance) return;
        var pos = __instance.transform.position;
        var settings = __instance.m_settings;
        var plugin = FehuRoadsPlugin.Instance;
        var player = Player.m_localPlayer;
        if (!plugin || !player || settings == null || !settings.m_paintCleared || Vector3.Distance(player.transform.position, pos) > 32f) return;
        RoadType type;
        switch (settings.m_paintType)
        {
            case TerrainModifier.PaintType.Dirt: type = RoadType.Dirt; break;
            case TerrainModifier.PaintType.Paved: type = RoadType.Paved; break;
            case TerrainModifier.PaintType.Cultivate:
            // Cultivate and Reset send their cells with type None.
            case TerrainModifier.PaintType.Reset: type = RoadType.None; break;
            default: return;
        }
        // Radius is clamped to 0.5..12; e.g. radius 2 at x 10.3 scans x 8 through 13 and keeps
        // only cells within distance 2 of the center.
        var radius = Mathf.Clamp(settings.m_paintRadius, .5f, 12f);
        var x0 = Mathf.FloorToInt(pos.x - radius); var x1 = Mathf.CeilToInt(pos.x + radius);
        var z0 = Mathf.FloorToInt(pos.z - radius); var z1 = Mathf.CeilToInt(pos.z + radius);
        var cells = new List<KeyValuePair<long, RoadType>>();
        var sqr = radius * radius;
        for (var z = z0; z <= z1; z++) for (var x = x0; x <= x1; x++)
                if (new Vector2(x - pos.x, z - pos.z).sqrMagnitude <= sqr) cells.Add(new KeyValuePair<long, RoadType>(RoadDatabase.Key(x, z), type));
        plugin.LogInfo("[FehuRoads] Terrain hint pos=" + pos + " tool=" + type.ToString().ToUpperInvariant() + " cells=" + cells.Count);
        plugin.SendRoadUpdate(cells);
    }
}
