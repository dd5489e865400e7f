/*
 * Holds compile-time settings for the bridge: its version string, the HTTPS and WebSocket
 * endpoints for the portal's services, and credential constants. The interop namespace declares
 * sequential, 4-byte-packed structs whose field order and fixed sizes mirror a native memory
 * block, so a marshaled copy lines up field by field with the native data. Nothing in the file
 * runs on its own; the types only carry values and layouts.
 */
using System.Windows.Forms;
using System.Net.Http;
using System.Text.Json;
using System.Web;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Net.WebSockets;

namespace TalvaVik
{
    /// <summary>
    /// Every member is const, so each value is built into the calling code at compile time, and
    /// changing one requires rebuilding the callers.
    /// </summary>
    static class ApiConfig
    {
        /// <summary>
        /// Keeps a leading "v"; NormalizeVersion in the updater would strip it.
        /// </summary>
        public const string BridgeVersion = "v1.16.18";

        public const string SubmitHotlapUrl =
            "https://portal.example/hotlaps/api/submit/";

        public const string SubmitRaceLiveUrl =
            "https://portal.example/api/race-live/submit/";

        public const string BridgeNetworkJoinUrl =
            "https://portal.example/api/bridge/network/join/";

        public const string SubmitTelemetryUrl =
            "https://portal.example/api/telemetry/submit/";

        public const string TelemetrySharePublishUrl =
            "https://portal.example/api/telemetry/shared/publish/";

        public const string TelemetrySharedLapsUrl =
            "https://portal.example/api/telemetry/shared/laps/";

        /// <summary>
        /// The {0} placeholder is meant to be filled with string.Format before the request is made.
        /// </summary>
        public const string TelemetrySharedLapDetailUrl =
            "https://portal.example/api/telemetry/shared/laps/{0}/";

        public const string DriverIdentityUrl =
            "https://portal.example/api/racelive/driver-identity/";

        public const string BridgeLoginUrl =
            "https://portal.example/api/bridge/login/";

        public const string BridgeLatestReleaseUrl =
            "https://portal.example/api/bridge/latest-release/";

        public const string BridgePermissionsUrl =
            "https://portal.example/api/bridge/me/";

        public const string SharedMemoryPluginInfoUrl =
            "https://portal.example/api/bridge/shared-memory-plugin/";

        public const string HomeDynamicUrl =
            "https://portal.example/api/home/dynamic/";

        /// <summary>
        /// The wss scheme is a WebSocket over TLS, as used with the System.Net.WebSockets client
        /// imported above.
        /// </summary>
        public const string BridgeRealtimeWebSocketUrl = "wss://portal.example/ws/bridge/realtime/";

        public const string DivisionStandingsUrl =
            "https://portal.example/divisions/api/standings/";

        public const string RaceControlMessagesUrl =
            "https://portal.example/api/bridge/race-control/messages/latest/";

        public const string RaceControlPendingMessagesUrl =
            "https://portal.example/api/bridge/race-control/messages/pending/";

        public const string RaceControlMessageAckUrl =
            "https://portal.example/api/bridge/race-control/messages/ack/";

        public const string SubmitLmuRestSnapshotUrl =
            "https://portal.example/api/lmu-rest/snapshot/submit/";

        public const string SubmitRatingResultsUrl = "https://portal.example/api/bridge/rating/signed-result/";

        public const string SubmitRaceOsStatsUrl = "https://portal.example/api/bridge/raceos-stats/";
        public const string RaceOsHistoryStatusUrl = "https://portal.example/api/bridge/raceos-history/status/";
        public const string RaceOsHistoryImportUrl = "https://portal.example/api/bridge/raceos-history/import/";
        public const string RaceOsScheduleSyncUrl = "https://portal.example/api/bridge/raceos-schedule/";
        public const string BroadcastDirectorNextUrl = "https://portal.example/api/ai/broadcast-director/next/";

public const string RaceGuardRegisterUrl =
            "https://portal.example/api/raceguard/register/";

        public const string RaceGuardSessionStartUrl =
            "https://portal.example/api/raceguard/session/start/";

        public const string RaceGuardHeartbeatUrl =
            "https://portal.example/api/raceguard/heartbeat/";

        public const string RaceGuardTelemetryUrl =
            "https://portal.example/api/raceguard/telemetry/";

        public const string RaceGuardSessionFinishUrl =
            "https://portal.example/api/raceguard/session/finish/";

        public const string HotlapsApiKey =
            "YOUR_HOTLAPS_API_KEY";

        public const string BridgeSigningSecret =
            "YOUR_BRIDGE_SIGNING_SECRET";
    }

}

namespace TalvaVik.Interop
{
    /// <summary>
    /// With Pack = 4 and the default ANSI character set, the fields sit at offsets 0 (ulong), 8 to
    /// 23 (four uints), 24 (byte), 25 (31-byte string) and 56 (204 bytes), for a total of 260
    /// bytes. mOptionsPage holds at most 30 characters plus its terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LMUApplicationState
    {
        public ulong mAppWindow;
        public uint mWidth;
        public uint mHeight;
        public uint mRefreshRate;
        public uint mWindowed;
        public byte mOptionsLocation;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        public string mOptionsPage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 204)]
        public byte[] mExpansion;
    }

    /// <summary>
    /// Sixteen uints in a fixed order make this block 64 bytes, and reordering them would shift
    /// every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LMUEvent
    {
        public uint SME_ENTER;
        public uint SME_EXIT;
        public uint SME_STARTUP;
        public uint SME_SHUTDOWN;
        public uint SME_LOAD;
        public uint SME_UNLOAD;
        public uint SME_START_SESSION;
        public uint SME_END_SESSION;
        public uint SME_ENTER_REALTIME;
        public uint SME_EXIT_REALTIME;
        public uint SME_UPDATE_SCORING;
        public uint SME_UPDATE_TELEMETRY;
        public uint SME_INIT_APPLICATION;
        public uint SME_UNINIT_APPLICATION;
        public uint SME_SET_ENVIRONMENT;
        public uint SME_FFB;
    }

    /// <summary>
    /// The layout is 64 bytes of events, then gameVersion at 64 and FFBTorque at 68, so appInfo
    /// begins at offset 72 and the struct spans 332 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LMUGeneric
    {
        public LMUEvent events;
        public int gameVersion;
        public float FFBTorque;
        public LMUApplicationState appInfo;
    }

    /// <summary>
    /// Field order fixes each section's offset, so paths starts right after the 332-byte generic
    /// block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LMUObjectOut
    {
        public LMUGeneric generic;
        public LMUPathData paths;
        public LMUScoringData scoring;
        public LMUTelemetryData telemetry;
    }

    /// <summary>
    /// Five ANSI strings of 260 bytes each, the Windows MAX_PATH length, make this block 1300
    /// bytes; each holds up to 259 characters plus a terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LMUPathData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string userData;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string customVariables;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string stewardResults;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string playerProfile;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string pluginsFolder;
    }
}
