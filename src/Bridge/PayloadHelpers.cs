/*
 * Turns a TelemetrySnapshot and loose text fields into normalized payload values: slugs, stable
 * session and pilot identifiers, session and grip labels, a network-mode classification, numeric
 * guards, and URLs for brand logos, flags, tyre images and driver portraits. Most helpers are pure
 * functions of their arguments. The only shared state is the country alias dictionary, built once
 * from the runtime's culture data and read by NormalizeCountryCode. Helpers chain: both uid
 * builders and the portrait URLs go through Slugify, and the flag URLs go through
 * NormalizeCountryCode, so changing a slug rule changes every identifier and URL built on it.
 */
using System.Security.Cryptography;
using System.Text;
using TalvaVik.Models;

namespace TalvaVik.Bridge;

internal static class PayloadHelpers
{
    /// <summary>
    /// Prefix for every URL built below; a const, so it is fixed when the code is compiled.
    /// </summary>
    public const string SiteBaseUrl = "https://race-portal.example";

    /// <summary>
    /// Null or whitespace input gives "unknown", but input made only of symbols gives an empty
    /// string. For example, "!!!" becomes "-" and is then trimmed away.
    /// </summary>
    public static string Slugify(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";

        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // drops. For example, "Café Racer!" becomes "cafe-racer".
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        var previousDash = false;

        foreach (var c in normalized)
        {
            if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            var lower = char.ToLowerInvariant(c);
            if (char.IsLetterOrDigit(lower))
            {
                builder.Append(lower);
                previousDash = false;
                continue;
            }

            // Any run of non-alphanumeric characters collapses into a single dash; dashes at
            // either end are trimmed at the return.
            if (!previousDash)
            {
                builder.Append('-');
                previousDash = true;
            }
        }

        return builder.ToString().Trim('-');
    }

    /// <summary>
    /// Returns a lowercase brand key, or an empty string when nothing matches. Full brand words are
    /// tested before model codes, and the first hit wins, so a name containing a brand word never
    /// reaches the numeric model-code checks below.
    /// </summary>
    public static string GetBrand(string vehicleName, string? vehicleModel = null)
    {
        var text = (vehicleName + " " + vehicleModel).ToLowerInvariant();
        if (text.Contains("lexus")) return "lexus";
        if (text.Contains("bmw")) return "bmw";
        if (text.Contains("mercedes")) return "mercedes";
        if (text.Contains("aston")) return "astonmartin";
        if (text.Contains("ferrari")) return "ferrari";
        if (text.Contains("porsche")) return "porsche";
        if (text.Contains("toyota")) return "toyota";
        if (text.Contains("cadillac")) return "cadillac";
        if (text.Contains("corvette")) return "corvette";
        if (text.Contains("ford")) return "ford";
        if (text.Contains("lamborghini")) return "lamborghini";
        if (text.Contains("mclaren")) return "mclaren";
        if (text.Contains("peugeot")) return "peugeot";
        if (text.Contains("alpine")) return "alpine";
        if (text.Contains("oreca")) return "oreca";
        if (text.Contains("ligier")) return "ligier";
        if (text.Contains("ginetta")) return "ginetta";
        if (text.Contains("duqueine")) return "duqueine";
        if (text.Contains("genesis")) return "genesis";
        // Model-code fallbacks for names that carry no brand word. These are plain substring
        // tests, so any text containing these digit runs matches.
        if (text.Contains("963") || text.Contains("911") || text.Contains("992")) return "porsche";
        if (text.Contains("499p") || text.Contains("296") || text.Contains("488")) return "ferrari";
        if (text.Contains("gr010")) return "toyota";
        if (text.Contains("9x8")) return "peugeot";
        if (text.Contains("m hybrid v8") || text.Contains("m4 gt3")) return "bmw";
        if (text.Contains("v-series") || text.Contains("v series")) return "cadillac";
        if (text.Contains("a424")) return "alpine";
        if (text.Contains("mustang")) return "ford";
        if (text.Contains("rc f") || text.Contains("rc-f") || text.Contains("rcf")) return "lexus";
        if (text.Contains("720s")) return "mclaren";
        if (text.Contains("huracan")) return "lamborghini";
        if (text.Contains("07 gibson") || text.Contains("07-gibson")) return "oreca";
        if (text.Contains("js p") || text.Contains("jsp")) return "ligier";
        return string.Empty;
    }

    /// <summary>
    /// Unknown, empty or null modes fall back to "race", as do any values longer than one letter.
    /// </summary>
    public static string GetSessionType(string? sessionMode)
    {
        return (sessionMode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "p" => "practice",
            "q" => "qualifying",
            "r" => "race",
            "w" => "warmup",
            _ => "race"
        };
    }

    /// <summary>
    /// Same mapping as GetSessionType but for display; the qualifying label is "Qualification", not
    /// "Qualifying".
    /// </summary>
    public static string GetSessionLabel(string? sessionMode)
    {
        return (sessionMode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "p" => "Practice",
            "q" => "Qualification",
            "r" => "Race",
            "w" => "Warmup",
            _ => "Race"
        };
    }

    /// <summary>
    /// Negative levels give an empty label, and levels above 4 give a generic label, e.g. 7 becomes
    /// "Level 7".
    /// </summary>
    public static string TrackGripLabel(int trackGripLevel) => trackGripLevel switch
    {
        0 => "Green",
        1 => "Fast",
        2 => "Optimum",
        3 => "Greasy",
        4 => "Wet",
        _ => trackGripLevel > 0 ? $"Level {trackGripLevel}" : string.Empty
    };

    public static bool IsOnline(TelemetrySnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return false;
        }

        return string.Equals(GetNetworkMode(snapshot), "online", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// GetNetworkMode only yields "offline" from an explicit NetworkMode, so this is true only when
    /// the snapshot says so directly.
    /// </summary>
    public static bool IsOffline(TelemetrySnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return false;
        }

        return string.Equals(GetNetworkMode(snapshot), "offline", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An explicit NetworkMode of online or offline wins. Otherwise the server name decides: empty
    /// or a local/single-player placeholder gives "unknown", and any other name gives "online". A
    /// server name alone never yields "offline".
    /// </summary>
    public static string GetNetworkMode(TelemetrySnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return "unknown";
        }

        var explicitMode = (snapshot.NetworkMode ?? string.Empty).Trim().ToLowerInvariant();
        if (explicitMode is "online" or "offline")
        {
            return explicitMode;
        }

        var serverName = (snapshot.ServerName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(serverName)
            || serverName.Equals("offline", StringComparison.OrdinalIgnoreCase)
            || serverName.Equals("singleplayer", StringComparison.OrdinalIgnoreCase)
            || serverName.Equals("single player", StringComparison.OrdinalIgnoreCase)
            || serverName.Equals("local", StringComparison.OrdinalIgnoreCase)
            || serverName.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || serverName.Equals("-", StringComparison.OrdinalIgnoreCase))
        {
            return "unknown";
        }

        return "online";
    }

    /// <summary>
    /// Uppercase display label; "unknown" and anything else map to the French word for unknown.
    /// </summary>
    public static string GetNetworkModeLabel(TelemetrySnapshot? snapshot) => GetNetworkMode(snapshot) switch
    {
        "online" => "ONLINE",
        "offline" => "OFFLINE",
        _ => "INCONNU"
    };

    /// <summary>
    /// Requires a track name and at least one live entry with some populated field, so a list of
    /// blank placeholder entries does not count as live data.
    /// </summary>
    public static bool ShouldSendLive(TelemetrySnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(snapshot.TrackName))
        {
            return false;
        }

        if (snapshot.RaceLiveEntries is null || snapshot.RaceLiveEntries.Count == 0)
        {
            return false;
        }

        return snapshot.RaceLiveEntries.Exists(e =>
            !string.IsNullOrWhiteSpace(e.DriverName)
            || !string.IsNullOrWhiteSpace(e.CarName)
            || !string.IsNullOrWhiteSpace(e.StatusCode)
            || e.IsPlayer
            || e.Position > 0
            || e.LapsCompleted > 0);
    }

    /// <summary>
    /// NaN and infinities become 0 rather than being clamped, so callers never see a non-finite
    /// fraction.
    /// </summary>
    public static double Clamp01(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0.0;
        if (value < 0) return 0;
        if (value > 1) return 1;
        return value;
    }

    /// <summary>
    /// Estimates lap progress from elapsed time over the estimated lap time, e.g. 45000 ms into a
    /// 90000 ms lap gives 0.5. A missing or zero estimate gives 0, and overshoot is clamped to 1.
    /// </summary>
    public static double GetLapDistanceFraction(TelemetrySnapshot snapshot)
    {
        if (snapshot.EstimatedLapTimeMs > 0 && snapshot.TimeIntoLapMs >= 0)
            return Clamp01((double)snapshot.TimeIntoLapMs / snapshot.EstimatedLapTimeMs);

        return 0.0;
    }

    /// <summary>
    /// A negative fallback is itself replaced by 0, e.g. NonNegativeInt(-3, -1) returns 0.
    /// </summary>
    public static int NonNegativeInt(int value, int fallback = 0)
        => value < 0 ? (fallback < 0 ? 0 : fallback) : value;

    public static double FiniteDouble(double value, double fallback = 0.0)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
        return value;
    }

    /// <summary>
    /// A non-finite value is replaced by the fallback first, then the negative check runs. For
    /// example, NaN with fallback -1 becomes -1, then 0.
    /// </summary>
    public static double NonNegativeDouble(double value, double fallback = 0.0)
    {
        value = FiniteDouble(value, fallback);
        if (value < 0) return fallback < 0 ? 0.0 : fallback;
        return value;
    }

    /// <summary>
    /// Returns the trimmed text, not the original, whenever it is non-blank.
    /// </summary>
    public static string RequiredText(string? value, string fallback)
    {
        var text = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// Deterministic id: the same game, server, session type, track and max-player count always
    /// give the same uid. Changing any of them, even MaxPlayers, produces a different hash. A blank
    /// server is written as "offline" before hashing, e.g. identity "game|offline|race|track|0".
    /// </summary>
    public static string BuildSessionUid(TelemetrySnapshot snapshot)
    {
        var game = Slugify(snapshot.Game);
        var server = string.IsNullOrWhiteSpace(snapshot.ServerName) ? "offline" : Slugify(snapshot.ServerName);
        var session = GetSessionType(snapshot.SessionMode);
        var track = Slugify(snapshot.TrackName);
        var identity = $"{game}|{server}|{session}|{track}|{NonNegativeInt(snapshot.MaxPlayers, 0)}";
        return $"{game}_{ShortHash(identity)}";
    }

    /// <summary>
    /// Keeps the first 8 bytes of the SHA-256 digest as 16 lowercase hex characters, so the session
    /// uid is the game slug, an underscore and 16 hex digits.
    /// </summary>
    private static string ShortHash(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
        var builder = new StringBuilder(16);
        for (var i = 0; i < 8; i++) builder.Append(bytes[i].ToString("x2"));
        return builder.ToString();
    }

    /// <summary>
    /// Both parts pass through Slugify, so a missing driver or vehicle name shows up as "unknown"
    /// in the uid.
    /// </summary>
    public static string BuildPilotUid(TelemetrySnapshot snapshot)
    {
        var driver = Slugify(snapshot.DriverName);
        var car = Slugify(snapshot.VehicleName);
        return driver + "_" + car;
    }

    /// <summary>
    /// Joins the non-blank hints and uppercases them, then tests brands in a fixed order where the
    /// first match wins. The lowercase keys from GetBrand still match after uppercasing, e.g.
    /// "astonmartin" contains "ASTON". Class hints such as "LMP2" map to the oreca image, and
    /// anything unmatched gets "car.png".
    /// </summary>
    public static string GetBrandLogoPath(string? brand, string? carName = null, string? carModel = null)
    {
        var hint = string.Join(" ", new[] { brand, carName, carModel }.Where(x => !string.IsNullOrWhiteSpace(x))).ToUpperInvariant();
        var imageName = "car.png";
        if (hint.Contains("ALPINE")) imageName = "Alpine.png";
        else if (hint.Contains("ASTON")) imageName = "astonmartin.png";
        else if (hint.Contains("BMW")) imageName = "bmw.png";
        else if (hint.Contains("CADILLAC")) imageName = "cadillac.png";
        else if (hint.Contains("CORVETTE")) imageName = "corvette.png";
        else if (hint.Contains("DUQUEINE")) imageName = "Duqueine.png";
        else if (hint.Contains("FERRARI")) imageName = "ferrari.png";
        else if (hint.Contains("FORD")) imageName = "ford.png";
        else if (hint.Contains("GENESIS")) imageName = "genesis.png";
        else if (hint.Contains("GINETTA")) imageName = "ginetta.png";
        else if (hint.Contains("LAMBORGHINI")) imageName = "lamborghini.png";
        else if (hint.Contains("LEXUS")) imageName = "lexus.png";
        else if (hint.Contains("LIGIER")) imageName = "ligier.png";
        else if (hint.Contains("MCLAREN")) imageName = "mclaren.png";
        else if (hint.Contains("MERCEDES")) imageName = "mercedes.png";
        else if (hint.Contains("ORECA") || hint.Contains("LMP2") || hint.Contains("ELMS25")) imageName = "oreca.png";
        else if (hint.Contains("PEUGEOT")) imageName = "peugeot.png";
        else if (hint.Contains("PORSCHE")) imageName = "porsche.png";
        else if (hint.Contains("TOYOTA")) imageName = "toyota.png";
        else if (hint.Contains("VECTOR")) imageName = "Vector_Sport.png";
        return $"{SiteBaseUrl}/static/marques/{imageName}";
    }

    /// <summary>
    /// Takes the file name after the last slash of the logo path and rebuilds it under five
    /// alternative folders, always in this fixed order.
    /// </summary>
    public static string[] GetBrandLogoCandidateUrls(string? brand, string? carName = null, string? carModel = null)
    {
        var path = GetBrandLogoPath(brand, carName, carModel);
        var idx = path.LastIndexOf('/') + 1;
        var name = path[idx..];
        return
        [
            $"{SiteBaseUrl}/static/marques/{name}",
            $"{SiteBaseUrl}/staticfiles/marques/{name}",
            $"{SiteBaseUrl}/images/marques/{name}",
            $"{SiteBaseUrl}/static/images/marques/{name}",
            $"{SiteBaseUrl}/staticfiles/images/marques/{name}"
        ];
    }

    public static string GetBrandLogoStaticUrl(string? brand, string? carName = null, string? carModel = null)
        => GetBrandLogoCandidateUrls(brand, carName, carModel).Skip(1).FirstOrDefault() ?? string.Empty;

    public static string GetBrandLogoStaticFilesUrl(string? brand, string? carName = null, string? carModel = null)
        => GetBrandLogoCandidateUrls(brand, carName, carModel).Skip(2).FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// Resolution order: the hand-written table first, so entries like "eng" map to a UK sub-region
    /// code instead of an ISO lookup; then any two ASCII letters are accepted as-is without
    /// checking that the code exists; then the culture-derived alias map; and finally the
    /// lowercased, cleaned input itself, which may not be a country code at all.
    /// </summary>
    public static string NormalizeCountryCode(string? countryCode)
    {
        var raw = (countryCode ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Underscores become dashes and dots are dropped, so "U.S.A" reaches the table as "usa".
        raw = raw.Replace("_", "-").Replace(".", "").Trim();

        var direct = raw switch
        {
            "qat" or "qatar" => "qa",
            "pol" or "poland" or "polska" or "pologne" => "pl",
            "bra" or "brazil" or "brasil" or "bresil" or "brésil" => "br",
            "ang" or "angola" => "ao",
            "eng" or "england" or "angleterre" => "gb-eng",
            "sco" or "ecosse" or "écosse" or "scotland" => "gb-sct",
            "wal" or "wales" or "pays de galles" => "gb-wls",
            "nir" or "northern ireland" or "irlande du nord" => "gb-nir",
            "gbr" or "united kingdom" or "uk" or "gb" or "great britain" => "gb",
            "usa" or "united states" or "united states of america" => "us",
            "uae" or "united arab emirates" => "ae",
            "rsa" or "south africa" => "za",
            _ => string.Empty
        };
        if (!string.IsNullOrWhiteSpace(direct)) return direct;

        if (raw.Length == 2 && raw.All(c => c >= 'a' && c <= 'z')) return raw;

        // The alias key drops accents, spaces and punctuation. For example, "United_States" is
        // "united-states" here, misses the table, becomes key "unitedstates", and matches the
        // English region name to give "us".
        var aliasKey = NormalizeCountryAliasKey(raw);
        if (CountryCodeAliases.TryGetValue(aliasKey, out var iso2))
        {
            return iso2;
        }

        return raw;
    }

    /// <summary>
    /// Built once when the class is first used, from whatever specific cultures the runtime
    /// reports, so the aliases it holds can differ between machines.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CountryCodeAliases = BuildCountryCodeAliases();

    /// <summary>
    /// Keys are compared case-insensitively. A later write for the same key replaces an earlier
    /// one, so the fixed fallbacks added after the loop win over any culture-derived value.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildCountryCodeAliases()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var culture in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures))
        {
            try
            {
                var region = new System.Globalization.RegionInfo(culture.Name);
                var iso2 = region.TwoLetterISORegionName;
                AddCountryAlias(region.TwoLetterISORegionName, iso2, map);
                AddCountryAlias(region.ThreeLetterISORegionName, iso2, map);
                AddCountryAlias(region.EnglishName, iso2, map);
                AddCountryAlias(region.DisplayName, iso2, map);
                AddCountryAlias(region.NativeName, iso2, map);
            }
            catch
            {
                // Ignore malformed/cultureless region names and keep the fallback table below.
            }
        }

        // Compact fallbacks for common display-only aliases.
        AddCountryAlias("Turkey", "tr", map);
        AddCountryAlias("Türkiye", "tr", map);
        AddCountryAlias("South Korea", "kr", map);
        AddCountryAlias("Korea Republic", "kr", map);
        AddCountryAlias("Czech Republic", "cz", map);

        return map;
    }

    /// <summary>
    /// Entries are skipped when the key normalizes to empty or when the code is not exactly two
    /// ASCII letters.
    /// </summary>
    private static void AddCountryAlias(string value, string iso2, IDictionary<string, string> map)
    {
        var key = NormalizeCountryAliasKey(value);
        var normalized = (iso2 ?? string.Empty).Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(key) && normalized.Length == 2 && normalized.All(c => c >= 'a' && c <= 'z'))
        {
            map[key] = normalized;
        }
    }

    /// <summary>
    /// Lowercases, decomposes with FormD, drops combining marks and keeps only letters and digits.
    /// For example, "Côte d'Ivoire" becomes "cotedivoire".
    /// </summary>
    private static string NormalizeCountryAliasKey(string value)
    {
        var raw = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var builder = new StringBuilder(raw.Length);
        var normalized = raw.Normalize(NormalizationForm.FormD);
        foreach (var c in normalized)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (category == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Accepts only lowercase letters and dashes, so codes like "gb-eng" pass. An unresolved raw
    /// value containing spaces or digits gives an empty string instead of a URL.
    /// </summary>
    public static string GetCountryFlagUrl(string? countryCode)
    {
        var code = NormalizeCountryCode(countryCode);
        if (string.IsNullOrWhiteSpace(code) || code.Any(c => (c < 'a' || c > 'z') && c != '-'))
        {
            return string.Empty;
        }

        return $"{SiteBaseUrl}/static/flags_hotlaps/4x3/{code}.svg";
    }

    /// <summary>
    /// Same validation as GetCountryFlagUrl; only the folder in the URL differs.
    /// </summary>
    public static string GetCountryFlagStaticFilesUrl(string? countryCode)
    {
        var code = NormalizeCountryCode(countryCode);
        if (string.IsNullOrWhiteSpace(code) || code.Any(c => (c < 'a' || c > 'z') && c != '-'))
        {
            return string.Empty;
        }

        return $"{SiteBaseUrl}/staticfiles/flags_hotlaps/4x3/{code}.svg";
    }

    /// <summary>
    /// Tested in the order hard, medium, wet, soft, so the first hit wins. "MED" already covers
    /// "MEDIUM". Empty or unrecognized compounds fall back to the soft image.
    /// </summary>
    public static string[] GetTyreImageCandidateUrls(string? compound)
    {
        var c = (compound ?? string.Empty).Trim().ToUpperInvariant();
        var imageName = "soft.png";
        if (c.Contains("HARD") || c == "H") imageName = "hard.png";
        else if (c.Contains("MED") || c == "M" || c.Contains("MEDIUM")) imageName = "med.png";
        else if (c.Contains("WET") || c == "W" || c.Contains("RAIN")) imageName = "wet.png";
        else if (c.Contains("SOFT") || c == "S") imageName = "soft.png";

        return
        [
            $"{SiteBaseUrl}/static/tires/{imageName}",
            $"{SiteBaseUrl}/staticfiles/tires/{imageName}"
        ];
    }

    public static string GetTyreImageStaticUrl(string? compound)
        => GetTyreImageCandidateUrls(compound).FirstOrDefault() ?? string.Empty;

    public static string GetTyreImageStaticFilesUrl(string? compound)
        => GetTyreImageCandidateUrls(compound).Skip(1).FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// A blank slug gives an empty string instead of a URL; the sibling methods below differ only
    /// in folder.
    /// </summary>
    public static string GetDriverPhotoUrl(string? driverName)
    {
        var slug = SlugifyDriverName(driverName);
        return string.IsNullOrWhiteSpace(slug) ? string.Empty : $"{SiteBaseUrl}/media/wec_drivers/portraits/{slug}.webp";
    }

    public static string GetDriverPhotoStaticUrl(string? driverName)
    {
        var slug = SlugifyDriverName(driverName);
        return string.IsNullOrWhiteSpace(slug) ? string.Empty : $"{SiteBaseUrl}/static/wec_drivers/portraits/{slug}.webp";
    }

    public static string GetDriverPhotoStaticFilesUrl(string? driverName)
    {
        var slug = SlugifyDriverName(driverName);
        return string.IsNullOrWhiteSpace(slug) ? string.Empty : $"{SiteBaseUrl}/staticfiles/wec_drivers/portraits/{slug}.webp";
    }

    /// <summary>
    /// Returns an empty array for a blank name; otherwise three URLs in the order media, static,
    /// staticfiles.
    /// </summary>
    public static string[] GetDriverPhotoCandidateUrls(string? driverName)
    {
        var slug = SlugifyDriverName(driverName);
        if (string.IsNullOrWhiteSpace(slug)) return Array.Empty<string>();
        return
        [
            $"{SiteBaseUrl}/media/wec_drivers/portraits/{slug}.webp",
            $"{SiteBaseUrl}/static/wec_drivers/portraits/{slug}.webp",
            $"{SiteBaseUrl}/staticfiles/wec_drivers/portraits/{slug}.webp"
        ];
    }

    /// <summary>
    /// Dots, underscores and hyphens become spaces. Single-letter initials are dropped only when
    /// the name has more than two parts, e.g. "J. Alpha Beta" gives "alpha_beta" while "J. Beta"
    /// keeps the initial as "j_beta". Fewer than two surviving parts falls back to the whole
    /// cleaned name. Slugify's dashes become underscores at the end.
    /// </summary>
    public static string SlugifyDriverName(string? driverName)
    {
        var raw = (driverName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        raw = raw.Replace(".", " ").Replace("_", " ").Replace("-", " ");
        // The part count in the filter is taken from the unfiltered split of raw, not from the
        // parts that survive filtering.
        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.Length > 1 || !char.IsLetter(x[0]) || raw.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 2)
            .ToArray();
        return Slugify(parts.Length >= 2 ? string.Join(" ", parts) : raw).Replace('-', '_');
    }
}
