/*
 * Drives the overlay manager with a config built from app settings and a three-car race snapshot,
 * then reads back which block windows are visible and the text rows each one paints. Other tests
 * start the main form against a temporary settings file, open its overlay dialog through private
 * handlers, and toggle the dialog's check boxes to show or hide each block window on its own. The
 * last test checks that switching simulator profile swaps the stored overlay position and theme
 * for each game.
 */
using System.Reflection;
using TalvaVik.Bridge;
using TalvaVik.Models;
using TalvaVik.Overlay;
using static TestUi;

namespace TalvaVik.Tests;

public class OverlayTests
{
    /// <summary>
    /// Initialize runs before any profile switch; the switch test relies on it to restore the first
    /// profile's values.
    /// </summary>
    private static AppSettings MasterOn()
    {
        var settings = new AppSettings { OverlayMasterEnabled = true, OverlayStandingsEnabled = true, OverlaySessionTimeEnabled = true, OverlayRaceControlEnabled = true, OverlayRelativeEnabled = true };
        OverlaySimulatorProfiles.Initialize(settings);
        return settings;
    }

    /// <summary>
    /// Entries are listed out of position order, so the standings rows prove that the block sorts
    /// by Position; the leader has no gaps set.
    /// </summary>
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

    /// <summary>
    /// Filters on Visible because block windows can be open yet hidden.
    /// </summary>
    private static List<OverlayBlockForm> Shown() => Application.OpenForms.OfType<OverlayBlockForm>().Where(f => f.Visible).ToList();

    /// <summary>The rows the block paints, one string per row (cells joined by two spaces).</summary>
    private static List<string> Lines(OverlayBlockForm form)
        => Field<List<OverlayBlockForm.Row>>(form, "_rows").Select(r => string.Join("  ", r.Cells.Where(c => c.Length > 0))).ToList();

    [UiFact]
    public void Snapshot_ShowsEnabledBlocksWithLeaderGapsAndFlag()
    {
        using var manager = new InGameOverlayManager();
        manager.ApplyConfig(OverlayControlForm.BuildConfig(MasterOn()));
        manager.UpdateSnapshot(Race("YELLOW"));

        var shown = Shown();
        var standings = Lines(shown.Single(f => f.Kind == OverlayBlockKind.Standings));
        // The leader's row shows "Leader" in place of gaps, and the player's row shows the gap to
        // the leader and the gap to the car ahead.
        Assert.Equal("1  #7 Ada Leader  Leader", standings[0]);
        Assert.Equal("2  #51 Bea Second  +1.234  +1.234", standings[1]);
        // The YELLOW flag becomes the French race-control text.
        Assert.Equal("DRAPEAU JAUNE", Lines(shown.Single(f => f.Kind == OverlayBlockKind.RaceControl)).Single());
        // 3725 seconds remaining is 1 h 2 min 5 s, shown as 1:02:05.
        Assert.Equal("1:02:05", Lines(shown.Single(f => f.Kind == OverlayBlockKind.SessionTime)).Single());
        Assert.Contains(Lines(shown.Single(f => f.Kind == OverlayBlockKind.Relative)), l => l == "P2  #51 Bea Second");
        // Painting every shown block to a bitmap runs each form's paint code, so an exception
        // there fails the test.
        foreach (var form in shown)
        {
            using var bitmap = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
        }
    }

    [UiFact]
    public void MasterOff_HidesEveryBlock()
    {
        var settings = MasterOn();
        using var manager = new InGameOverlayManager();
        manager.ApplyConfig(OverlayControlForm.BuildConfig(settings));
        Assert.NotEmpty(Shown());

        // Turning the master switch off hides every block, even with the other block switches
        // still on and a new snapshot arriving.
        settings.OverlayMasterEnabled = false;
        manager.ApplyConfig(OverlayControlForm.BuildConfig(settings));
        manager.UpdateSnapshot(Race("GREEN"));
        Assert.Empty(Shown());
    }

    /// <summary>The program with overlays live on LMU (master on, a snapshot just in) and its overlay settings dialog open.</summary>
    private static (MainForm Form, InGameOverlayManager Manager, OverlayControlForm Dialog) SettingsDialog()
    {
        // A new temporary path on each call keeps MainForm away from stored settings, so the block
        // switches start from the values set here.
        SettingsStore.FilePath = Path.Combine(Path.GetTempPath(), "talvavik-overlay-" + Guid.NewGuid().ToString("N"), "settings.json");
        var form = new MainForm();
        var settings = Field<AppSettings>(form, "_settings");
        settings.OverlayStandingsEnabled = settings.OverlaySessionTimeEnabled = true;
        // The private handlers run in the UI's order: pick the simulator profile, tick the master
        // box, then open the dialog through its button's click handler.
        typeof(MainForm).GetMethod("SwitchOverlaySimulator", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { "lmu" });
        Field<CheckBox>(form, "chkOverlayMaster").Checked = true;
        typeof(MainForm).GetMethod("btnOverlayManager_Click", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object?[] { null, EventArgs.Empty });
        return (form, Field<InGameOverlayManager>(form, "_overlayManager"), Field<OverlayControlForm>(form, "_overlayControlForm"));
    }

    /// <summary>The dialog's check box for an option, or a block's "Affiché" box beside its label.</summary>
    private static CheckBox Box(OverlayControlForm dialog, string text)
    {
        // Options are found by check-box text; block rows instead pair a label with a check box in
        // column 1 of the same table row.
        if (All(dialog).OfType<CheckBox>().FirstOrDefault(c => c.Text == text) is { } box) return box;
        var label = All(dialog).OfType<Label>().First(l => l.Text == text);
        var table = (TableLayoutPanel)label.Parent!;
        return (CheckBox)table.GetControlFromPosition(1, table.GetRow(label))!;
    }

    [UiFact]
    public void SettingsDialog_BlockSwitchedOff_ClosesOnlyItsWindow()
    {
        var (form, manager, dialog) = SettingsDialog();
        using (form) using (manager) using (dialog)
        {
            var blocks = Field<Dictionary<OverlayBlockKind, OverlayBlockForm>>(manager, "_forms");
            Assert.True(blocks[OverlayBlockKind.Standings].Visible);
            // Unticking the box acts at once, with no further snapshot.
            Box(dialog, "Classement").Checked = false;

            Assert.False(blocks[OverlayBlockKind.Standings].Visible);
            Assert.True(blocks[OverlayBlockKind.SessionTime].Visible);
        }
    }

    /// <summary>Placing shows every block; once placed, the quali lap cards hide again and stay off screen through lock and unlock.</summary>
    [UiFact]
    public void LockAndUnlock_LeaveHiddenBlocksOffScreen()
    {
        var (form, manager, dialog) = SettingsDialog();
        using (form) using (manager) using (dialog)
        {
            var card = Field<Dictionary<OverlayBlockKind, OverlayBlockForm>>(manager, "_forms")[OverlayBlockKind.QualiLapCard1];
            // Each box is ticked and then unticked, so both directions of placement and lock run.
            Box(dialog, "Mode placement").Checked = true;
            Box(dialog, "Mode placement").Checked = false;
            Box(dialog, "Verrouiller (clics traversants)").Checked = true;
            Box(dialog, "Verrouiller (clics traversants)").Checked = false;

            // Mono's own record of the native window, which Visible does not follow.
            var mapped = card.IsHandleCreated && (bool)Type.GetType("System.Windows.Forms.XplatUI, System.Windows.Forms")!
                .GetMethod("IsVisible", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { card.Handle })!;
            // Reading Handle would create the window, so the native check runs only when a handle
            // already exists; the card must be hidden by both measures.
            Assert.False(card.Visible || mapped);
        }
    }

    [Fact]
    public void SimulatorSwitch_AppliesEachGamesProfile()
    {
        var settings = MasterOn();
        // X is set to 100 under the first profile, changed to 500 after the switch, and must read
        // 100 again after switching back, so each game keeps its own position.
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
