/*
 * Resolves a theme id into the colours and drawing hints for the TV overlay. It first builds
 * defaults from the catalog. For non-base themes it then substitutes a JSON file from
 * Assets/OverlayPacks when that file parses and names the same id. Results are cached per
 * normalised id under a lock, so each id's file is read at most once per process and every caller
 * shares one instance.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;

namespace TalvaVik.Overlay
{
    /// <summary>
    /// Pack graphique additif chargé depuis Assets/OverlayPacks pour les thèmes autres que Base.
    /// </summary>
    internal sealed class OverlayTvPack
    {
        /// <summary>
        /// Keyed case-insensitively by the normalised theme id. Entries are only added, never
        /// removed, and this includes fallback packs stored after a missing or broken file.
        /// </summary>
        private static readonly Dictionary<string, OverlayTvPack> Cache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object CacheLock = new();

        public string Id { get; set; } = "base";
        public string Label { get; set; } = "SimRace Hub";
        public string Accent { get; set; } = "#ff7600";
        public string BackgroundTop { get; set; } = "#081629";
        public string BackgroundBottom { get; set; } = "#02070e";
        public string HeaderTop { get; set; } = "#174b6f";
        public string HeaderBottom { get; set; } = "#0d2942";
        public string RowTop { get; set; } = "#152639";
        public string RowBottom { get; set; } = "#0b1927";
        public string Border { get; set; } = "#65bde5";
        public string Muted { get; set; } = "#c4d4e2";
        public string Motif { get; set; } = "endurance";
        /// <summary>
        /// These initializers apply when a pack is built by the fallback path or deserialised with
        /// a key missing. The fallback path overrides RailWidth with 2 or 4.
        /// </summary>
        public int RailWidth { get; set; } = 3;
        public string Density { get; set; } = "endurance";
        public string Note { get; set; } = "";

        /// <summary>
        /// Each colour property parses its string on every access. A blank or unparsable value
        /// gives the hard-coded colour passed as the fallback.
        /// </summary>
        public Color AccentColor => Parse(Accent, Color.FromArgb(255, 118, 0));
        public Color BackgroundTopColor => Parse(BackgroundTop, Color.FromArgb(6, 22, 40));
        public Color BackgroundBottomColor => Parse(BackgroundBottom, Color.FromArgb(3, 9, 21));
        public Color HeaderTopColor => Parse(HeaderTop, Color.FromArgb(10, 60, 110));
        public Color HeaderBottomColor => Parse(HeaderBottom, Color.FromArgb(4, 25, 56));
        public Color RowTopColor => Parse(RowTop, Color.FromArgb(8, 28, 48));
        public Color RowBottomColor => Parse(RowBottom, Color.FromArgb(5, 14, 28));
        public Color BorderColor => Parse(Border, Color.FromArgb(50, 200, 240));
        public Color MutedColor => Parse(Muted, Color.FromArgb(190, 210, 228));

        /// <summary>
        /// Catches every exception from ColorTranslator.FromHtml, so a bad colour string in a pack
        /// file turns into the fallback colour instead of an exception.
        /// </summary>
        private static Color Parse(string? value, Color fallback)
        {
            try
            {
                return string.IsNullOrWhiteSpace(value) ? fallback : ColorTranslator.FromHtml(value);
            }
            catch
            {
                return fallback;
            }
        }

        public static OverlayTvPack Load(string? theme)
        {
            string id = OverlayProfileCatalog.Normalize(theme);
            // The lock covers lookup, file read and insertion, so two threads asking for the same
            // uncached theme cannot both read the file.
            lock (CacheLock)
            {
                if (Cache.TryGetValue(id, out OverlayTvPack? cached))
                {
                    return cached;
                }

                // Built for every id, base included. Only id, label, accent, motif and rail width
                // come from the catalog and the switch below; the colour strings keep their
                // initializers.
                OverlayTvPack fallback = new()
                {
                    Id = id,
                    Label = OverlayProfileCatalog.LabelFor(id),
                    Accent = OverlayProfileCatalog.AccentFor(id, null),
                    Motif = id switch
                    {
                        "srh_premium" => "srh-electric",
                        "wec" => "endurance",
                        "imsa" => "speed-lines",
                        "gtwc" => "redline",
                        "formula" => "chevrons",
                        "indy" => "track-dashes",
                        "stockcar" => "race-stripes",
                        "endurance_clean" => "hairline",
                        "rf2_broadcast" => "speed-lines",
                        _ => "base"
                    },
                    RailWidth = id == "endurance_clean" ? 2 : 4
                };

                OverlayTvPack next = fallback;
                if (id != "base")
                {
                    try
                    {
                        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "OverlayPacks", id + ".json");
                        if (File.Exists(path))
                        {
                            OverlayTvPack? parsed = JsonSerializer.Deserialize<OverlayTvPack>(File.ReadAllText(path), new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });
                            // A file with no id key keeps the initializer "base" and is rejected
                            // for any other theme, as is a file naming a different theme. In both
                            // cases the fallback is used.
                            if (parsed is not null && string.Equals(parsed.Id, id, StringComparison.OrdinalIgnoreCase))
                            {
                                next = parsed;
                            }
                        }
                    }
                    catch
                    {
                        // Le pack reste additif : en cas d'erreur de lecture, fallback propre.
                    }
                }

                // The fallback is cached as well, so adding or fixing a pack file has no effect
                // until the process restarts.
                Cache[id] = next;
                return next;
            }
        }
    }
}
