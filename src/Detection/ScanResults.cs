/*
 * Counts returned by TerrainRoadDetector: vertices per class and cells really changed by Scan, and
 * road vertices found and cells added or already known by ScanLegacy.
 */
namespace Evtavel.FehuRoads.Detection;

public struct TerrainScanResult { public int Dirt, Paved, None, Changed; }

public struct LegacyScanResult { public int PavedFound, DirtFound, NewRoadCells, AlreadyKnown; }
