/*
 * Saves and reloads one login as a two-element JSON string array, encrypted for the current user
 * together with a fixed entropy value that must be supplied again to decrypt it. TryRead and
 * TrySave never throw: a missing file, unreadable data or any I/O or crypto error simply yields
 * false.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalvaVik;

/// <summary>
/// Remembered bridge login. The pair is encrypted for the current user with ProtectedData (DPAPI on
/// Windows, Mono's per-user key elsewhere) in %LOCALAPPDATA%\TalvaVik\bridge_credentials.bin.
/// </summary>
internal static class WindowsCredentialStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TalvaVik.BridgeLogin");

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik", "bridge_credentials.bin");

    public static bool TryRead(out string user, out string password)
    {
        // Both outputs are emptied before the try block, so every false return leaves them as
        // empty strings, never null.
        user = string.Empty;
        password = string.Empty;
        try
        {
            if (!File.Exists(FilePath)) return false;
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            var pair = JsonSerializer.Deserialize<string[]>(clear);
            // A missing array, the wrong length or a blank user means no stored login; a null
            // password is turned into an empty one.
            if (pair is not { Length: 2 } || string.IsNullOrWhiteSpace(pair[0])) return false;
            user = pair[0];
            password = pair[1] ?? string.Empty;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TrySave(string user, string password)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var clear = JsonSerializer.SerializeToUtf8Bytes(new[] { user ?? string.Empty, password ?? string.Empty });
            // Writing a temporary file and then moving it over the real one means a failed write
            // leaves the previous file as it was.
            var temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser));
            File.Move(temp, FilePath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
