// Example host: does the game's part on the stand-ins from stubs/ and no more. It loads the plug-in
// assembly through the chainloader stand-in (and, when asked, the clan-warfare stand-in and a
// legacy grid stand-in), starts a dedicated server, a client or a listen host on 127.0.0.1, runs
// frames, and reads lines from standard input: its own player and map lines below, the rest to
// the console. At the end of its input, or on quit, it destroys the plug-ins (the world is saved).
//
//   Host server <config folder> <world> <port> [--clan] [--legacy]
//   Host host   <config folder> <world> <port> [--clan] [--legacy]
//   Host client <config folder> <port> [--clan] [--legacy]
using System.Collections.Concurrent;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using Evtavel.FehuRoads.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

static class Program
{
    static void Main(string[] args)
    {
        var flags = args.Where(a => a.StartsWith("--")).ToList();
        args = args.Except(flags).ToArray();
        var mode = args[0];
        Paths.ConfigPath = args[1];
        if (flags.Contains("--legacy")) Chainloader.Load(typeof(LegacyGridStandIn));
        if (flags.Contains("--clan")) Chainloader.LoadAssembly(Path.Combine(AppContext.BaseDirectory, "ClanWarfare.dll"));
        Chainloader.LoadAssembly(Path.Combine(AppContext.BaseDirectory, "FehuRoads.dll"));
        for (var x = -1; x <= 0; x++) for (var z = -1; z <= 0; z++) TerrainComp.Load(new Vector3(x * 64 + 32, 0, z * 64 + 32), 64);
        var znet = mode == "client" ? ZNet.StartClient(int.Parse(args[2])) : ZNet.StartServer(args[2], int.Parse(args[3]), mode == "server");
        if (mode != "server")
        {
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            Player.m_localPlayer = new GameObject().AddComponent<Player>();
            new GameObject().AddComponent<Minimap>();
        }
        Console.WriteLine(mode == "client" ? $"client of 127.0.0.1:{args[2]}" : $"listening on 127.0.0.1:{znet.Port}");

        var lines = new BlockingCollection<string?>();
        new Thread(() => { string? line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.Add(null); }) { IsBackground = true }.Start();
        while (true)
        {
            Step();
            if (!lines.TryTake(out var line, 20)) continue;
            if (line == null || line.Trim() == "quit") break;
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        foreach (var info in Chainloader.PluginInfos.Values.Reverse()) Object.Destroy(info.Instance!.gameObject);
        Object.Destroy(znet.gameObject);
        Console.WriteLine("stopped");
    }

    static void Step()
    {
        GUI.Drawn.Clear();
        Frame.Step(0.02f);
    }

    static void Run(string[] w)
    {
        var roads = (IRoadDataProvider)Chainloader.PluginInfos["evtavel.fehuroads"].Instance!;
        switch (w.Length == 0 ? "" : w[0])
        {
            case "": return;
            case "move":
                Player.m_localPlayer!.transform.position = At(w, 1);
                Console.WriteLine("player at " + Player.m_localPlayer.transform.position);
                return;
            case "paint":
                var op = new TerrainOp();
                op.m_settings.m_paintType = Enum.Parse<TerrainModifier.PaintType>(w[1], true);
                op.m_settings.m_paintRadius = Num(w[4]);
                Object.Destroy(Object.Instantiate(op, At(w, 2)).gameObject);
                return;
            case "map":
                Minimap.instance!.m_mode = Enum.Parse<Minimap.MapMode>(w[1], true);
                Draw();
                return;
            case "draw": Draw(); return;
            case "wait":
                for (var end = DateTime.Now.AddSeconds(Num(w[1])); DateTime.Now < end; Thread.Sleep(20)) Step();
                return;
            case "road": Console.WriteLine("road " + roads.GetRoadType(At(w, 1))); return;
            case "connected":
                Vector3 from = At(w, 1), to = At(w, 3);
                roads.FindRoadConnection(from, to, out var status);
                Console.WriteLine($"connected road={roads.IsConnectedByRoad(from, to)} paved={roads.IsConnectedByPavedRoad(from, to)} status={roads.GetConnectionStatus(from, to)} found={status}");
                return;
            case "clan":
                Console.WriteLine(roads.TryGetClanAffiliation(At(w, 1), out var clan) ? "clan " + clan.ClanName : "clan none");
                return;
        }
        if (!Terminal.TryRunCommand(string.Join(' ', w))) Console.WriteLine("unknown: " + w[0]);
    }

    /// <summary>Runs one frame and prints each square it drew, in screen pixels.</summary>
    static void Draw()
    {
        Step();
        foreach (var (r, c) in GUI.Drawn) Console.WriteLine(FormattableString.Invariant($"drawn x={r.x:F1} y={r.y:F1} w={r.width:F1} h={r.height:F1} color={c}"));
        Console.WriteLine($"drawn {GUI.Drawn.Count} squares");
    }

    static float Num(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    static Vector3 At(string[] w, int i) => new(Num(w[i]), 0, Num(w[i + 1]));
}

/// <summary>Stand-in for the legacy grid plug-in, loaded only to show that the road plug-in refuses to run beside it.</summary>
[BepInPlugin("evtavel.fehuroads.grid", "Legacy grid stand-in", "1.0.0")]
class LegacyGridStandIn : BaseUnityPlugin { }
