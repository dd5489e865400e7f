using System.Collections;
using System.Reflection;
using TalvaVik;
using TalvaVik.Bridge;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartupTests
{
    private static MainForm NewForm()
    {
        SettingsStore.FilePath = Path.Combine(Path.GetTempPath(), "talvavik-start-" + Guid.NewGuid().ToString("N"), "settings.json");
        return new MainForm();
    }

    private static object? Field(MainForm form, string name)
        => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    private static IEnumerable<Button> Buttons(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => (c is Button b ? new[] { b } : Array.Empty<Button>()).Concat(Buttons(c)));

    // The shell stays hidden until sign-in, so the click is raised directly rather than through PerformClick.
    private static void Click(Button button)
        => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(button, new object[] { EventArgs.Empty });

    [Fact]
    public void MainForm_BuildsEveryPageFromTheSidebar()
    {
        using var form = NewForm();
        var sidebar = Buttons(form).Where(b => b.Tag is int).ToList();
        // The update page's button also starts a manual update check, whose answer is a modal box.
        foreach (var button in sidebar.Where(b => !Equals(b.Tag, 8))) Click(button);
        typeof(MainForm).GetMethod("ShowProPage", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { 8, false });

        Assert.Equal(Enumerable.Range(0, 12), sidebar.Select(b => (int)b.Tag!).OrderBy(i => i));
        Assert.Equal(12, ((IDictionary)Field(form, "_proPages")!).Count);
    }

    [Fact]
    public void XmlProgressLogLine_MovesTheResultsPageBar()
    {
        using var form = NewForm();
        Click(Buttons(form).First(b => Equals(b.Tag, 3)));
        typeof(MainForm).GetMethod("Log", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, new object[] { "DORSANEX_XML_PROGRESS done=1 total=4 sent=1 errors=0 blocked=1 scope=all" });

        Assert.Equal(50, ((ProgressBar)Field(form, "_dorsanexXmlUploadBar")!).Value);
    }
}
