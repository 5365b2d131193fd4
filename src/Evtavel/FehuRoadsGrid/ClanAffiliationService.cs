/*
 * Answers which clan's territory holds a position by asking the clan-warfare plug-in, when it is
 * loaded, through its territory lookup EvtavelClanWarfare.Core.ClanTerritories.GetClanAt(Vector3),
 * found by reflection in that plug-in's assembly; it gives the clan's name, or null outside every
 * claim. Without the plug-in or the lookup there is no affiliation.
 */
using BepInEx.Bootstrap;
using Evtavel.FehuRoads.Core;
using UnityEngine;

namespace Evtavel.FehuRoadsGrid;

public static class ClanAffiliationService
{
    public static bool TryGetAffiliation(Vector3 position, out RoadClanAffiliation affiliation)
    {
        affiliation = default;
        if (!Chainloader.PluginInfos.TryGetValue("com.evtavel.clanwarfare", out var info) || info.Instance == null) return false;
        var lookup = info.Instance.GetType().Assembly.GetType("EvtavelClanWarfare.Core.ClanTerritories", false)?.GetMethod("GetClanAt", new[] { typeof(Vector3) });
        if (lookup == null || lookup.Invoke(null, new object[] { position }) is not string clan) return false;
        affiliation = new RoadClanAffiliation(clan);
        return true;
    }
}
