/*
 * Saves and loads one world's road database to a per-world binary file whose header holds a format
 * version and the world name.
 */
using System.IO;
using Evtavel.FehuRoads.Core;

namespace Evtavel.FehuRoads.Persistence;
 
public sealed class RoadPersistence
{
    private const int Version = 1;
    private readonly string _path; private readonly string _world;
    public RoadPersistence(string root, string world) { _world = world; Directory.CreateDirectory(root); _path = Path.Combine(root, $"roads_{world}.bin"); }
    public void Save(RoadDatabase db)
    {
        string temp = _path + ".tmp";
        // Writes to a temporary file and flushes it to disk, so an interrupted save leaves the
        // previous file whole.
        using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) using (BinaryWriter w = new BinaryWriter(stream)) { w.Write(Version); w.Write(_world); db.Write(w); stream.Flush(true); }
        // File.Replace needs an existing target, so the first save moves the temporary file into
        // place instead.
        if (File.Exists(_path)) File.Replace(temp, _path, null); else File.Move(temp, _path);
    }
    public bool Load(RoadDatabase db)
    {
        if (!File.Exists(_path)) return false;
        // A version or world-name mismatch returns false before db.Read, leaving the database as
        // it was.
        using (BinaryReader r = new BinaryReader(File.OpenRead(_path))) { if (r.ReadInt32() != Version || r.ReadString() != _world) return false; db.Read(r); return true; }
    }
}
