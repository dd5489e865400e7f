/*
 * Translates the text of WinForms controls and grid column headers from French source strings into
 * the selected language. Initialize normalizes the user's choice and resolves it to a language
 * code. T translates a single string, and Apply walks a control tree and rewrites each text. Each
 * control keeps a record of its French original, so a later language switch translates from that
 * original and not from an earlier translation.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TalvaVik;

internal static partial class BridgeLocalizer
{
    /// <summary>
    /// Weak tables hold one TextState for each control or column without keeping those objects
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, TextState> ControlStates = new();
    private static readonly ConditionalWeakTable<DataGridViewColumn, TextState> ColumnStates = new();
    private static readonly string[] Supported = { "fr", "en", "de", "es", "it", "pt" };
    private static string _selection = "auto";
    private static string _language = "fr";

    public static string SelectedLanguage => _selection;
    public static string Language => _language;

    public static void Initialize(string selection)
    {
        _selection = NormalizeSelection(selection);
        // T reads both fields, so this must run before anything is translated; until then the
        // language stays "fr".
        _language = ResolveLanguage(_selection);
    }

    public static void SetLanguage(string selection) => Initialize(selection);

    public static string ResolveLanguage(string selection)
    {
        var normalized = NormalizeSelection(selection);
        if (normalized != "auto") return normalized;
        var culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        // A French Windows UI resolves to "fr", and any unsupported culture, such as "ja", falls
        // back to "en".
        return Supported.Contains(culture, StringComparer.OrdinalIgnoreCase) ? culture : "en";
    }

    private static string NormalizeSelection(string? selection)
    {
        var value = (selection ?? "auto").Trim().ToLowerInvariant();
        if (value == "auto" || value == "system") return "auto";
        // Null, "system" or an unknown code such as "xx" all become "auto".
        return Supported.Contains(value, StringComparer.OrdinalIgnoreCase) ? value : "auto";
    }

    public static string T(string source)
    {
        // Null gives an empty string, and French text is already the source, so it is returned
        // unchanged.
        if (string.IsNullOrEmpty(source) || _language == "fr") return source ?? string.Empty;
        if (TryExact(source, _language, out var exact)) return exact;
        return ReplacePhrases(source, _language);
    }

    public static void Apply(Control root)
    {
        if (root is null || root.IsDisposed) return;
        ApplyOne(root);
        // Children are handled after their parent, so the whole tree follows the current language.
        // Grid column headers keep their French source too, so they are translated from the original.
        foreach (Control child in root.Controls) Apply(child);
        if (root is DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                var translated = Translate(ColumnStates.GetValue(column, static _ => new TextState()), column.HeaderText);
                if (!string.Equals(column.HeaderText, translated, StringComparison.Ordinal)) column.HeaderText = translated;
            }
        }
    }

    private static void ApplyOne(Control control)
    {
        if (control is TextBoxBase || control is ComboBox || control is PictureBox || string.IsNullOrWhiteSpace(control.Text)) return;
        var translated = Translate(ControlStates.GetValue(control, static _ => new TextState()), control.Text);
        if (!string.Equals(control.Text, translated, StringComparison.Ordinal)) control.Text = translated;
    }

    private static string Translate(TextState state, string shown)
    {
        // Text that matches neither the stored source nor the last translation was set elsewhere,
        // so it becomes the new source. Example: the source "Paramètres" is shown as "Settings",
        // and it stays the source when switching to "de", which gives "Einstellungen". If Text is
        // later set to "Connecté", that becomes the new source.
        if (string.IsNullOrEmpty(state.Source)) state.Source = shown;
        else if (!string.Equals(shown, state.LastTranslated, StringComparison.Ordinal)
                 && !string.Equals(shown, state.Source, StringComparison.Ordinal))
            state.Source = shown;
        var translated = T(state.Source);
        state.LastTranslated = translated;
        return translated;
    }

    /// <summary>
    /// Only the automatic entry is translated, and the language names always stay in their own
    /// language.
    /// </summary>
    public static IReadOnlyList<(string Code, string Label)> LanguageChoices() => new[]
    {
        ("auto", T("Automatique (Windows)")),
        ("fr", "Français"),
        ("en", "English"),
        ("de", "Deutsch"),
        ("es", "Español"),
        ("it", "Italiano"),
        ("pt", "Português")
    };

    /// <summary>
    /// LastTranslated is what this code last wrote, and it lets Translate recognise its own output.
    /// </summary>
    private sealed class TextState
    {
        public string Source { get; set; } = string.Empty;
        public string LastTranslated { get; set; } = string.Empty;
    }
}
