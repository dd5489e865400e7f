/*
 * Looks up translations of French UI strings, first by exact match on the whole string and then by
 * replacing known French phrases inside a longer one, and builds the tables used for both.
 */
namespace TalvaVik;

internal static partial class BridgeLocalizer
{
    private static bool TryExact(string source, string lang, out string translated)
    {
        translated = string.Empty;
        return Exact.TryGetValue(source, out var values) && values.TryGetValue(lang, out translated!);
    }

    private static string ReplacePhrases(string source, string lang)
    {
        if (!PhraseReplacements.TryGetValue(lang, out var replacements)) return source;
        var result = source;
        // Longest keys go first, so in "de" the key "Actifs" becomes "Aktiv" before the shorter
        // "Actif" can turn it into "Aktivs".
        foreach (var pair in replacements.OrderByDescending(p => p.Key.Length))
            result = result.Replace(pair.Key, pair.Value);
        return result;
    }

    private static Dictionary<string, string> L(string en, string de, string es, string it, string pt) => new()
    {
        ["en"]=en,["de"]=de,["es"]=es,["it"]=it,["pt"]=pt
    };

    private static List<KeyValuePair<string,string>> Pairs(Dictionary<string,string> values) => values.ToList();
}
