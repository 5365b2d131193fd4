/*
 * Answers whether two world positions are joined by road cells in a RoadDatabase, and adds cells
 * found by another detector when the database lacks them. A query snaps each endpoint to its
 * nearest matching cell, then floods four-way from the start until it reaches the target or spends
 * its cell budget.
 */
using System.Collections.Generic;
using Evtavel.FehuRoads.Core;
using UnityEngine;

namespace Evtavel.FehuRoadsGrid;
 
internal static class LegacyRoadBackfill
{
    /// <summary>
    /// Returns true only for an enabled type on a still-Undefined cell; alreadyKnown marks the case
    /// where an existing entry blocked the write.
    /// </summary>
    internal static bool TryAddMissing(RoadDatabase roads, int worldX, int worldZ, RoadType detected, bool stoneRoadsEnabled, bool dirtRoadsEnabled, out bool alreadyKnown)
    {
        alreadyKnown = false;
        if (!(detected == RoadType.Paved && stoneRoadsEnabled) && !(detected == RoadType.Dirt && dirtRoadsEnabled))
            return false;
        if (roads.Get(worldX, worldZ) != RoadType.Undefined)
        {
            alreadyKnown = true;
            return false;
        }
        return roads.Set(worldX, worldZ, detected);
    }
}

public sealed class RoadConnectivityService
{
    private readonly RoadDatabase _roads;
    public RoadConnectivityService(RoadDatabase roads) { _roads = roads; }
    public RoadConnectionStatus GetConnectionStatus(Vector3 from, Vector3 to, bool pavedOnly = false, int snapRadius = 2, int maxCells = 4096)
    {
        // No matching cell within snapRadius of either endpoint gives None, not Disconnected.
        if (!TrySnap(from, pavedOnly, snapRadius, out int sx, out int sz) || !TrySnap(to, pavedOnly, snapRadius, out int tx, out int tz))
            return RoadConnectionStatus.None;
        if (sx == tx && sz == tz) return RoadConnectionStatus.Connected;
        Queue<long> queue = new Queue<long>(); HashSet<long> visited = new HashSet<long>();
        queue.Enqueue(RoadDatabase.Key(sx, sz)); visited.Add(RoadDatabase.Key(sx, sz));
        int processed = 0; int[] neighbors = { 1, 0, -1, 0, 0, 1, 0, -1 };
        // After maxCells dequeued cells the search ends as Disconnected even if the road goes on
        // to the target.
        while (queue.Count > 0 && processed++ < maxCells)
        {
            RoadDatabase.Decode(queue.Dequeue(), out int cx, out int cz);
            for (int n = 0; n < neighbors.Length; n += 2)
            {
                int x = cx + neighbors[n], z = cz + neighbors[n + 1];
                // Reaching a neighbour equal to the target ends the search; TrySnap already placed
                // the target on a matching cell.
                if (x == tx && z == tz) return RoadConnectionStatus.Connected;
                long key = RoadDatabase.Key(x, z);
                if (!visited.Contains(key) && Matches(x, z, pavedOnly)) { visited.Add(key); queue.Enqueue(key); }
            }
        }
        return RoadConnectionStatus.Disconnected;
    }
    public bool IsConnectedByRoad(Vector3 from, Vector3 to) { return GetConnectionStatus(from, to, false) == RoadConnectionStatus.Connected; }
    public bool IsConnectedByPavedRoad(Vector3 from, Vector3 to) { return GetConnectionStatus(from, to, true) == RoadConnectionStatus.Connected; }
    public bool FindRoadConnection(Vector3 from, Vector3 to, out RoadConnectionStatus status) { status = GetConnectionStatus(from, to); return status == RoadConnectionStatus.Connected; }
    private bool Matches(int x, int z, bool pavedOnly) { RoadType type = _roads.Get(x, z); return pavedOnly ? type == RoadType.Paved : type == RoadType.Paved || type == RoadType.Dirt; }
    /// <summary>
    /// Scans the (2r+1) square, 25 cells for radius 2, keeping the lowest squared distance: (1,1)
    /// scores 2 and beats (2,0) at 4; ties go to the first cell scanned.
    /// </summary>
    private bool TrySnap(Vector3 p, bool pavedOnly, int radius, out int x, out int z)
    {
        int sx = Mathf.RoundToInt(p.x), sz = Mathf.RoundToInt(p.z); int best = int.MaxValue; x = z = 0;
        for (int dz = -radius; dz <= radius; dz++) for (int dx = -radius; dx <= radius; dx++)
        if (Matches(sx+dx, sz+dz, pavedOnly)) { int score = dx*dx+dz*dz; if (score < best) { best = score; x = sx+dx; z = sz+dz; } }
        return best != int.MaxValue;
    }
}
