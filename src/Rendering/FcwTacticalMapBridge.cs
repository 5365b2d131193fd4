/*
 * Forwards the clan map's canvas rect, center, diameter and zoom, received as positional Harmony
 * arguments, to the overlay once both the plugin and the overlay exist.
 */
using Evtavel.FehuRoads.Plugin;
using UnityEngine;

namespace Evtavel.FehuRoads.Rendering;

/// <summary>
/// Static target for FCW's tactical map prefix.
/// </summary>
internal static class FcwTacticalMapBridge
{
    internal static void BeforeClanMapDrawings(Rect __0, Vector2 __1, float __2, float __3)
    {
        var plugin = FehuRoadsPlugin.Instance;
        if (plugin != null && plugin.Overlay != null) plugin.Overlay.DrawClanMapLayer(__0, __1, __2, __3);
    }
}
