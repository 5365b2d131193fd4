/*
 * Holds road cells in square chunks of 64 x 64 cells, each with a revision that grows with every
 * change to it. A cell is Dirt or Paved, or absent (Undefined); writing None clears it, and a chunk
 * left empty is dropped. Each real change raises Changed for the cell and ChunkChanged for its chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evtavel.FehuRoads.Core;

public sealed class RoadDatabase
{
    private const int ChunkShift = 6;
    private sealed class Chunk { public readonly Dictionary<long, RoadType> Cells = new(); public uint Revision; }
    private readonly Dictionary<RoadChunkCoord, Chunk> _chunks = new();

    public event Action<RoadCell, RoadType>? Changed;
    public event Action<RoadChunkCoord, uint>? ChunkChanged;

    /// <summary>x in the high 32 bits, z in the low ones; e.g. (1, -1) is 0x1_FFFFFFFF.</summary>
    public static long Key(int x, int z) => (long)x << 32 | (uint)z;
    public static void Decode(long key, out int x, out int z) { x = (int)(key >> 32); z = (int)key; }
    private static RoadChunkCoord ChunkOf(long key) { Decode(key, out var x, out var z); return new RoadChunkCoord(x >> ChunkShift, z >> ChunkShift); }

    public int Count => _chunks.Values.Sum(c => c.Cells.Count);
    public int ChunkCount => _chunks.Count;
    public IEnumerable<KeyValuePair<long, RoadType>> Entries => _chunks.Values.SelectMany(c => c.Cells);
    public IEnumerable<RoadChunkData> Chunks => _chunks.Keys.ToList().Select(GetChunk);

    public RoadChunkData GetChunk(RoadChunkCoord coord) =>
        _chunks.TryGetValue(coord, out var chunk) ? new RoadChunkData(coord, chunk.Revision, chunk.Cells.ToArray()) : new RoadChunkData(coord, 0, Array.Empty<KeyValuePair<long, RoadType>>());

    public RoadType Get(int x, int z)
    {
        var key = Key(x, z);
        return _chunks.TryGetValue(ChunkOf(key), out var chunk) && chunk.Cells.TryGetValue(key, out var type) ? type : RoadType.Undefined;
    }

    /// <summary>True when the stored value changed.</summary>
    public bool Set(int x, int z, RoadType type)
    {
        var key = Key(x, z);
        var coord = ChunkOf(key);
        if (!_chunks.TryGetValue(coord, out var chunk)) chunk = new Chunk();
        if (!Store(chunk.Cells, key, type)) return false;
        chunk.Revision++;
        Commit(coord, chunk);
        Changed?.Invoke(new RoadCell(x, z), type);
        ChunkChanged?.Invoke(coord, chunk.Revision);
        return true;
    }

    /// <summary>Fills results, cleared first, with every cell of the inclusive rectangle.</summary>
    public void Query(int minX, int minZ, int maxX, int maxZ, List<KeyValuePair<long, RoadType>> results)
    {
        results.Clear();
        foreach (var pair in _chunks)
        {
            if (pair.Key.X < minX >> ChunkShift || pair.Key.X > maxX >> ChunkShift || pair.Key.Z < minZ >> ChunkShift || pair.Key.Z > maxZ >> ChunkShift) continue;
            foreach (var cell in pair.Value.Cells)
            {
                Decode(cell.Key, out var x, out var z);
                if (x >= minX && x <= maxX && z >= minZ && z <= maxZ) results.Add(cell);
            }
        }
    }

    public void Clear() => _chunks.Clear();

    /// <summary>
    /// Makes the chunk hold exactly the given cells at the given revision; true, with the events
    /// raised, when any cell changed.
    /// </summary>
    public bool ReplaceChunk(RoadChunkData data)
    {
        if (!_chunks.TryGetValue(data.Coord, out var chunk)) chunk = new Chunk();
        var next = data.Cells.Where(c => c.Value == RoadType.Dirt || c.Value == RoadType.Paved).GroupBy(c => c.Key).ToDictionary(g => g.Key, g => g.Last().Value);
        var changed = chunk.Cells.Keys.Where(k => !next.ContainsKey(k)).Select(k => new KeyValuePair<long, RoadType>(k, RoadType.None))
            .Concat(next.Where(c => !chunk.Cells.TryGetValue(c.Key, out var old) || old != c.Value)).ToList();
        foreach (var cell in changed) Store(chunk.Cells, cell.Key, cell.Value);
        chunk.Revision = data.Revision;
        Commit(data.Coord, chunk);
        if (changed.Count == 0) return false;
        foreach (var cell in changed) { Decode(cell.Key, out var x, out var z); Changed?.Invoke(new RoadCell(x, z), cell.Value); }
        ChunkChanged?.Invoke(data.Coord, data.Revision);
        return true;
    }

    public void Write(BinaryWriter writer)
    {
        var chunks = Chunks.ToList();
        writer.Write(chunks.Count);
        foreach (var chunk in chunks)
        {
            writer.Write(chunk.Coord.X); writer.Write(chunk.Coord.Z); writer.Write(chunk.Revision); writer.Write(chunk.Cells.Length);
            foreach (var cell in chunk.Cells) { writer.Write(cell.Key); writer.Write((byte)cell.Value); }
        }
    }

    /// <summary>Replaces the whole content with what Write wrote.</summary>
    public void Read(BinaryReader reader)
    {
        Clear();
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
            var coord = new RoadChunkCoord(reader.ReadInt32(), reader.ReadInt32());
            var revision = reader.ReadUInt32();
            var cells = new KeyValuePair<long, RoadType>[reader.ReadInt32()];
            for (var i = 0; i < cells.Length; i++) cells[i] = new KeyValuePair<long, RoadType>(reader.ReadInt64(), (RoadType)reader.ReadByte());
            ReplaceChunk(new RoadChunkData(coord, revision, cells));
        }
    }

    private static bool Store(Dictionary<long, RoadType> cells, long key, RoadType type)
    {
        if (type != RoadType.Dirt && type != RoadType.Paved) return cells.Remove(key);
        if (cells.TryGetValue(key, out var old) && old == type) return false;
        cells[key] = type;
        return true;
    }

    private void Commit(RoadChunkCoord coord, Chunk chunk)
    {
        if (chunk.Cells.Count == 0) _chunks.Remove(coord);
        else _chunks[coord] = chunk;
    }
}
