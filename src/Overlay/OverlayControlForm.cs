/*
 * Builds an overlay settings window whose editors are bound by reflection to AppSettings
 * properties, each named "Overlay" plus an entry from one of the two static tables. Every editor
 * writes through one local setter that stores the value and runs the apply callback, and closing
 * the form runs that callback once more. The two static helpers map AppSettings to and from
 * OverlayLayoutConfig purely by property name. Plain properties copy from Overlay{Name}, and each
 * {Block}Bounds rectangle is built from, or split into, four int properties. BuildConfig and
 * StoreLayout derive names the same way, so a round trip leaves the stored bounds unchanged.
 */
using System.Reflection;

namespace TalvaVik.Overlay;

/// <summary>
/// Réglages des overlays in-game : blocs affichés / transparents, verrouillage, mode placement,
/// animation, standing et valeurs de style. Chaque changement est écrit dans AppSettings puis
/// appliqué et enregistré tout de suite par le callback de MainForm.
/// </summary>
internal sealed class OverlayControlForm : Form
{
    /// <summary>
    /// Name builds the AppSettings names Overlay{Name}Enabled and Overlay{Name}Transparent, and
    /// Label is only display text. Rows start at 1 because row 0 holds the captions.
    /// </summary>
    private static readonly (string Name, string Label)[] Blocks =
    {
        ("Relative", "Relatif"), ("Standings", "Classement"), ("StandingTower", "Tour de classement"),
        ("DriverCard", "Carte pilote"), ("OnboardDriverCard", "Carte pilote onboard"), ("OnboardTrackMap", "Carte circuit onboard"),
        ("SessionTime", "Temps de session"), ("LiveReplay", "Live / Replay"), ("BattleCard", "Bataille"),
        ("FastestLap", "Tour le plus rapide"), ("RaceControl", "Drapeaux direction de course"), ("Weather", "Météo"),
        ("PitInfo", "Infos stand"), ("DriverSwap", "Changement de pilote"), ("DirectorFeed", "Régie"),
        ("Commentary", "Commentaire"), ("ProgressTicker", "Bandeau défilant")
    };

    /// <summary>
    /// Table order is row order. The type of the matching Overlay{Name} property picks the editor,
    /// so adding an entry only needs that AppSettings property to exist.
    /// </summary>
    private static readonly (string Name, string Label)[] Options =
    {
        ("Locked", "Verrouiller (clics traversants)"), ("PlacementMode", "Mode placement"),
        ("BackgroundAnimation", "Animation de fond"), ("StandingAutoResize", "Hauteur auto du classement"),
        ("ShowBlockTitles", "Titres des blocs"), ("Theme", "Thème"), ("RenderMode", "Mode de rendu"),
        ("AccentColorHex", "Couleur d'accent"), ("FontSize", "Taille de police"), ("OpacityPercent", "Opacité (%)"),
        ("RefreshMs", "Rafraîchissement (ms)"), ("RelativeFontSize", "Police relatif"), ("StandingFontSize", "Police classement"),
        ("DriverCardFontSize", "Police carte pilote"), ("OnboardDriverCardFontSize", "Police carte onboard"),
        ("BattleFontSize", "Police bataille"), ("FastestLapFontSize", "Police meilleur tour"), ("PitInfoFontSize", "Police infos stand"),
        ("BattleDurationSeconds", "Durée bataille (s)"), ("FastestLapDurationSeconds", "Durée meilleur tour (s)"),
        ("TyreIconSize", "Taille icône pneus"), ("ManufacturerLogoSize", "Taille logo constructeur"),
        ("StandingLogoPath", "Logo du classement (fichier)"), ("StandingShowGap", "Classement : écart au leader"),
        ("StandingShowInterval", "Classement : intervalle"), ("StandingGeneralEverySeconds", "Vue générale toutes les (s)"),
        ("StandingGeneralTopPerCategory", "Vue générale : top par catégorie"), ("StandingGaugeVisibleSeconds", "Vue générale visible (s)"),
        ("StandingGaugeCountdownSeconds", "Compte à rebours vue générale (s)"), ("StandingTeamSwitchEnabled", "Alterner avec les équipes"),
        ("StandingTeamVisibleSeconds", "Équipes visibles (s)"), ("WeatherVisibleSeconds", "Météo visible (s)"),
        ("WeatherIntervalSeconds", "Météo toutes les (s)")
    };

    private readonly AppSettings _settings;
    /// <summary>
    /// Runs after every single edit, so a NumericUpDown stepped five times applies and saves five
    /// times.
    /// </summary>
    private readonly Action _apply;

    public OverlayControlForm(AppSettings settings, Action apply)
    {
        _settings = settings;
        _apply = apply;
        Text = "Réglages overlays in-game";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(860, 680);
        MinimumSize = new Size(640, 420);
        BackColor = Color.FromArgb(12, 18, 28);
        ForeColor = Color.FromArgb(230, 236, 245);
        Font = new Font("Segoe UI", 9f);

        var blocks = new TableLayoutPanel { Dock = DockStyle.Left, Width = 380, AutoScroll = true, ColumnCount = 3, Padding = new Padding(12) };
        blocks.Controls.Add(Caption("BLOC"), 0, 0);
        blocks.Controls.Add(Caption("Affiché"), 1, 0);
        blocks.Controls.Add(Caption("Transparent"), 2, 0);
        for (int i = 0; i < Blocks.Length; i++)
        {
            blocks.Controls.Add(new Label { Text = Blocks[i].Label, AutoSize = true, Margin = new Padding(0, 6, 8, 0) }, 0, i + 1);
            // These checkboxes get no text of their own, because the column captions name them.
            blocks.Controls.Add(Editor("Overlay" + Blocks[i].Name + "Enabled", string.Empty), 1, i + 1);
            blocks.Controls.Add(Editor("Overlay" + Blocks[i].Name + "Transparent", string.Empty), 2, i + 1);
        }

        var options = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(12) };
        options.Controls.Add(Caption("STYLE ET COMPORTEMENT"), 0, 0);
        for (int i = 0; i < Options.Length; i++)
        {
            var editor = Editor("Overlay" + Options[i].Name, Options[i].Label);
            // A checkbox carries its label in its own text, so it spans both columns. Every other
            // editor gets a separate label in column 0.
            if (editor is CheckBox)
            {
                options.Controls.Add(editor, 0, i + 1);
                options.SetColumnSpan(editor, 2);
            }
            else
            {
                options.Controls.Add(new Label { Text = Options[i].Label, AutoSize = true, Margin = new Padding(0, 6, 8, 0) }, 0, i + 1);
                options.Controls.Add(editor, 1, i + 1);
            }
        }
        // The Fill panel is added before the Left panel because WinForms docks the last-added
        // control first. In the other order the options panel would fill the whole form and
        // overlap the blocks panel.
        Controls.Add(options);
        Controls.Add(blocks);
        // Closing also stores the positions the blocks were dragged to.
        FormClosed += (_, _) => _apply();
    }

    private static Label Caption(string text)
        => new() { Text = text, AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 148, 35), Margin = new Padding(0, 4, 8, 6) };

    /// <summary>
    /// One editor per AppSettings property, by its type: bool → case à cocher, int → compteur,
    /// string → zone de texte (liste pour le thème et le mode de rendu). A block without such a
    /// setting gets an empty cell.
    /// </summary>
    private Control Editor(string property, string label)
    {
        // Lookup is by exact public property name. An unknown name yields a blank label, so the
        // table cell is still filled.
        PropertyInfo? p = typeof(AppSettings).GetProperty(property);
        if (p == null)
            return new Label { AutoSize = true };
        // Read once, when the editor is built. Editors are not refreshed if the setting changes
        // elsewhere while the form is open.
        object? value = p.GetValue(_settings);
        void Set(object v) { p.SetValue(_settings, v); _apply(); }
        if (p.PropertyType == typeof(bool))
        {
            // Checked is set before CheckedChanged is hooked, so building the form writes nothing.
            var box = new CheckBox { Text = label, Checked = (bool)value!, AutoSize = true };
            box.CheckedChanged += (_, _) => Set(box.Checked);
            return box;
        }
        if (p.PropertyType == typeof(int))
        {
            // NumericUpDown rejects a Value outside Minimum..Maximum, hence the clamp. A stored
            // 12000 shows as 10000 and is only written back once the user changes the value.
            var number = new NumericUpDown { Minimum = 0, Maximum = 10000, Width = 90, Value = Math.Max(0, Math.Min(10000, (int)value!)) };
            number.ValueChanged += (_, _) => Set((int)number.Value);
            return number;
        }
        if (property is "OverlayTheme" or "OverlayRenderMode")
        {
            var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            // ids is parallel to the displayed items, so list index i stores ids[i].
            string[] ids = property == "OverlayTheme" ? OverlayProfileCatalog.Profiles.Select(x => x.Id).ToArray() : new[] { "ingame", "obs" };
            list.Items.AddRange(property == "OverlayTheme" ? OverlayProfileCatalog.Profiles.Select(x => (object)x.Label).ToArray() : new object[] { "In-game", "Capture OBS" });
            // The stored theme is normalized before the lookup. A value not in ids gives IndexOf
            // -1, which Math.Max turns into the first entry without writing it back.
            list.SelectedIndex = Math.Max(0, Array.IndexOf(ids, property == "OverlayTheme" ? OverlayProfileCatalog.Normalize((string?)value) : (string?)value));
            list.SelectedIndexChanged += (_, _) => Set(ids[list.SelectedIndex]);
            return list;
        }
        var text = new TextBox { Text = (string?)value ?? string.Empty, Width = 240 };
        // The value is written only when focus leaves the box and the raw text differs from the
        // stored value. The trimmed text is what gets stored, so " abc" against a stored "abc"
        // writes "abc" again.
        text.Leave += (_, _) => { if (text.Text != (string?)p.GetValue(_settings)) Set(text.Text.Trim()); };
        return text;
    }

    /// <summary>
    /// AppSettings Overlay{Prop} → OverlayLayoutConfig.{Prop}; Overlay{Block}X/Y/Width/Height →
    /// {Block}Bounds.
    /// </summary>
    internal static OverlayLayoutConfig BuildConfig(AppSettings settings)
    {
        // Properties with no matching AppSettings source keep the OverlayLayoutConfig defaults.
        var config = new OverlayLayoutConfig();
        foreach (PropertyInfo p in typeof(OverlayLayoutConfig).GetProperties())
        {
            // Rectangle properties are read from four ints. Any other property is copied as is
            // from Overlay{Name} when that exists, so the two property types must match.
            if (p.PropertyType == typeof(Rectangle))
            {
                // For example, DriverCardBounds gives OverlayDriverCard, which is read from
                // OverlayDriverCardX, Y, Width and Height.
                string block = "Overlay" + p.Name.Substring(0, p.Name.Length - "Bounds".Length);
                // Each of the four parts must exist on AppSettings as an int. A missing one makes
                // GetProperty return null, and the call throws.
                int Get(string part) => (int)typeof(AppSettings).GetProperty(block + part)!.GetValue(settings)!;
                p.SetValue(config, new Rectangle(Get("X"), Get("Y"), Get("Width"), Get("Height")));
            }
            else if (typeof(AppSettings).GetProperty("Overlay" + p.Name) is { } source)
                p.SetValue(config, source.GetValue(settings));
        }
        return config;
    }

    /// <summary>
    /// Writes the block bounds back into Overlay{Block}X/Y/Width/Height.
    /// </summary>
    internal static void StoreLayout(AppSettings settings, OverlayLayoutConfig config)
    {
        // Only the bounds are written back, because the form already edits style values directly
        // on AppSettings.
        foreach (PropertyInfo p in typeof(OverlayLayoutConfig).GetProperties().Where(x => x.PropertyType == typeof(Rectangle)))
        {
            string block = "Overlay" + p.Name.Substring(0, p.Name.Length - "Bounds".Length);
            var r = (Rectangle)p.GetValue(config)!;
            // For example, Rectangle(10, 20, 300, 120) in DriverCardBounds sets
            // OverlayDriverCardX=10, Y=20, Width=300 and Height=120.
            foreach (var (part, v) in new[] { ("X", r.X), ("Y", r.Y), ("Width", r.Width), ("Height", r.Height) })
                typeof(AppSettings).GetProperty(block + part)!.SetValue(settings, v);
        }
    }
}
