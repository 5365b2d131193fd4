/*
 * These tests check the road grid: cell storage and its change reports, chunk replacement and
 * binary round trips, packet validation, connectivity searches, terrain paint detection, per-world
 * save files, and the loaded plugin on a server and a client. Most tests build their own
 * RoadDatabase. The last two load FehuRoadsPlugin through Chainloader and step frames by hand.
 * Their finally blocks destroy the created objects and clear Chainloader.PluginInfos so that the
 * next test can load the plugin again.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Evtavel.FehuRoads.Core;
using Evtavel.FehuRoads.Detection;
using Evtavel.FehuRoads.Persistence;
using Evtavel.FehuRoads.Plugin;
using Evtavel.FehuRoadsGrid;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FehuRoads.Tests;

/// <summary>The rules the jobs rest on, called in this process.</summary>
public class RuleTests
{
    /// <summary>
    /// Instantiates a TerrainOp with the given paint type and radius at (x, 0, z), then destroys
    /// the copy right away. Later asserts read the paint back without a frame step between them, so
    /// the paint must already have landed.
    /// </summary>
    private static void Paint(TerrainModifier.PaintType type, float x, float z, float radius)
    {
        var op = new TerrainOp();
        op.m_settings.m_paintType = type;
        op.m_settings.m_paintRadius = radius;
        Object.Destroy(Object.Instantiate(op, new Vector3(x, 0, z)).gameObject);
    }

    /// <summary>
    /// Builds one entry per cell from x = from to x = to inclusive on row z = 0, all of one type.
    /// For example, Line(10, 12) gives three entries and Line(0, 1099) gives 1100.
    /// </summary>
    private static List<KeyValuePair<long, RoadType>> Line(int from, int to, RoadType type) =>
        Enumerable.Range(from, to - from + 1).Select(x => new KeyValuePair<long, RoadType>(RoadDatabase.Key(x, 0), type)).ToList();

    [Fact]
    public void Database_SetReportsChanges_NoneClears_EmptyChunksGo()
    {
        var db = new RoadDatabase();
        // Key and Decode must round-trip negative coordinates on both axes.
        RoadDatabase.Decode(RoadDatabase.Key(-5, -70), out var x, out var z);
        Assert.Equal((-5, -70), (x, z));
        // Set returns true only when the stored type changes, so writing the same value again
        // returns false.
        Assert.True(db.Set(1, -1, RoadType.Paved));
        Assert.False(db.Set(1, -1, RoadType.Paved));
        // The test expects (1, -1) and (70, 0) to fall in different chunks, so there are two of
        // each.
        Assert.True(db.Set(70, 0, RoadType.Dirt));
        Assert.Equal((2, 2), (db.Count, db.ChunkCount));
        // Setting None removes the cell, and Get then reports Undefined. Clearing a cell that was
        // never set reports no change.
        Assert.True(db.Set(1, -1, RoadType.None));
        Assert.False(db.Set(5, 5, RoadType.None));
        Assert.Equal(RoadType.Undefined, db.Get(1, -1));
        Assert.Equal(1, db.ChunkCount);
    }

    [Fact]
    public void Database_QueryIsInclusiveAndReplacesResults()
    {
        var db = new RoadDatabase();
        foreach (var (x, z) in new[] { (0, 0), (3, 3), (4, 3), (-1, 0), (-64, 3) }) db.Set(x, z, RoadType.Paved);
        // The results list is seeded with three Dirt entries to show that Query replaces its
        // contents rather than appending.
        var results = Line(10, 12, RoadType.Dirt);
        // Both bounds are inclusive, so the corner (3, 3) is returned. (4, 3) and (-64, 3) lie
        // outside the box.
        db.Query(-1, 0, 3, 3, results);
        Assert.Equal(new[] { RoadDatabase.Key(-1, 0), RoadDatabase.Key(0, 0), RoadDatabase.Key(3, 3) }, results.Select(c => c.Key).OrderBy(k => k));
    }

    [Fact]
    public void Database_ReplaceChunkDropsStaleCells_WriteReadRoundTrips()
    {
        var db = new RoadDatabase();
        db.Set(1, 1, RoadType.Paved); db.Set(2, 2, RoadType.Dirt); db.Set(100, 100, RoadType.Dirt);
        var changes = new List<RoadCell>();
        db.Changed += (cell, type) => changes.Add(cell);
        // Chunk (0, 0) at revision 9 keeps (1, 1) as it was, adds (3, 3) and omits (2, 2). The
        // untouched (100, 100) is outside this chunk.
        var chunk = new RoadChunkData(new RoadChunkCoord(0, 0), 9, new[] { new KeyValuePair<long, RoadType>(RoadDatabase.Key(1, 1), RoadType.Paved), new KeyValuePair<long, RoadType>(RoadDatabase.Key(3, 3), RoadType.Dirt) });
        Assert.True(db.ReplaceChunk(chunk));
        Assert.False(db.ReplaceChunk(chunk));
        // Only two changes are raised: (2, 2) removed and (3, 3) added. The unchanged (1, 1) and
        // the repeated replace raise nothing.
        Assert.Equal(2, changes.Count);
        Assert.Equal((RoadType.Undefined, RoadType.Dirt), (db.Get(2, 2), db.Get(3, 3)));

        var stream = new MemoryStream();
        db.Write(new BinaryWriter(stream));
        stream.Position = 0;
        var copy = new RoadDatabase();
        // The pre-seeded (-9, -9) checks that Read replaces the whole contents, chunk revisions
        // included.
        copy.Set(-9, -9, RoadType.Paved);
        copy.Read(new BinaryReader(stream));
        Assert.Equal(db.Entries.OrderBy(e => e.Key), copy.Entries.OrderBy(e => e.Key));
        Assert.Equal(9u, copy.GetChunk(new RoadChunkCoord(0, 0)).Revision);
    }

    [Fact]
    public void Protocol_RefusesOtherVersionOtherWorldAndShortPackages()
    {
        // Copies the bytes into a fresh package, as a receiver would get them.
        static ZPackage Sent(ZPackage package) => new(package.GetArray());
        Assert.True(RoadProtocol.ReadAndValidateHeader(Sent(RoadProtocol.Header(5)), 5));
        Assert.False(RoadProtocol.ReadAndValidateHeader(Sent(RoadProtocol.Header(5)), 6));
        // A hand-built header with a leading 2 and world 5 must be refused even though the world
        // matches.
        var old = new ZPackage(); old.Write(2); old.Write(5L);
        Assert.False(RoadProtocol.ReadAndValidateHeader(Sent(old), 5));
        var bytes = RoadProtocol.EncodeChunk(5, new RoadChunkData(new RoadChunkCoord(-1, 2), 3, Line(0, 2, RoadType.Paved).ToArray())).GetArray();
        Assert.True(RoadProtocol.TryDecodeChunk(new ZPackage(bytes), 5, out var chunk));
        Assert.Equal((-1, 2, 3u, 3), (chunk.Coord.X, chunk.Coord.Z, chunk.Revision, chunk.Cells.Length));
        // Dropping the last byte of a valid chunk must make decoding fail.
        Assert.False(RoadProtocol.TryDecodeChunk(new ZPackage(bytes.Take(bytes.Length - 1).ToArray()), 5, out _));
        Assert.True(RoadProtocol.TryDecodeUpdate(Sent(RoadProtocol.EncodeUpdate(5, Line(0, 9, RoadType.Dirt))), 5, out var cells));
        Assert.Equal(10, cells.Count);
    }

    [Fact]
    public void Connectivity_SnapsWithinTwoCells_FollowsOnlyPavedWhenAsked_StopsAtItsBudget()
    {
        var db = new RoadDatabase();
        // A row from x = 0 to 20, all Paved except for Dirt at x = 10.
        for (var x = 0; x <= 20; x++) db.Set(x, 0, x == 10 ? RoadType.Dirt : RoadType.Paved);
        var roads = new RoadConnectivityService(db);
        // (-1, 1.4) lies within two cells of (0, 0) and snaps onto the road. (0, 3) is too far
        // from it and gives None.
        Assert.Equal(RoadConnectionStatus.Connected, roads.GetConnectionStatus(new Vector3(-1, 0, 1.4f), new Vector3(20, 0, 0)));
        Assert.Equal(RoadConnectionStatus.None, roads.GetConnectionStatus(new Vector3(0, 0, 3), new Vector3(20, 0, 0)));
        Assert.True(roads.IsConnectedByRoad(new Vector3(0, 0, 0), new Vector3(20, 0, 0)));
        // The paved-only search is cut by the Dirt cell at x = 10.
        Assert.False(roads.IsConnectedByPavedRoad(new Vector3(0, 0, 0), new Vector3(20, 0, 0)));
        // A budget of 5 cells is too small for the 21-cell row, so the result is Disconnected
        // rather than None.
        Assert.Equal(RoadConnectionStatus.Disconnected, roads.GetConnectionStatus(new Vector3(0, 0, 0), new Vector3(20, 0, 0), maxCells: 5));
    }

    [Fact]
    public void Detector_ClassifiesPaint_ScanHonoursToggles_LegacyCountsKnownCells()
    {
        var comp = TerrainComp.Load(new Vector3(0, 0, 0), 16);
        try
        {
            Paint(TerrainModifier.PaintType.Paved, 2, 2, 1);
            Paint(TerrainModifier.PaintType.Dirt, -3, -3, 1);
            Paint(TerrainModifier.PaintType.Cultivate, 5, -5, 1);
            var db = new RoadDatabase();
            var detector = new TerrainRoadDetector(db);
            // Each radius-1 paint covers 5 cells. With these flags both Paved and Dirt are
            // counted, but only the 5 Dirt cells are written, and Cultivate is ignored.
            var scan = detector.Scan(comp, false, true);
            Assert.Equal((5, 5, 5), (scan.Paved, scan.Dirt, scan.Changed));
            Assert.Equal((RoadType.Undefined, RoadType.Dirt, RoadType.Undefined), (db.Get(2, 2), db.Get(-3, -3), db.Get(5, -5)));
            // The legacy scan with both flags set finds 5 new Paved cells and 5 Dirt cells that
            // the scan above already stored.
            var legacy = detector.ScanLegacy(comp, true, true);
            Assert.Equal((5, 5, 5, 5), (legacy.PavedFound, legacy.DirtFound, legacy.NewRoadCells, legacy.AlreadyKnown));
        }
        finally { Object.Destroy(comp.gameObject); }
    }

    [Fact]
    public void Persistence_RefusesAnotherWorldsFileAndAnotherVersion()
    {
        var root = HostProcess.NewConfig();
        var db = new RoadDatabase();
        db.Set(1, 1, RoadType.Paved);
        new RoadPersistence(root, "a").Save(db);
        // Reusing world a's file under world b's name must be refused, and the database must stay
        // empty.
        File.Copy(Path.Combine(root, "roads_a.bin"), Path.Combine(root, "roads_b.bin"));
        var loaded = new RoadDatabase();
        Assert.False(new RoadPersistence(root, "b").Load(loaded));
        Assert.Equal(0, loaded.Count);
        Assert.True(new RoadPersistence(root, "a").Load(loaded));
        Assert.Equal(RoadType.Paved, loaded.Get(1, 1));
        var bytes = File.ReadAllBytes(Path.Combine(root, "roads_a.bin"));
        // Overwriting the first byte with 2 must make the load fail.
        bytes[0] = 2;
        File.WriteAllBytes(Path.Combine(root, "roads_a.bin"), bytes);
        Assert.False(new RoadPersistence(root, "a").Load(new RoadDatabase()));
    }

    [Fact]
    public void ServerGrid_BackfillsPaintedTerrain_ScansNewPaint_AndRaisesRoadDataChanged()
    {
        Paths.ConfigPath = HostProcess.NewConfig();
        var comp = TerrainComp.Load(new Vector3(0, 0, 0), 16);
        Paint(TerrainModifier.PaintType.Paved, 2, 2, 1);
        var znet = ZNet.StartServer("grid", 0, true);
        var plugin = (FehuRoadsPlugin)Chainloader.Load(typeof(FehuRoadsPlugin));
        try
        {
            var changes = 0;
            plugin.RoadDataChanged += (cell, type) => changes++;
            // One frame step backfills the paint that was made before the plugin loaded.
            Frame.Step(0.02f);
            Assert.Equal(RoadType.Paved, plugin.GetRoadType(new Vector3(2.3f, 0, 1.6f)));
            Paint(TerrainModifier.PaintType.Dirt, -3, -3, 1);
            Assert.Equal(RoadType.Dirt, plugin.GetRoadType(new Vector3(-3, 0, -3)));
            // 10 changes: 5 backfilled Paved cells plus 5 Dirt cells from the live paint.
            Assert.Equal(10, changes);
        }
        finally
        {
            foreach (var o in new Object[] { plugin.gameObject, znet.gameObject, comp.gameObject }) Object.Destroy(o);
            Chainloader.PluginInfos.Clear();
        }
    }

    [Fact]
    public void Client_SendsUpdatesInBatchesOf512()
    {
        // The server runs in a separate host process, and its output is read through WaitFor.
        using var server = new HostProcess("server", HostProcess.NewConfig(), "world", "0");
        Paths.ConfigPath = HostProcess.NewConfig();
        var znet = ZNet.StartClient(server.Port);
        var plugin = (FehuRoadsPlugin)Chainloader.Load(typeof(FehuRoadsPlugin));
        try
        {
            // Steps frames for up to 20 seconds, until the client has the full snapshot.
            for (var end = DateTime.Now.AddSeconds(20); !plugin.SnapshotComplete && DateTime.Now < end; Thread.Sleep(20)) Frame.Step(0.02f);
            // 1100 cells go out as batches of 512, 512 and 76. The test waits for the last batch,
            // then counts the two full ones in the server output.
            plugin.SendRoadUpdate(Line(0, 1099, RoadType.Paved));
            var output = server.WaitFor("cells=76 changed=76");
            Assert.Equal(2, output.Split("cells=512 changed=512").Length - 1);
        }
        finally
        {
            foreach (var o in new Object[] { plugin.gameObject, znet.gameObject }) Object.Destroy(o);
            Chainloader.PluginInfos.Clear();
        }
    }
}
