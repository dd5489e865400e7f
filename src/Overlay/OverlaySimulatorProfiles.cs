/*
 * Keeps a separate set of overlay settings for each of two simulator keys, "lmu" and "rf2", inside
 * AppSettings. Capture copies the current Overlay-prefixed properties into a dictionary of
 * property name to JSON text. Restore writes such a dictionary back onto the same settings object.
 * Initialize runs first: it fills empty profiles and records the active one. After that, Switch
 * saves the outgoing game's values before loading the incoming ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace TalvaVik.Overlay;

internal static class OverlaySimulatorProfiles
{
    /// <summary>
    /// Only public read-write bool, int or string properties whose names start with "Overlay"
    /// qualify, so the SimulatorOverlay* profile and active-game properties never end up inside a
    /// profile.
    /// </summary>
    private static readonly PropertyInfo[] Properties = typeof(AppSettings)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.Name.StartsWith("Overlay", StringComparison.Ordinal)
            && (p.PropertyType == typeof(bool) || p.PropertyType == typeof(int) || p.PropertyType == typeof(string)))
        .ToArray();

    /// <summary>
    /// Any value other than the three rf2 spellings, including null or empty, maps to "lmu"; for
    /// example " RFACTOR2 " becomes "rf2".
    /// </summary>
    public static string Normalize(string? game)
        => string.Equals(game?.Trim(), "rf2", StringComparison.OrdinalIgnoreCase)
            || string.Equals(game?.Trim(), "rfactor2", StringComparison.OrdinalIgnoreCase)
            || string.Equals(game?.Trim(), "rFactor 2", StringComparison.OrdinalIgnoreCase)
            ? "rf2"
            : "lmu";

    public static Dictionary<string, string> Capture(AppSettings settings)
    {
        var profile = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in Properties)
            profile[property.Name] = JsonSerializer.Serialize(property.GetValue(settings), property.PropertyType);
        return profile;
    }

    private static void Restore(AppSettings settings, Dictionary<string, string> profile)
    {
        foreach (var property in Properties)
        {
            // A key missing from the profile, or one whose JSON yields null, leaves the current
            // value in place, so a partial profile overwrites only what it holds.
            if (!profile.TryGetValue(property.Name, out var raw)) continue;
            try
            {
                var value = JsonSerializer.Deserialize(raw, property.PropertyType);
                if (value is not null) property.SetValue(settings, value);
            }
            catch (JsonException)
            {
                // Une valeur corrompue ne doit jamais empêcher l'overlay de démarrer.
            }
        }
    }

    public static void Initialize(AppSettings settings)
    {
        settings.SimulatorOverlayActiveGame = Normalize(settings.SimulatorOverlayActiveGame);
        settings.SimulatorOverlayLmu ??= new Dictionary<string, string>();
        settings.SimulatorOverlayRf2 ??= new Dictionary<string, string>();
        bool missingLmu = settings.SimulatorOverlayLmu.Count == 0;
        bool missingRf2 = settings.SimulatorOverlayRf2.Count == 0;
        if (missingLmu) settings.SimulatorOverlayLmu = Capture(settings);
        if (missingRf2)
        {
            // The rf2 defaults are a copy of the lmu profile with three overrides; when rf2 is
            // already the active game, StoreActive below replaces them with the current values.
            var rf2Defaults = new Dictionary<string, string>(settings.SimulatorOverlayLmu, StringComparer.Ordinal);
            rf2Defaults["OverlayTheme"] = JsonSerializer.Serialize("rf2_broadcast");
            rf2Defaults["OverlayAccentColorHex"] = JsonSerializer.Serialize("#36b7ff");
            rf2Defaults["OverlayOnboardTrackMapEnabled"] = JsonSerializer.Serialize(false);
            settings.SimulatorOverlayRf2 = rf2Defaults;
        }
        StoreActive(settings);
    }

    public static void StoreActive(AppSettings settings)
    {
        if (Normalize(settings.SimulatorOverlayActiveGame) == "rf2")
            settings.SimulatorOverlayRf2 = Capture(settings);
        else
            settings.SimulatorOverlayLmu = Capture(settings);
    }

    public static bool Switch(AppSettings settings, string? requestedGame)
    {
        var next = Normalize(requestedGame);
        if (next == Normalize(settings.SimulatorOverlayActiveGame)) return false;
        // This save must come before the active key changes, otherwise the current values would be
        // written into the incoming profile instead of the outgoing one.
        StoreActive(settings);
        Restore(settings, next == "rf2" ? settings.SimulatorOverlayRf2 : settings.SimulatorOverlayLmu);
        settings.SimulatorOverlayActiveGame = next;
        return true;
    }
}
