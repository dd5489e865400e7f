/*
 * Runs rF2 Broadcast control panel commands by loading the panel page in an off-screen WebView2
 * and injecting a script that finds and clicks the matching button. Commands pass through a
 * one-slot semaphore, so the lazy page load and each script run never overlap. The controller is
 * created on first use and then kept, but any exception discards it so the next command loads the
 * page again. A missing runtime is detected once and logged once, and every later command is
 * answered with it straight away.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace TalvaVik.Services;

/// <summary>
/// Hidden WebView2 holding the rF2 Broadcast control panel page. Each native overlay command is
/// carried out on that page by clicking its button. Answers (ok, detail); the detail carries the
/// tokens the planner reads (MIDRACE_FIRST_PAGE, MIDRACE_LAST_PAGE, BATTLE_NATIVE_DISABLED). Without
/// a WebView2 runtime every command answers (false, reason).
/// </summary>
internal sealed class Rf2HiddenControlHost
{
    internal const string ControlPanelUrl = "http://127.0.0.1:5397/overlays/controlpanel.html";

    /// <summary>
    /// Command → (button labels on the page, action). "on"/"off" click only when the button's
    /// active state differs; "refresh" clicks off then on; "prev"/"next" also report the page ends.
    /// </summary>
    private static readonly Dictionary<string, (string[] Labels, string Action)> Commands = new(StringComparer.Ordinal)
    {
        ["capture"] = (["CAPTURE GRID", "CAPTURE"], "click"),
        ["grid"] = (["GRID"], "on"),
        ["gridstop"] = (["GRID"], "off"),
        ["event"] = (["EVENT"], "click"),
        ["tower"] = (["TOWER"], "on"),
        ["towerensure"] = (["TOWER"], "on"),
        ["towerresume"] = (["TOWER"], "on"),
        ["towerrefresh"] = (["TOWER"], "refresh"),
        ["timing"] = (["TIMING"], "on"),
        ["timingensure"] = (["TIMING"], "on"),
        ["timingresume"] = (["TIMING"], "on"),
        ["timingrefresh"] = (["TIMING"], "refresh"),
        ["live"] = (["LIVE"], "click"),
        ["results"] = (["SESSION RESULTS", "RESULTS"], "click"),
        ["qualifying"] = (["QUALIFYING"], "click"),
        ["raceupdate"] = (["RACE UPDATE"], "click"),
        ["midrace"] = (["MID-RACE RESULTS", "MID-RACE"], "click"),
        ["midraceprev"] = (["PREV", "PREVIOUS"], "prev"),
        ["midracenext"] = (["NEXT"], "next"),
        ["midraceclose"] = (["CLOSE"], "click"),
        ["multiclasson"] = (["MULTICLASS", "MULTI-CLASS"], "on"),
        ["multiclassoff"] = (["MULTICLASS", "MULTI-CLASS"], "off"),
        ["autocycleon"] = (["AUTO TOGGLING", "AUTO CYCLE"], "on"),
        ["autocycleoff"] = (["AUTO TOGGLING", "AUTO CYCLE"], "off"),
        ["driverbox"] = (["DRIVER BOX"], "on"),
        ["driverboxoff"] = (["DRIVER BOX"], "off"),
        ["battle"] = (["1V1 BATTLE", "BATTLE"], "click"),
        ["extended"] = (["EXTENDED BATTLE"], "click"),
        ["banner"] = (["BANNER"], "click"),
        ["countdown"] = (["COUNTDOWN"], "click"),
        ["schedule"] = (["SCHEDULE"], "click"),
        ["seasonstandings"] = (["SEASON STANDINGS", "SEASON"], "click"),
        ["broll"] = (["B-ROLL"], "click"),
    };

    /// <summary>
    /// Page script: finds the first enabled-or-not button whose text is one of the labels, acts on
    /// it and returns the detail string. Arguments: labels, action, command.
    /// </summary>
    private const string PageScript = @"(function(labels, action, command){
  var all = Array.prototype.slice.call(document.querySelectorAll('button,[role=button],input[type=button],input[type=checkbox],a'));
  function text(e){ return ((e.innerText || e.value || e.getAttribute('aria-label') || '') + '').trim().toUpperCase(); }
  function find(l){ for (var i = 0; i < labels.length; i++) for (var j = 0; j < all.length; j++) if (text(all[j]) === labels[i]) return all[j]; return null; }
  function active(e){ return e.checked === true || e.getAttribute('aria-pressed') === 'true' || e.classList.contains('active'); }
  var b = find(labels);
  if (!b) return 'PANEL_BUTTON_MISSING ' + labels[0];
  if (b.disabled || b.getAttribute('aria-disabled') === 'true')
    return (command === 'battle' || command === 'extended' ? 'BATTLE_NATIVE_DISABLED ' : action === 'prev' ? 'OK MIDRACE_FIRST_PAGE ' : action === 'next' ? 'OK MIDRACE_LAST_PAGE ' : 'PANEL_BUTTON_DISABLED ') + labels[0];
  if (action === 'on' && active(b)) return 'OK ALREADY_ON ' + labels[0];
  if (action === 'off' && !active(b)) return 'OK ALREADY_OFF ' + labels[0];
  b.click();
  if (action === 'refresh') b.click();
  if ((action === 'prev' || action === 'next') && b.disabled) return 'OK ' + (action === 'prev' ? 'MIDRACE_FIRST_PAGE ' : 'MIDRACE_LAST_PAGE ') + labels[0];
  return 'OK CLICKED ' + labels[0];
})";

    private readonly Action<string> _log;
    /// <summary>
    /// Covers both EnsurePanelAsync and the script run, so two callers can't each build a
    /// controller.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Created once and kept across page reloads. It only supplies the parent handle for the
    /// controller and is not shown here.
    /// </summary>
    private Form? _window;
    /// <summary>
    /// Null until the page has loaded successfully, and set back to null after a failure so the
    /// next command reloads the page.
    /// </summary>
    private CoreWebView2Controller? _controller;
    /// <summary>
    /// Stays null while the runtime is present, so the probe runs again on every command. Once set,
    /// the reason is kept and every later command returns it.
    /// </summary>
    private string? _runtimeMissing;

    public Rf2HiddenControlHost(Action<string> log) => _log = log;

    /// <summary>Null when a WebView2 runtime is installed, else why not.</summary>
    internal static string? RuntimeMissingReason()
    {
        try { ProbeRuntime(); return null; }
        catch (Exception ex) { return "WEBVIEW2_RUNTIME_MISSING " + ex.GetType().Name + ": " + ex.Message; }
    }

    /// <summary>
    /// Keeping the WebView2 call in its own non-inlined method makes a failure to load the WebView2
    /// assembly surface inside the try of RuntimeMissingReason. Otherwise it would surface when
    /// that method is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ProbeRuntime() => CoreWebView2Environment.GetAvailableBrowserVersionString();

    public async Task<(bool, string)> RunCommandAsync(string command, Func<bool> stillValid)
    {
        // Unknown names are rejected before anything touches WebView2.
        if (!Commands.TryGetValue(command, out var target)) return (false, "RF2_COMMAND_UNKNOWN " + command);
        if (_runtimeMissing is null && (_runtimeMissing = RuntimeMissingReason()) is not null)
            _log("RF2_HIDDEN_HOST " + _runtimeMissing + " ; commandes panneau rF2 indisponibles, le reste continue");
        if (_runtimeMissing is not null) return (false, _runtimeMissing);
        await _gate.WaitAsync();
        try
        {
            // stillValid is checked before and again after the possibly slow page load, so a
            // command that waited behind others can be dropped.
            if (!stillValid()) return (false, "RF2_COMMAND_CANCELLED");
            var error = await EnsurePanelAsync();
            if (error is not null) return (false, error);
            if (!stillValid()) return (false, "RF2_COMMAND_CANCELLED");
            // JSON serialization turns the arguments into valid script literals, so towerrefresh
            // runs the function with (["TOWER"],"refresh","towerrefresh"). The page tries labels
            // in order, so "CAPTURE GRID" wins over "CAPTURE".
            var script = PageScript + "(" + JsonSerializer.Serialize(target.Labels) + "," + JsonSerializer.Serialize(target.Action) + "," + JsonSerializer.Serialize(command) + ")";
            // ExecuteScriptAsync returns the script result as JSON, so the string comes back
            // quoted and is deserialized into the bare detail.
            var json = await _controller!.CoreWebView2.ExecuteScriptAsync(script);
            var detail = JsonSerializer.Deserialize<string>(json) ?? "";
            // Any detail starting with OK counts as success. "OK ALREADY_ON TOWER" and "OK
            // MIDRACE_LAST_PAGE NEXT" succeed, while "PANEL_BUTTON_DISABLED GRID" fails.
            return (detail.StartsWith("OK", StringComparison.Ordinal), detail);
        }
        catch (Exception ex)
        {
            // The page is loaded again for the next command.
            _controller?.Close();
            _controller = null;
            return (false, "RF2_PANEL_ERROR " + ex.GetType().Name + ": " + ex.Message);
        }
        finally { _gate.Release(); }
    }

    private async Task<string?> EnsurePanelAsync()
    {
        if (_controller is not null) return null;
        _window ??= new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, Size = new Size(1280, 720) };
        // Browser profile data is kept under LocalApplicationData\TalvaVik\WebView2.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik", "WebView2");
        var environment = await CoreWebView2Environment.CreateAsync(null, folder);
        // Reading Handle creates the hidden window's native handle if needed, and the controller
        // is parented to it.
        var controller = await environment.CreateCoreWebView2ControllerAsync(_window.Handle);
        controller.IsVisible = false;
        // Completes on the first NavigationCompleted, with whether it succeeded. TrySetResult
        // ignores any later event.
        var loaded = new TaskCompletionSource<bool>();
        controller.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
        controller.CoreWebView2.Navigate(ControlPanelUrl);
        // On a failed load the controller is closed and _controller stays null, so the next
        // command tries again.
        if (!await loaded.Task)
        {
            controller.Close();
            return "RF2_PANEL_NOT_LOADED " + ControlPanelUrl;
        }
        // Stored only after a successful load, which is what lets the early return at the top
        // reuse it.
        _controller = controller;
        _log("RF2_HIDDEN_HOST panneau charge " + ControlPanelUrl);
        return null;
    }
}
