using TalvaVik.Models;
using TalvaVik.Overlay;

namespace TalvaVik.Tests;

public class OverlayTests
{
    private static AppSettings MasterOn()
    {
        var settings = new AppSettings { OverlayMasterEnabled = true, OverlayStandingsEnabled = true, OverlaySessionTimeEnabled = true, OverlayRaceControlEnabled = true, OverlayRelativeEnabled = true };
        OverlaySimulatorProfiles.Initialize(settings);
        return settings;
    }

    private static TelemetrySnapshot Race(string flag) => new()
    {
        Game = "lmu", GamePhase = 5, TrackName = "Spa", SessionName = "Race", SessionMode = "r", HasTelemetry = true, InRealtime = true,
        FlagState = flag, SessionTimeRemaining = 3725,
        RaceLiveEntries = new List<RaceLiveEntrySnapshot>
        {
            new() { SlotId = 4, Position = 2, DriverName = "Bea Second", CarNumber = "51", GapToLeader = 1.234, GapToAhead = 1.234, IsPlayer = true },
            new() { SlotId = 9, Position = 1, DriverName = "Ada Leader", CarNumber = "7" },
            new() { SlotId = 2, Position = 3, DriverName = "Cy Third", CarNumber = "8", GapToLeader = 3.5, GapToAhead = 2.266 },
        }
    };

    private static List<OverlayBlockForm> Shown() => Application.OpenForms.OfType<OverlayBlockForm>().Where(f => f.Visible).ToList();

    [Fact]
    public void Snapshot_ShowsEnabledBlocksWithLeaderGapsAndFlag()
    {
        using var manager = new InGameOverlayManager();
        manager.ApplyConfig(OverlayControlForm.BuildConfig(MasterOn()));
        manager.UpdateSnapshot(Race("YELLOW"));

        var shown = Shown();
        var standings = shown.Single(f => f.Kind == OverlayBlockKind.Standings).ContentLines;
        Assert.Equal("1  #7 Ada Leader  Leader", standings[0]);
        Assert.Equal("2  #51 Bea Second  +1.234  +1.234", standings[1]);
        Assert.Equal("DRAPEAU JAUNE", shown.Single(f => f.Kind == OverlayBlockKind.RaceControl).ContentLines.Single());
        Assert.Equal("1:02:05", shown.Single(f => f.Kind == OverlayBlockKind.SessionTime).ContentLines.Single());
        Assert.Contains(shown.Single(f => f.Kind == OverlayBlockKind.Relative).ContentLines, l => l == "P2  #51 Bea Second");
        foreach (var form in shown)
        {
            using var bitmap = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
        }
    }

    [Fact]
    public void MasterOff_HidesEveryBlock()
    {
        var settings = MasterOn();
        using var manager = new InGameOverlayManager();
        manager.ApplyConfig(OverlayControlForm.BuildConfig(settings));
        Assert.NotEmpty(Shown());

        settings.OverlayMasterEnabled = false;
        manager.ApplyConfig(OverlayControlForm.BuildConfig(settings));
        manager.UpdateSnapshot(Race("GREEN"));
        Assert.Empty(Shown());
    }

    [Fact]
    public void BlockSwitchedOff_ClosesOnlyItsWindow()
    {
        var settings = MasterOn();
        using var manager = new InGameOverlayManager();
        manager.ApplyConfig(OverlayControlForm.BuildConfig(settings));
        settings.OverlayStandingsEnabled = false;
        manager.ApplyConfig(OverlayControlForm.BuildConfig(settings));

        Assert.DoesNotContain(Shown(), f => f.Kind == OverlayBlockKind.Standings);
        Assert.Contains(Shown(), f => f.Kind == OverlayBlockKind.SessionTime);
    }

    [Fact]
    public void SimulatorSwitch_AppliesEachGamesProfile()
    {
        var settings = MasterOn();
        settings.OverlayRelativeX = 100;
        Assert.True(OverlaySimulatorProfiles.Switch(settings, "rFactor2"));
        Assert.Equal("rf2_broadcast", OverlayControlForm.BuildConfig(settings).Theme);
        settings.OverlayRelativeX = 500;

        Assert.True(OverlaySimulatorProfiles.Switch(settings, "lmu"));
        var config = OverlayControlForm.BuildConfig(settings);
        Assert.Equal(100, config.RelativeBounds.X);
        Assert.Equal("base", config.Theme);
    }
}
