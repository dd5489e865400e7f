/*
 * Keeps the fixed list of overlay themes and maps any theme string onto one of them. IndexOf,
 * LabelFor and AccentFor all resolve ids through Normalize. As a result, unknown, blank or null
 * ids become "base", which sits at index 0.
 */
namespace TalvaVik.Overlay
{
    /// <summary>
    /// Catalogue canonique des thèmes Overlay.
    /// </summary>
    internal static class OverlayProfileCatalog
    {
        public readonly struct Profile
        {
            public Profile(string id, string label, string accentHex)
            {
                Id = id;
                Label = label;
                AccentHex = accentHex;
            }

            public string Id { get; }
            public string Label { get; }
            public string AccentHex { get; }
        }

        /// <summary>
        /// Index 0 must stay "base", because IndexOf falls back to 0, IdAt falls back to "base",
        /// and OverlayLayoutConfig takes its default accent from element 0. Ids are lowercase,
        /// matching the lowercased input Normalize compares against.
        /// </summary>
        public static readonly Profile[] Profiles =
        {
            new("base",           "Base SimRace Hub",        "#ff7600"),
            new("srh_premium",    "SRH Premium · Orange Electric", "#ff7a18"),
            new("wec",            "WEC Endurance",          "#35c9ff"),
            new("imsa",           "IMSA Multiclass",        "#e32636"),
            new("gtwc",           "GT World Challenge",     "#ff334f"),
            new("formula",        "Formula TV",             "#ff2d2d"),
            new("indy",           "Indy Broadcast",         "#2d7dff"),
            new("stockcar",       "Stock Car / NASCAR",     "#ffd12e"),
            new("endurance_clean","Endurance Minimal",      "#35d9e6"),
            new("rf2_broadcast",  "rFactor 2 · Broadcast TV",      "#36b7ff")
        };

        public static string Normalize(string? id)
        {
            string next = (id ?? string.Empty).Trim().ToLowerInvariant();
            // "simrace_dark" is accepted as an alias and resolves to "base".
            if (next == "simrace_dark") next = "base";
            foreach (Profile profile in Profiles)
            {
                if (string.Equals(profile.Id, next, StringComparison.OrdinalIgnoreCase))
                {
                    return profile.Id;
                }
            }
            return "base";
        }

        public static int IndexOf(string? id)
        {
            string next = Normalize(id);
            for (int i = 0; i < Profiles.Length; i++)
            {
                if (string.Equals(Profiles[i].Id, next, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return 0;
        }

        public static string IdAt(int index)
        {
            return index >= 0 && index < Profiles.Length ? Profiles[index].Id : "base";
        }

        public static string LabelFor(string? id)
        {
            return Profiles[IndexOf(id)].Label;
        }

        /// <summary>
        /// Only the base theme lets the caller override the accent. AccentFor("wec", x) still
        /// returns the WEC accent. AccentFor("nope", x) normalises to base and returns x as given,
        /// provided x is not blank.
        /// </summary>
        public static string AccentFor(string? id, string? fallback)
        {
            string next = Normalize(id);
            if (next == "base" && !string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }
            return Profiles[IndexOf(next)].AccentHex;
        }
    }
}
