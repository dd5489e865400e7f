using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;
using TalvaVik.Services;

namespace TalvaVik;

/// <summary>
/// rF2 Broadcast centre: the official control panel page in a WebView2 window. Without a WebView2
/// runtime it says why and offers the page in the default browser.
/// </summary>
internal sealed class Rf2NativeBroadcastCenterForm : Form
{
    private const string BaseUrl = "http://127.0.0.1:5397";

    public Rf2NativeBroadcastCenterForm()
    {
        Text = "rFactor 2 · Broadcast Control Panel";
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterParent;
        var missing = Rf2HiddenControlHost.RuntimeMissingReason();
        if (missing is null)
        {
            Controls.Add(new WebView2 { Dock = DockStyle.Fill, Source = new Uri(Rf2HiddenControlHost.ControlPanelUrl) });
            return;
        }
        var open = new Button { Dock = DockStyle.Top, Height = 40, Text = "Ouvrir le Control Panel dans le navigateur" };
        open.Click += (_, _) => OpenExternal("/overlays/controlpanel.html");
        Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(16), Text = "WebView2 indisponible : " + missing });
        Controls.Add(open);
    }

    /// <summary>Opens a page of the rF2 REST server (127.0.0.1:5397) in the default browser.</summary>
    public static void OpenExternal(string path)
    {
        try { Process.Start(new ProcessStartInfo(BaseUrl + path) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show("Ouverture du navigateur impossible : " + BaseUrl + path + "\n" + ex.Message, "rFactor 2", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
