using System.Net.Http;
using System.Text.Json;
using TalvaVik.Models;

namespace TalvaVik.Bridge;

/// <summary>
/// Bridge role and module permissions, read from the login answer or from the site's /me/ endpoint.
/// Wire shape: { "role": "DRIVER", "modules": { "hotlaps": true, "overlay_tv": false, ... } }.
/// </summary>
internal sealed class BridgePermissionApiClient
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Never throws: any failure gives the DriverSafe profile with the reason in SourceMessage.
    /// </summary>
    public async Task<BridgeModulePermissions> GetPermissionsAsync(int userId, string username, string raceControlScope)
    {
        try
        {
            string url = ApiConfig.BridgePermissionsUrl
                + "?user_id=" + userId
                + "&username=" + Uri.EscapeDataString(username ?? string.Empty)
                + "&scope=" + Uri.EscapeDataString(raceControlScope ?? string.Empty);
            using var response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return BridgeModulePermissions.DriverSafe($"Permissions site indisponibles (HTTP {(int)response.StatusCode})");

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var permissions = Parse(doc.RootElement);
            permissions.PermissionsLoaded = true;
            permissions.SourceMessage = "Permissions chargées depuis le site";
            return permissions;
        }
        catch (Exception ex)
        {
            return BridgeModulePermissions.DriverSafe("Permissions site indisponibles : " + ex.Message);
        }
    }

    /// <summary>
    /// Reads "role" (or "bridge_role", "active_role") and "modules" (or "permissions"): an object of
    /// key → bool, or an array of granted keys. An ADMIN/SUPERADMIN role starts from every module
    /// granted, any other role from DriverSafe; the listed modules then override. Throws when the
    /// element carries neither a role nor modules.
    /// </summary>
    public static BridgeModulePermissions Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new FormatException("Permissions: objet JSON attendu");

        string role = ReadString(root, "role", "bridge_role", "active_role").Trim().ToUpperInvariant();
        JsonElement modules = default;
        bool hasModules = (root.TryGetProperty("modules", out modules) || root.TryGetProperty("permissions", out modules))
            && modules.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
        if (role.Length == 0 && !hasModules)
            throw new FormatException("Permissions absentes");

        if (role.Length == 0) role = "DRIVER";
        var permissions = role.Contains("ADMIN", StringComparison.Ordinal) || role.Contains("SUPER", StringComparison.Ordinal)
            ? BridgeModulePermissions.AdminAll(role)
            : BridgeModulePermissions.DriverSafe(string.Empty);
        permissions.ActiveRole = role;
        string mode = ReadString(root, "mode_label", "mode").Trim().ToUpperInvariant();
        permissions.ModeLabel = mode.Length > 0 ? mode : role;
        permissions.SourceMessage = string.Empty;

        if (hasModules && modules.ValueKind == JsonValueKind.Object)
        {
            foreach (var module in modules.EnumerateObject())
            {
                if (module.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    permissions.Apply(module.Name, module.Value.GetBoolean());
            }
        }
        else if (hasModules)
        {
            // An array lists only the granted modules: everything else is off.
            foreach (var key in new[] { "hotlaps", "telemetry_light", "racelive_publish", "trackmap_publish", "racecontrol_receive", "racecontrol_send", "broadcast_director", "replay_manager", "overlay_driver", "overlay_tv", "rest_snapshot", "rest_enrichment" })
                permissions.Apply(key, false);
            foreach (var item in modules.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                    permissions.Apply(BridgeModulePermissions.NormalizeKey(item.GetString()), true);
            }
        }

        return permissions;
    }

    private static string ReadString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString() ?? string.Empty;
        }
        return string.Empty;
    }
}
