/*
 * Runs the example host in separate processes through HostProcess. Each test gives every host a
 * fresh config folder, types console lines, and waits up to 30 seconds for expected text in what
 * the host prints. The tests cover start-up and saving, the console command, client–server sync,
 * world persistence, the road and connectivity queries, clan territory and the map overlay.
 */
using Xunit;

namespace FehuRoads.Tests;

/// <summary>Each job from its start: the plug-in loaded by the example host, driven by typed lines.</summary>
public class JobTests
{
    /// <summary>
    /// Starts a listening host on a new temp config for the world named "world"; port 0 makes the
    /// server pick a free port. Any extra flags, such as --legacy or --clan, come after those four
    /// arguments.
    /// </summary>
    private static HostProcess ListenHost(params string[] flags) => new(new[] { "host", HostProcess.NewConfig(), "world", "0" }.Concat(flags).ToArray());

    [Fact]
    public void StartsHooksAndSaves_ButRefusesBesideTheLegacyGrid()
    {
        using (var host = ListenHost())
        {
            host.WaitFor("Terrain change hint hook installed");
            host.Ask("quit", "Server world saved");
        }
        // With --legacy the plug-in must stay off: the fehuroads command is not registered, so the
        // console answers "unknown", and the load message never appears.
        using var legacy = ListenHost("--legacy");
        legacy.Ask("fehuroads stats", "unknown: fehuroads");
        Assert.Contains("Unified mod DISABLED", legacy.Output);
        Assert.DoesNotContain("Unified plugin loaded", legacy.Output);
    }

    [Fact]
    public void ConsoleCommandPrintsUsageAndStats_AndInvalidatesTheRenderer()
    {
        using var host = ListenHost();
        host.Ask("fehuroads", "fehuroads stats | rebuild-render");
        // A radius-1 paint over vertices one unit apart covers the centre and its four neighbours;
        // the diagonals lie √2 away. That makes the 5 paved cells that stats reports.
        host.Ask("paint paved 0 0 1", "Terrain hint");
        Assert.Contains("FehuRoads role=host protocol=1", host.Ask("fehuroads stats", "paved=5"));
        host.Ask("fehuroads rebuild-render", "FehuRoads renderer invalidated.");
    }

    [Fact]
    public void ClientPaintIsSentToTheServer()
    {
        using var server = new HostProcess("server", HostProcess.NewConfig(), "world", "0");
        using var client = new HostProcess("client", HostProcess.NewConfig(), server.Port.ToString());
        client.WaitFor("Snapshot received");
        client.Ask("paint dirt 3 3 1", "Sending road update cells=5");
        // The server's peer id is 1, and the first client to connect gets the next one, hence
        // peer=2. The 5 cells are the radius-1 disk painted by the client.
        server.WaitFor("Update received peer=2 cells=5 changed=5");
    }

    [Fact]
    public void ServerAnswersSnapshotsAndBroadcastsChanges_ClientResetsOnDisconnect()
    {
        // No using here: the server is disposed by hand further down, so the clients see it drop
        // while they are still running.
        var server = new HostProcess("server", HostProcess.NewConfig(), "world", "0");
        using var first = new HostProcess("client", HostProcess.NewConfig(), server.Port.ToString());
        first.WaitFor("Snapshot received chunks=0");
        first.Ask("paint paved 2 2 1", "Delta received");
        using var second = new HostProcess("client", HostProcess.NewConfig(), server.Port.ToString());
        // The second client joins after the first client's paint has reached the server, so its
        // snapshot already holds that chunk and its 5 cells.
        second.WaitFor("Snapshot received chunks=1 cells=5");
        first.Ask("paint paved -2 -2 1", "Sending road update");
        second.WaitFor("Delta received");
        server.Dispose();
        // Both lines go in a single write. After the server is gone, the client has dropped its
        // world and snapshot, so stats shows world 0 and no chunks.
        Assert.Contains("world=0 snapshot=False chunks=0", second.Ask("wait 1\nfehuroads stats", "FehuRoads role=client"));
    }

    [Fact]
    public void WorldIsSavedAndLoadedAgainByName()
    {
        // Both hosts share one config folder, so the second run loads what the first saved. A
        // different world name in the same folder finds nothing to load.
        var config = HostProcess.NewConfig();
        using (var host = new HostProcess("host", config, "world", "0"))
        {
            host.Ask("paint paved 1 1 1", "Terrain hint");
            host.Ask("quit", "Server world saved");
        }
        using (var again = new HostProcess("host", config, "world", "0"))
        {
            again.WaitFor("loaded=True chunks=1 cells=5");
            again.Ask("road 1 1", "road Paved");
        }
        using var other = new HostProcess("host", config, "other", "0");
        other.WaitFor("loaded=False chunks=0");
    }

    [Fact]
    public void PublicApiAnswersRoadTypeAndConnectivity()
    {
        using var host = ListenHost();
        // Radius-2 paints at x = -3, 0 and 3 overlap along z = 0 and cover x from -5 to 5 there.
        // That lets the path from -4 to 4 count as connected.
        foreach (var x in new[] { -3, 0, 3 }) host.Ask($"paint paved {x} 0 2", "Terrain hint");
        host.Ask("road 0 0", "road Paved");
        host.Ask("road 20 20", "road Undefined");
        host.Ask("connected -4 0 4 0", "road=True paved=True status=Connected found=Connected");
        host.Ask("connected 0 0 20 20", "road=False paved=False status=None found=None");
    }

    [Fact]
    public void ClanAffiliationComesFromClaimedTerritory()
    {
        using var host = ListenHost("--clan");
        host.Ask("clanwar claim red 0 0 20", "clan red claims");
        host.Ask("clan 5 5", "clan red");
        host.Ask("clan 50 50", "clan none");
    }

    [Fact]
    public void OverlayDrawsEnabledExploredRoadsInTheirColour()
    {
        using var host = ListenHost();
        host.Ask("paint paved 3 0 1", "Terrain hint");
        host.Ask("paint dirt -3 0 1", "Terrain hint");
        // This road lies far from the player, so it starts outside the explored part of the map.
        host.Ask("paint paved 50 50 1", "Terrain scan");
        var small = host.Ask("map small", "drawn 5 squares");
        Assert.Contains("color=RGBA(0.70, 0.71, 0.73, 0.82)", small);
        host.Ask("map large", "drawn 5 squares");
        // Moving the player explores the area around (50, 50), so the large map also draws the
        // road painted there: 5 squares become 10.
        host.Ask("move 50 50", "player at");
        host.Ask("map large", "drawn 10 squares");
        host.Ask("map none", "drawn 0 squares");
    }

    [Fact]
    public void ClanPluginAsksRoadsThroughThisPluginAndItsMapShowsThem()
    {
        using var host = ListenHost("--clan");
        host.WaitFor("FCW legacy GUID resolver adapted");
        // Each radius-2 paint covers 13 vertices. The disks at x = -2 and 2 share only (0, 0),
        // giving the 25 road cells the clan renderer reports.
        foreach (var x in new[] { -2, 2 }) host.Ask($"paint paved {x} 0 2", "Terrain hint");
        host.Ask("clanwar road -2 0 2 0", "clan paved road True");
        // The end point (2, 30) lies off every painted cell, so no paved road joins the two
        // points.
        host.Ask("clanwar road -2 0 2 30", "clan paved road False");
        host.Ask("clanwar map open", "FCW tactical renderer roadCells=25 rendered=25");
    }
}
