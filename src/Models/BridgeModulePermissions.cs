/*
 * Holds which Bridge modules a session may switch on, with two preset builders and string-keyed
 * read and write access. DriverSafe and AdminAll each return a fresh instance with every module
 * flag set explicitly. A bare constructor instead relies on the property initializers, which
 * differ from DriverSafe for the two REST flags. Allows and Apply both pass the key through
 * NormalizeKey first and then map the same alias spellings onto the same properties. ToShortText
 * turns the current flags into a display string.
 */
namespace TalvaVik.Models
{
    /// <summary>
    /// Permissions effectives par module.
    /// True = le module peut être activé par le Bridge.
    /// False = le module reste verrouillé côté pilote.
    /// </summary>
    internal sealed class BridgeModulePermissions
    {
        public string ActiveRole { get; set; } = "DRIVER";
        public string ModeLabel { get; set; } = "DRIVER";
        public string SourceMessage { get; set; } = string.Empty;
        /// <summary>
        /// False on a bare instance and on DriverSafe; in the shown code only AdminAll sets it to
        /// true.
        /// </summary>
        public bool PermissionsLoaded { get; set; } = false;

        public bool Hotlaps { get; set; } = true;
        public bool TelemetryLight { get; set; } = true;
        public bool RaceLivePublish { get; set; } = false;
        public bool TrackMapPublish { get; set; } = false;
        public bool RaceControlReceive { get; set; } = true;
        public bool RaceControlSend { get; set; } = false;
        public bool BroadcastDirector { get; set; } = false;
        public bool ReplayManager { get; set; } = false;
        public bool OverlayTv { get; set; } = false;
        public bool OverlayDriver { get; set; } = true;
        /// <summary>
        /// The REST flags default to false here, but DriverSafe sets both to true, so an instance
        /// built with new and one built by DriverSafe differ on these two.
        /// </summary>
        public bool RestSnapshot { get; set; } = false;
        public bool RestEnrichment { get; set; } = false;

        /// <summary>
        /// Builds the restricted preset with hotlaps, light telemetry, race-control receive, the
        /// driver overlay and both REST flags on, and every publishing and broadcast module off.
        /// The message only lands in SourceMessage, and PermissionsLoaded stays false.
        /// </summary>
        public static BridgeModulePermissions DriverSafe(string message = "Mode DRIVER par défaut")
        {
            return new BridgeModulePermissions
            {
                ActiveRole = "DRIVER",
                ModeLabel = "DRIVER",
                SourceMessage = message,
                PermissionsLoaded = false,
                Hotlaps = true,
                TelemetryLight = true,
                RaceControlReceive = true,
                OverlayDriver = true,
                RaceLivePublish = false,
                TrackMapPublish = false,
                RaceControlSend = false,
                BroadcastDirector = false,
                ReplayManager = false,
                OverlayTv = false,
                RestSnapshot = true,
                RestEnrichment = true
            };
        }

        /// <summary>
        /// Grants every module. The role string goes unchanged into both ActiveRole and ModeLabel,
        /// and PermissionsLoaded is set to true.
        /// </summary>
        public static BridgeModulePermissions AdminAll(string role = "ADMIN")
        {
            return new BridgeModulePermissions
            {
                ActiveRole = role,
                ModeLabel = role,
                PermissionsLoaded = true,
                SourceMessage = "Permissions complètes",
                Hotlaps = true,
                TelemetryLight = true,
                RaceLivePublish = true,
                TrackMapPublish = true,
                RaceControlReceive = true,
                RaceControlSend = true,
                BroadcastDirector = true,
                ReplayManager = true,
                OverlayTv = true,
                OverlayDriver = true,
                RestSnapshot = true,
                RestEnrichment = true
            };
        }

        /// <summary>
        /// Null, blank or unrecognised keys fall to the default arm and yield false, so an unknown
        /// module reads as locked. The alias lists here must match the cases in Apply. A new module
        /// needs a property, an arm here, a case there, and a ToShortText line if it should be
        /// shown.
        /// </summary>
        public bool Allows(string? key)
        {
            key = NormalizeKey(key);
            return key switch
            {
                "hotlaps" or "hotlaps_upload" => Hotlaps,
                "telemetry" or "telemetry_light" or "telemetry_light_upload" => TelemetryLight,
                "racelive" or "racelive_publish" => RaceLivePublish,
                "trackmap" or "trackmap_publish" => TrackMapPublish,
                "racecontrol" or "racecontrol_receive" => RaceControlReceive,
                "racecontrol_send" => RaceControlSend,
                "broadcast" or "broadcast_director" => BroadcastDirector,
                "replay_manager" or "replay" => ReplayManager,
                "overlay" or "overlay_driver" => OverlayDriver,
                "overlay_tv" => OverlayTv,
                "rest" or "rest_snapshot" or "rest_snapshot_publish" => RestSnapshot,
                "rest_enrichment" => RestEnrichment,
                _ => false
            };
        }

        /// <summary>
        /// Unrecognised keys match no case and are ignored, leaving every flag unchanged. Calls for
        /// different aliases of one module overwrite the same property, so the last call wins.
        /// </summary>
        public void Apply(string? key, bool value)
        {
            key = NormalizeKey(key);
            switch (key)
            {
                case "hotlaps":
                case "hotlaps_upload":
                    Hotlaps = value; break;
                case "telemetry":
                case "telemetry_light":
                case "telemetry_light_upload":
                    TelemetryLight = value; break;
                case "racelive":
                case "racelive_publish":
                    RaceLivePublish = value; break;
                case "trackmap":
                case "trackmap_publish":
                    TrackMapPublish = value; break;
                case "racecontrol":
                case "racecontrol_receive":
                    RaceControlReceive = value; break;
                case "racecontrol_send":
                    RaceControlSend = value; break;
                case "broadcast":
                case "broadcast_director":
                    BroadcastDirector = value; break;
                case "replay_manager":
                case "replay":
                    ReplayManager = value; break;
                case "overlay":
                case "overlay_driver":
                    OverlayDriver = value; break;
                case "overlay_tv":
                    OverlayTv = value; break;
                case "rest":
                case "rest_snapshot":
                case "rest_snapshot_publish":
                    RestSnapshot = value; break;
                case "rest_enrichment":
                    RestEnrichment = value; break;
            }
        }

        /// <summary>
        /// Lists enabled modules in declaration order. RestSnapshot and RestEnrichment are not
        /// included, so an instance with only those two on returns "aucun module".
        /// </summary>
        public string ToShortText()
        {
            List<string> parts = new();
            if (Hotlaps) parts.Add("Hotlaps");
            if (TelemetryLight) parts.Add("Telemetry");
            if (RaceLivePublish) parts.Add("RaceLive");
            if (TrackMapPublish) parts.Add("TrackMap");
            if (RaceControlReceive) parts.Add("RC receive");
            if (RaceControlSend) parts.Add("RC send");
            if (BroadcastDirector) parts.Add("Director");
            if (ReplayManager) parts.Add("Replay");
            if (OverlayTv) parts.Add("Overlay TV");
            if (OverlayDriver) parts.Add("Overlay driver");
            return parts.Count == 0 ? "aucun module" : string.Join(", ", parts);
        }

        /// <summary>
        /// Null becomes the empty string. The value is trimmed, lowercased with the invariant
        /// culture, and its hyphens and spaces become underscores. The double-underscore
        /// replacement then repeats until none remain. Example: " Telemetry - Light " becomes
        /// "telemetry___light", which collapses to "telemetry_light".
        /// </summary>
        public static string NormalizeKey(string? value)
        {
            string key = (value ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
            while (key.Contains("__", StringComparison.Ordinal)) key = key.Replace("__", "_");
            return key;
        }
    }
}
