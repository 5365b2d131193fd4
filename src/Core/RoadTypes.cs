/*
 * The road data types shared by the stores, the protocol and the public API: what a cell holds,
 * where a cell or a chunk of cells sits, a chunk's content as it is sent, and the answers of the
 * connectivity and clan queries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Evtavel.FehuRoads.Core;

/// <summary>
/// Undefined is what a store answers for a cell it holds nothing for; None is a cell known to be
/// no road, and is never stored.
/// </summary>
public enum RoadType : byte { Undefined, None, Dirt, Paved }

public enum RoadConnectionStatus { None, Connected, Disconnected }

public readonly struct RoadCell
{
    public RoadCell(int x, int z) { X = x; Z = z; }
    public int X { get; }
    public int Z { get; }
}

public readonly struct RoadChunkCoord : IEquatable<RoadChunkCoord>
{
    public RoadChunkCoord(int x, int z) { X = x; Z = z; }
    public int X { get; }
    public int Z { get; }
    public bool Equals(RoadChunkCoord other) => X == other.X && Z == other.Z;
    public override bool Equals(object? obj) => obj is RoadChunkCoord other && Equals(other);
    public override int GetHashCode() => X * 397 ^ Z;
}

/// <summary>Every road cell of one chunk, keyed by RoadDatabase.Key, at the chunk's revision.</summary>
public sealed class RoadChunkData
{
    public RoadChunkData(RoadChunkCoord coord, uint revision, KeyValuePair<long, RoadType>[] cells) { Coord = coord; Revision = revision; Cells = cells; }
    public RoadChunkCoord Coord { get; }
    public uint Revision { get; }
    public KeyValuePair<long, RoadType>[] Cells { get; }
}

/// <summary>The clan whose territory holds a position.</summary>
public readonly struct RoadClanAffiliation
{
    public RoadClanAffiliation(string clanName) { ClanName = clanName; }
    public string ClanName { get; }
}

/// <summary>The road API other plug-ins use; the plug-in itself implements it.</summary>
public interface IRoadDataProvider
{
    event Action<RoadCell, RoadType>? RoadDataChanged;
    RoadType GetRoadType(Vector3 position);
    bool IsConnectedByRoad(Vector3 from, Vector3 to);
    bool IsConnectedByPavedRoad(Vector3 from, Vector3 to);
    bool FindRoadConnection(Vector3 from, Vector3 to, out RoadConnectionStatus status);
    RoadConnectionStatus GetConnectionStatus(Vector3 from, Vector3 to);
    bool TryGetClanAffiliation(Vector3 position, out RoadClanAffiliation affiliation);
}
