/*
 * Adapts the clan-warfare plugin's road resolver to this plugin when that plugin is loaded.
 * Install looks for its FehuRoadsBridge type; with none it only logs, and if TryResolve or either
 * expected static field is absent it throws. Otherwise a Harmony prefix takes over TryResolve,
 * storing this plugin and its IsConnectedByPavedRoad method in those fields and returning true.
 * Clear nulls them only while they still refer to the given plugin.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Evtavel.FehuRoads.Plugin;
using HarmonyLib;

namespace Evtavel.FehuRoads.Integration;

internal static class FcwCompatibility
{
    private static Type _bridge;
    internal static void Install(Harmony harmony, FehuRoadsPlugin plugin)
    {
        PluginInfo info;
        if (!Chainloader.PluginInfos.TryGetValue("com.evtavel.clanwarfare", out info) || info.Instance == null) return;
        var bridge = info.Instance.GetType().Assembly.GetType("EvtavelClanWarfare.Core.FehuRoadsBridge", false);
        if (bridge == null) { plugin.LogInfo("[FehuRoads] FCW has no legacy resolver; unified public API available."); return; }
        var resolve = AccessTools.DeclaredMethod(bridge, "TryResolve");
        if (resolve == null || AccessTools.Field(bridge, "_gridPlugin") == null || AccessTools.Field(bridge, "_isConnectedByPavedRoad") == null)
            throw new MissingMemberException("Unsupported FCW road resolver; cannot preserve road access integration.");
        harmony.Patch(resolve, prefix: new HarmonyMethod(typeof(FcwCompatibility), nameof(Resolve)));
        _bridge = bridge;
        plugin.LogInfo("[FehuRoads] FCW legacy GUID resolver adapted to evtavel.fehuroads.");
    }

    internal static void Clear(FehuRoadsPlugin plugin)
    {
        if (_bridge == null) return;
        var field = AccessTools.Field(_bridge, "_gridPlugin");
        // References set for a different plugin instance are left in place.
        if (ReferenceEquals(field.GetValue(null), plugin))
        {
            field.SetValue(null, null);
            AccessTools.Field(_bridge, "_isConnectedByPavedRoad").SetValue(null, null);
        }
        _bridge = null;
    }

    private static bool Resolve(ref bool __result, ref object ____gridPlugin,
        ref MethodInfo ____isConnectedByPavedRoad)
    {
        var plugin = FehuRoadsPlugin.Instance;
        // With no instance, the patched TryResolve body runs unchanged.
        if (plugin == null) return true;
        ____gridPlugin = plugin;
        ____isConnectedByPavedRoad = typeof(FehuRoadsPlugin).GetMethod("IsConnectedByPavedRoad");
        __result = true;
        // Returning false skips the patched TryResolve body, so __result stays true.
        return false;
    }
}
