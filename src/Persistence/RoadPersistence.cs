/*
 * Saves and loads one world's road database to a per-world binary file whose header holds a format
 * version and the world name.
 */
using BepInEx;
using BinaryReader = System.IO.BinaryReader;
using BinaryWriter = System.IO.BinaryWriter;
using File = System.IO.File;
using FileMode = System.IO.FileMode;
using FileStream = System.IO.FileStream;
using Path = System.IO.Path;

namespace Evtavel.FehuRoads.Persistence;
 
public sealed class RoadPersistence
{
    private const int Version = 1;
    private readonly string _path; private readonly string _world;
    public RoadPersistence(string root, string world) { _world = world; System.IO.Directory.CreateDirectory(root); _path = System.IO.Path.Combine(root, $"roads_{world}.bin"); }
    public void Save(Core.RoadDatabase db)
    {
        string temp = _path + ".tmp";
        // Writes to a temporary file and flushes it to disk, so an interrupted save leaves the
        // previous file whole.
        using (System.IO.FileStream stream = new System.IO.FileStream(temp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None)) using (System.IO.BinaryWriter w = new System.IO.BinaryWriter(stream)) { w.Write(Version); w.Write(_world); db.Write(w); stream.Flush(true); }
        // File.Replace needs an existing target, so the first save moves the temporary file into
        // place instead.
        if (System.IO.File.Exists(_path)) System.IO.File.Replace(temp, _path, null); else System.IO.File.Move(temp, _path);
    }
    public bool Load(Core.RoadDatabase db)
    {
        if (!System.IO.File.Exists(_path)) return false;
        // A version or world-name mismatch returns false before db.Read, leaving the database as
        // it was.
        using (System.IO.BinaryReader r = new System.IO.BinaryReader(System.IO.File.OpenRead(_path))) { if (r.ReadInt32() != Version || r.ReadString() != _world) return false; db.Read(r); return true; }
    }
}
