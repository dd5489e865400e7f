/*
 * Carries an update description read from JSON, with each property bound to its snake_case key
 * through JsonPropertyName; no behaviour lives here.
 */
using System.Text.Json.Serialization;

namespace TalvaVik.Models
{
    /// <summary>
    /// Keys absent from the JSON keep their initializers: empty strings, zero sizes, false for
    /// Mandatory, an empty Notes list and UpdateSchema 1.
    /// </summary>
    public class BridgeUpdateInfo
    {
        [JsonPropertyName("update_schema")]
        public int UpdateSchema { get; set; } = 1;

        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("build")]
        public string Build { get; set; } = string.Empty;

        [JsonPropertyName("download_url")]
        public string DownloadUrl { get; set; } = string.Empty;

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        [JsonPropertyName("full_download_url")]
        public string FullDownloadUrl { get; set; } = string.Empty;

        [JsonPropertyName("full_sha256")]
        public string FullSha256 { get; set; } = string.Empty;

        /// <summary>
        /// The full package and the patch each carry their own URL, SHA-256 and byte size. A size
        /// of 0 is what a missing key leaves.
        /// </summary>
        [JsonPropertyName("full_size_bytes")]
        public long FullSizeBytes { get; set; }

        [JsonPropertyName("patch_download_url")]
        public string PatchDownloadUrl { get; set; } = string.Empty;

        [JsonPropertyName("patch_sha256")]
        public string PatchSha256 { get; set; } = string.Empty;

        [JsonPropertyName("patch_size_bytes")]
        public long PatchSizeBytes { get; set; }

        /// <summary>
        /// Stored as a plain string; nothing here compares it with Version or checks its format.
        /// </summary>
        [JsonPropertyName("patch_from_version")]
        public string PatchFromVersion { get; set; } = string.Empty;

        [JsonPropertyName("changelog_url")]
        public string ChangelogUrl { get; set; } = string.Empty;

        [JsonPropertyName("mandatory")]
        public bool Mandatory { get; set; }

        [JsonPropertyName("notes")]
        public List<string> Notes { get; set; } = new();
    }
}
