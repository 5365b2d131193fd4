/*
 * Reads a TerrainComp's private paint arrays and heightmap by reflection and turns painted
 * vertices into road cells. Both scans walk the vertex grid row by row, convert each index to a
 * world position rounded to whole units, and classify it by whether it was modified and which mask
 * channel dominates. Scan writes each classified vertex, None included, into the database and
 * reports real changes through the optional callback. ScanLegacy counts only road vertices and
 * passes them to LegacyRoadBackfill.
 */
using System.Reflection;
using Evtavel.FehuRoads.Core;
using Evtavel.FehuRoadsGrid;
using UnityEngine;

namespace Evtavel.FehuRoads.Detection;

public sealed class TerrainRoadDetector
{
    private readonly RoadDatabase _roads;
    public TerrainRoadDetector(RoadDatabase roads) { _roads = roads; }

    internal TerrainScanResult Scan(TerrainComp comp, bool stoneRoadsEnabled, bool dirtRoadsEnabled,
        System.Action<int, int, RoadType, RoadType> changed = null)
    {
        var result = new TerrainScanResult();
        if (comp == null || Modified == null || Mask == null || Map == null) return result;
        var modified = Modified.GetValue(comp) as bool[];
        var mask = Mask.GetValue(comp) as Color[];
        var map = Map.GetValue(comp) as Heightmap;
        if (modified == null || mask == null || map == null) return result;
        // Rows hold m_width + 1 vertices; e.g. m_width 64 gives rows of 65, so index 130 is x 0, z
        // 2.
        var width = map.m_width + 1;
        var center = map.transform.position;
        // Vertices span m_width * m_scale centered on the heightmap's transform, so column 0 sits
        // at center.x - half.
        var half = map.m_width * map.m_scale * 0.5f;
        // Uses the shorter array length, so mismatched arrays are never indexed past their end.
        var count = System.Math.Min(modified.Length, mask.Length);
        for (var index = 0; index < count; index++)
        {
            var x = index % width;
            var z = index / width;
            var wx = Mathf.RoundToInt(center.x - half + x * map.m_scale);
            var wz = Mathf.RoundToInt(center.z - half + z * map.m_scale);
            var classified = Classify(modified[index], mask[index]);
            if (classified == RoadType.Dirt) result.Dirt++;
            else if (classified == RoadType.Paved) result.Paved++;
            else result.None++;
            // A vertex of a disabled type is skipped and leaves the stored cell untouched; None is
            // always written and can clear a stored road.
            if (classified == RoadType.Paved && !stoneRoadsEnabled || classified == RoadType.Dirt && !dirtRoadsEnabled) continue;
            var before = _roads.Get(wx, wz);
            // before is read first so the callback gets the old and new types; a true result from
            // Set is counted as a change.
            if (_roads.Set(wx, wz, classified))
            {
                result.Changed++;
                if (changed != null) changed(wx, wz, before, classified);
            }
        }
        return result;
    }

    internal LegacyScanResult ScanLegacy(TerrainComp comp, bool stoneRoadsEnabled, bool dirtRoadsEnabled)
    {
        var result = new LegacyScanResult();
        if (comp == null || Modified == null || Mask == null || Map == null) return result;

        var modified = Modified.GetValue(comp) as bool[];
        var mask = Mask.GetValue(comp) as Color[];
        var map = Map.GetValue(comp) as Heightmap;
        if (modified == null || mask == null || map == null) return result;

        var width = map.m_width + 1;
        var center = map.transform.position;
        var half = map.m_width * map.m_scale * 0.5f;
        var count = System.Math.Min(modified.Length, mask.Length);
        for (var index = 0; index < count; index++)
        {
            var type = Classify(modified[index], mask[index]);
            if (type == RoadType.Paved) result.PavedFound++;
            else if (type == RoadType.Dirt) result.DirtFound++;
            else continue;

            var x = index % width;
            var z = index / width;
            var wx = Mathf.RoundToInt(center.x - half + x * map.m_scale);
            var wz = Mathf.RoundToInt(center.z - half + z * map.m_scale);
            // True counts a new cell; false with the out flag set counts as already known, and
            // false without it is not counted.
            if (LegacyRoadBackfill.TryAddMissing(_roads, wx, wz, type, stoneRoadsEnabled, dirtRoadsEnabled,
                out var alreadyKnown))
                result.NewRoadCells++;
            else if (alreadyKnown)
                result.AlreadyKnown++;
        }
        return result;
    }

    /// <summary>
    /// Paved when blue is strictly greatest and above 0.5, Dirt when red is; e.g. (0.2, 0.1, 0.8)
    /// is Paved, while (0.6, 0.6, 0.1) is None because red is not strictly above green.
    /// </summary>
    private static RoadType Classify(bool modified, Color paint)
    {
        if (!modified) return RoadType.None;
        if (paint.b > paint.r && paint.b > paint.g && paint.b > .5f) return RoadType.Paved;
        if (paint.r > paint.g && paint.r > paint.b && paint.r > .5f) return RoadType.Dirt;
        return RoadType.None;
    }

    /// <summary>
    /// Private TerrainComp fields; if any lookup fails, both scans return empty results.
    /// </summary>
    private static readonly FieldInfo Modified = typeof(TerrainComp).GetField("m_modifiedPaint", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo Mask = typeof(TerrainComp).GetField("m_paintMask", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo Map = typeof(TerrainComp).GetField("m_hmap", BindingFlags.Instance | BindingFlags.NonPublic);
}
