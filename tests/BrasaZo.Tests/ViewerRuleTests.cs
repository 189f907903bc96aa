using System.Net;
using System.Net.Sockets;
using BrasaZo;
using Xunit;

namespace BrasaZo.Tests;

public sealed class ViewerRuleTests : ViewerTestHome
{
    [Fact]
    public void IniSkipsOddLinesAndKeepsTheFieldsItCannotRead()
    {
        string path = Path.Combine(Home, "odd.ini");
        File.WriteAllLines(path, new[]
        {
            "# comment", "", "=True", "no separator", "NoSuchSetting=1", "ShowGrid = False ", "PriceScaleModeIndex=2.5",
            "TickRowGapDip=NaN", "ChartGridOpacity=0.5", "ChartGridOpacity=0.25", "CursorColorRgba=-1", "BboBidColorRgba=4278190335",
            "DockedDomWindowVisible=False",
        });
        var settings = new OverlaySettings();

        OverlaySettingsIniStore.Read(path, settings, name => !StandaloneDockLayoutStore.IsLayoutFieldName(name));

        var defaults = new OverlaySettings();
        Assert.False(settings.ShowGrid);
        Assert.Equal(0.25f, settings.ChartGridOpacity);
        Assert.Equal(4278190335u, settings.BboBidColorRgba);
        Assert.Equal((defaults.PriceScaleModeIndex, defaults.TickRowGapDip, defaults.CursorColorRgba, defaults.DockedDomWindowVisible),
            (settings.PriceScaleModeIndex, settings.TickRowGapDip, settings.CursorColorRgba, settings.DockedDomWindowVisible));
    }

    [Fact]
    public void TileReadersRefuseBadHeadersAndCachesRefuseMismatchedSlices()
    {
        long segment = 1_765_000_200_000;
        new BboTileFileWriter().Write(new SealedBboTile
        {
            Instrument = "NQ", SegmentStartMs = segment, LevelCount = 1,
            Levels = new[] { new SealedBboTileLevel { LevelId = 2, SliceMs = 150, Samples = new[] { new BboTileSample { Column = 1 } } } },
        });
        string path = RawArchivePaths.BboTilePath("NQ", segment);
        // The level is there, but its slice is not level 2's 200 ms.
        Assert.NotNull(new BboTileFileReader().ReadSelectedLevel(path, 2));
        Assert.Null(new BboTileCache().TryGetLevel("NQ", segment, 2));
        Assert.Null(new BboTileFileReader().ReadSelectedLevel(path, 3));

        byte[] bytes = File.ReadAllBytes(path);
        bytes[4] = 3;
        File.WriteAllBytes(path, bytes);
        Assert.Null(new BboTileFileReader().ReadSelectedLevel(path, 2));
        bytes[4] = 2;
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Null(new BboTileFileReader().ReadSelectedLevel(path, 2));

        new TradeTileFileWriter().Write(new SealedTradeTile { Instrument = "NQ", SegmentStartMs = segment, Levels = new[] { new SealedTradeTileLevel { LevelId = 0, SliceMs = 50 } } });
        string tradePath = RawArchivePaths.TradeTilePath("NQ", segment);
        bytes = File.ReadAllBytes(tradePath);
        bytes[4] = 4;
        File.WriteAllBytes(tradePath, bytes);
        Assert.Null(new TradeTileFileReader().ReadSelectedLevel(tradePath, 0));
        // A file cut short is a failed load, which the cache remembers as missing.
        File.WriteAllBytes(tradePath, File.ReadAllBytes(tradePath)[..20]);
        Assert.Null(new TradeTileCache().TryGetLevel("NQ", segment, 0));
    }

    [Fact]
    public async Task LicenceDecisionsFollowTheState()
    {
        var licence = new LicenseService(() => false);
        var denied = licence.CheckFeature(LicenseFeature.AggDom);
        Assert.Equal((LicenseState.NotActivated, false), (licence.Snapshot.State, denied.Allowed));
        Assert.Contains("not activated", denied.Reason);

        Assert.StartsWith("No license server is set.", await licence.ActivateAsync("KEY"));
        Assert.Equal(LicenseState.NotActivated, licence.Snapshot.State);

        // A port nothing listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable(LicenseService.ServerSetting, "http://127.0.0.1:" + port);
        Assert.StartsWith("The license server could not be reached", await licence.ActivateAsync("KEY"));
        var unreachable = licence.CheckFeature(LicenseFeature.LiveBridge);
        Assert.Equal((LicenseState.ServerUnavailable, false), (licence.Snapshot.State, unreachable.Allowed));
        Assert.Equal("The license server could not be reached.", unreachable.Reason);
    }
}
