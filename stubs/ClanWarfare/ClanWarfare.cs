// Stand-in for the clan-warfare plug-in (com.evtavel.clanwarfare), which can't be had here: only
// what the road plug-in calls. Clans claim circles of the map; its road resolver asks the legacy
// grid plug-in, by guid, whether two points are joined by paved road; its map panel is drawn on
// each repaint while it is open. One console command:
//   clanwar claim <clan> <x> <z> <radius> | clanwar map open|close | clanwar road <x1> <z1> <x2> <z2>
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using EvtavelClanWarfare.Core;
using EvtavelClanWarfare.UI;
using UnityEngine;

namespace EvtavelClanWarfare
{
    [BepInPlugin("com.evtavel.clanwarfare", "Clan Warfare stand-in", "1.0.0")]
    public sealed class ClanWarfarePlugin : BaseUnityPlugin
    {
        private bool _mapOpen;

        private void Awake() => new Terminal.ConsoleCommand("clanwar", "clanwar claim <clan> <x> <z> <radius> | map open|close | road <x1> <z1> <x2> <z2>", Run);

        private void Run(Terminal.ConsoleEventArgs args)
        {
            float N(int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
            switch (args.Length > 1 ? args[1] : "")
            {
                case "claim":
                    ClanTerritories.Claim(args[2], new Vector3(N(3), 0, N(4)), N(5));
                    args.Context.AddString($"clan {args[2]} claims ({args[3]}, {args[4]}) radius {args[5]}");
                    break;
                case "map":
                    _mapOpen = args[2] == "open";
                    args.Context.AddString("clan map " + (_mapOpen ? "open" : "closed"));
                    break;
                case "road":
                    args.Context.AddString("clan paved road " + FehuRoadsBridge.IsConnectedByPavedRoad(new Vector3(N(2), 0, N(3)), new Vector3(N(4), 0, N(5))));
                    break;
                default:
                    args.Context.AddString("clanwar claim <clan> <x> <z> <radius> | map open|close | road <x1> <z1> <x2> <z2>");
                    break;
            }
        }

        private void OnGUI()
        {
            if (!_mapOpen || Event.current.type != EventType.Repaint) return;
            GUI.BeginGroup(new Rect(200, 100, 800, 800));
            ClanMapDrawingUi.Render(new Rect(0, 0, 800, 800), new Vector2(400, 400), 800f, 1f);
            GUI.EndGroup();
        }
    }
}

namespace EvtavelClanWarfare.Core
{
    public static class FehuRoadsBridge
    {
        private static object? _gridPlugin;
        private static MethodInfo? _isConnectedByPavedRoad;

        /// <summary>Finds the road grid plug-in by its guid, and its paved-road query.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryResolve()
        {
            _gridPlugin = Chainloader.PluginInfos.TryGetValue("evtavel.fehuroads.grid", out var info) ? info.Instance : null;
            _isConnectedByPavedRoad = _gridPlugin?.GetType().GetMethod("IsConnectedByPavedRoad");
            return _isConnectedByPavedRoad != null;
        }

        /// <summary>False while no road plug-in resolves.</summary>
        public static bool IsConnectedByPavedRoad(Vector3 from, Vector3 to) =>
            TryResolve() && (bool)_isConnectedByPavedRoad!.Invoke(_gridPlugin, new object[] { from, to })!;
    }

    public static class ClanTerritories
    {
        internal static readonly List<(string clan, Vector3 center, float radius)> Claims = new();

        public static void Claim(string clan, Vector3 center, float radius) => Claims.Add((clan, center, radius));

        /// <summary>The clan of the latest claim holding the position, or null.</summary>
        public static string? GetClanAt(Vector3 position) => Claims.LastOrDefault(c =>
            (c.center.x - position.x) * (c.center.x - position.x) + (c.center.z - position.z) * (c.center.z - position.z) <= c.radius * c.radius).clan;
    }
}

namespace EvtavelClanWarfare.UI
{
    public static class ClanMapDrawingUi
    {
        /// <summary>Draws each claim's centre on the map canvas; baseDiameter * zoom pixels span the whole world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Render(Rect canvas, Vector2 center, float baseDiameter, float zoom)
        {
            GUI.color = Color.white;
            foreach (var (_, c, _) in ClanTerritories.Claims)
                GUI.DrawTexture(new Rect(center.x + c.x / 10500f * baseDiameter * 0.5f * zoom - 4, center.y - c.z / 10500f * baseDiameter * 0.5f * zoom - 4, 8, 8), Texture2D.whiteTexture);
        }
    }
}
