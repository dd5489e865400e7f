using TalvaVik.Models;
using TalvaVik.Utils;

namespace TalvaVik;

public partial class MainForm : Form
{
    private RaceControlOverlayForm? _raceControlOverlay;

    private void OnRaceControlMessageReceived(RaceControlMessage m)
    {
        if (IsDisposed || Disposing) return;
        // The engine polls off the UI thread; the overlay is created and fed on the UI thread.
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action<RaceControlMessage>(OnRaceControlMessageReceived), m); } catch { }
            return;
        }

        if (_raceControlOverlay == null || _raceControlOverlay.IsDisposed)
            _raceControlOverlay = new RaceControlOverlayForm();
        _raceControlOverlay.EnqueueMessage(m);
    }
}
