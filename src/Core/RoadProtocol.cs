/*
 * The wire format of the road RPCs, version 1. Every package starts with the header, the protocol
 * version and the world uid; Request, Begin and End carry nothing more. An update adds a cell count
 * and that many (key, type) pairs; a chunk adds its coordinates and revision before its cells. A
 * reader refuses a package of another version or world, or one cut short.
 */
using System.Collections.Generic;

namespace Evtavel.FehuRoads.Core;

public static class RoadProtocol
{
    public const int Version = 1;

    public static ZPackage Header(long world)
    {
        var package = new ZPackage();
        package.Write(Version);
        package.Write(world);
        return package;
    }

    public static bool ReadAndValidateHeader(ZPackage package, long world)
    {
        try { return package.ReadInt() == Version && package.ReadLong() == world; }
        catch (System.IO.EndOfStreamException) { return false; }
    }

    public static ZPackage EncodeUpdate(long world, IList<KeyValuePair<long, RoadType>> cells)
    {
        var package = Header(world);
        WriteCells(package, cells);
        return package;
    }

    public static bool TryDecodeUpdate(ZPackage package, long world, out List<KeyValuePair<long, RoadType>> cells)
    {
        cells = new List<KeyValuePair<long, RoadType>>();
        try
        {
            if (!ReadAndValidateHeader(package, world)) return false;
            ReadCells(package, cells);
            return true;
        }
        catch (System.IO.EndOfStreamException) { return false; }
    }

    public static ZPackage EncodeChunk(long world, RoadChunkData chunk)
    {
        var package = Header(world);
        package.Write(chunk.Coord.X);
        package.Write(chunk.Coord.Z);
        package.Write((int)chunk.Revision);
        WriteCells(package, chunk.Cells);
        return package;
    }

    public static bool TryDecodeChunk(ZPackage package, long world, out RoadChunkData chunk)
    {
        chunk = null!;
        try
        {
            if (!ReadAndValidateHeader(package, world)) return false;
            var coord = new RoadChunkCoord(package.ReadInt(), package.ReadInt());
            var revision = (uint)package.ReadInt();
            var cells = new List<KeyValuePair<long, RoadType>>();
            ReadCells(package, cells);
            chunk = new RoadChunkData(coord, revision, cells.ToArray());
            return true;
        }
        catch (System.IO.EndOfStreamException) { return false; }
    }

    private static void WriteCells(ZPackage package, IList<KeyValuePair<long, RoadType>> cells)
    {
        package.Write(cells.Count);
        foreach (var cell in cells) { package.Write(cell.Key); package.Write((byte)cell.Value); }
    }

    private static void ReadCells(ZPackage package, List<KeyValuePair<long, RoadType>> cells)
    {
        for (var count = package.ReadInt(); count > 0; count--) cells.Add(new KeyValuePair<long, RoadType>(package.ReadLong(), (RoadType)package.ReadByte()));
    }
}
