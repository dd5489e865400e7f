/*
 * Caches one driver stats profile per account as a JSON file under the local application data
 * folder. Save wraps the stats in a versioned envelope, and Load returns them only when the stored
 * version is 2. Both methods swallow every error, so a cache problem yields null or a skipped
 * write rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalvaVik.Bridge;

namespace TalvaVik.Bridge;

internal static class BridgeProfileCache
{
    /// <summary>
    /// Trimming and lowercasing before hashing maps " Foo " and "foo" to the same file, which is
    /// named by the 64 uppercase hex digits of the SHA-256.
    /// </summary>
    private static string GetPath(string account)
    {
        var hash = SHA256.HashData(
            Encoding.UTF8.GetBytes(account.Trim().ToLowerInvariant()));

        return Path.Combine(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalvaVik", "profile_cache"),
            "profile_" + Convert.ToHexString(hash) + ".json");
    }

    public static DriverSiteStatsApiClient.DriverSiteStats? Load(string account)
    {
        if (string.IsNullOrWhiteSpace(account))
        {
            return null;
        }

        try
        {
            var path = GetPath(account);
            if (!File.Exists(path))
            {
                return null;
            }

            var env = JsonSerializer.Deserialize<Envelope>(
                File.ReadAllText(path, Encoding.UTF8));
            return env?.Version == 2 ? env.Profile : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string account,
        DriverSiteStatsApiClient.DriverSiteStats? stats)
    {
        if (string.IsNullOrWhiteSpace(account) || stats is null)
        {
            return;
        }

        try
        {
            var path = GetPath(account);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The full text is written to a side file first and then moved over the target, so the
            // cache file is replaced only once its content is complete.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new Envelope
            {
                Profile = stats
            }), Encoding.UTF8);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
        }
    }

    private sealed class Envelope
    {
        public int Version { get; set; } = 2;
        public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
        public DriverSiteStatsApiClient.DriverSiteStats? Profile { get; set; }
    }
}
