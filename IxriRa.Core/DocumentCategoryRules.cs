using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxriRa.Core;

/// <summary>
/// Folds a document's filename and opening text into a single category taken
/// from one maintained list of rules.
///
/// This is a deterministic rule set. Maintain it here, in one place: the first
/// matching rule wins, ordered from the most specific to the most general
/// categories.
/// </summary>
public static class DocumentCategoryRules
{
    /// <summary>
    /// Needles must already be in folded form (lowercase, no diacritics), since Match compares them
    /// ordinally against Fold output; a needle with "á" or a capital letter never matches. Most
    /// needles are stems, so "faktur" covers both "faktúra" and "faktúry".
    /// </summary>
    private static readonly (string Needle, string Category)[] Rules =
    {
        ("znalecky posudok", "Znalecký posudok"), ("posudok", "Znalecký posudok"),
        ("notarska zapisnica", "Notárska zápisnica"), ("zapisnica", "Zápisnica"),
        ("odvolani", "Odvolanie"), ("rozsud", "Rozsudok/Rozhodnutie"),
        ("rozhodnuti", "Rozsudok/Rozhodnutie"), ("platobny rozkaz", "Rozsudok/Rozhodnutie"),
        ("uznesen", "Uznesenie"), ("faktur", "Faktúra"),
        ("vypis", "Výpis"), ("list vlastnictva", "Výpis"),
        ("smernic", "Smernica"),
        // Powers of attorney, certificates and confirmations. Checked after
        // "zápisnica" and the decision rules, so those win when a text
        // matches both.
        ("plnomocenstv", "Osvedčenie/Potvrdenie"), ("splnomocnen", "Osvedčenie/Potvrdenie"),
        ("osvedcen", "Osvedčenie/Potvrdenie"), ("potvrden", "Osvedčenie/Potvrdenie"),
        ("zmluv", "Dohoda"), ("dohod", "Dohoda"), ("dodatok", "Dohoda"),
        ("zaloba", "Žaloba/Návrh"), ("zalobu", "Žaloba/Návrh"),
        ("vyjadrenie k", "Žaloba/Návrh"), ("navrh na", "Žaloba/Návrh"),
        ("vyzva", "Výzva"), ("upomienk", "Výzva"),
        ("pravna analyza", "Právna analýza"), ("stanovisko", "Právna analýza"),
        ("predvolani", "Korešpondencia"), ("vypoved", "Korešpondencia"),
        ("ziadost", "Korešpondencia"), ("objednavk", "Korešpondencia"),
        ("oznameni", "Korešpondencia"),
    };

    /// <summary>
    /// Returns a category for a document, or null when no rule matches.
    /// Filename is checked first: user-chosen names name the content
    /// ("Odvolanie proti rozsudku ...") more reliably than legal wording
    /// buried in the opening text ("oznámenie" inside an appeal's legal
    /// citations). The opening text (its first 240 characters) is the
    /// fallback for uninformative filenames; only its ALL-CAPS heading runs
    /// are matched, so a title such as "VYJADRENIE K ODVOLANIU" wins over
    /// incidental mentions in the surrounding text.
    /// </summary>
    public static string? Classify(string? fileName, string? openingText)
    {
        // Only the base name is matched, so the extension and folder names never pick a category.
        // A null name folds to empty and falls through to the opening text.
        var fromName = Match(Path.GetFileNameWithoutExtension(fileName ?? ""));
        if (fromName is not null)
            return fromName;
        if (string.IsNullOrWhiteSpace(openingText))
            return null;
        var head = openingText.Length > 240 ? openingText[..240] : openingText;
        return Match(UppercaseHeadings(head));
    }

    /// <summary>
    /// Extracts the document's own ALL-CAPS heading runs (consecutive
    /// uppercase words, e.g. "VYJADRENIE K ODVOLANIU"), the way a reader scans
    /// a printed court document. " | " separates runs that were not adjacent
    /// in the source text.
    /// </summary>
    public static string UppercaseHeadings(string text)
    {
        // Example: "VYJADRENIE K ODVOLANIU žalovaného podľa ÚPK" gives "VYJADRENIE K ODVOLANIU".
        // The lone three-letter "ÚPK" is dropped at the final flush.
        var runs = new List<string>();
        var run = new List<string>();
        void Flush()
        {
            // A single word counts only when it is a real title ("VYSVEDČENIE",
            // not "ÚPK"/"SPOZ"/"NA" — abbreviations and incidental all-caps
            // mentions that the 6-char floor keeps out).
            if (run.Count >= 2 || (run.Count == 1 && run[0].Length >= 6))
                runs.Add(string.Join(' ', run));
            run.Clear();
        }
        // A null separator splits on any whitespace, including the line breaks between heading
        // lines.
        foreach (var raw in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // Surrounding punctuation is trimmed so that "ODVOLANIE:" or „VÝZVA“ still qualifies.
            // A word holding a digit, such as a file number, ends the run.
            var word = raw.Trim(',', '.', ':', ';', '–', '-', '(', ')', '"', '„', '“');
            if (word.Any(char.IsLetter) && !word.Any(char.IsDigit) &&
                word.Where(char.IsLetter).All(char.IsUpper))
                run.Add(word);
            else
                Flush();
        }
        // Emits a run that reaches the end of the text.
        Flush();
        return string.Join(" | ", runs);
    }

    private static string? Match(string text)
    {
        var folded = Fold(text);
        if (folded.Length == 0)
            return null;
        foreach (var (needle, category) in Rules)
        {
            // An ordinal comparison is enough because both sides are already folded. When several
            // needles match, the order of Rules decides.
            if (folded.Contains(needle, StringComparison.Ordinal))
                return category;
        }
        return null;
    }

    /// <summary>
    /// Lowercases, strips diacritics, and collapses every run of separators and
    /// punctuation to a single space — so "znalecky posudok" matches
    /// "znalecký   posudok (EXPERTÍZA)", and hyphenated filename tokens split
    /// into separate words.
    /// </summary>
    internal static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        var pendingSpace = false;
        // FormD splits "ý" into "y" plus a combining mark, which the next check drops, so
        // "Znalecký" becomes "znalecky".
        foreach (var c in s.Normalize(NormalizationForm.FormD))
        {
            if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
                pendingSpace = false;
            }
            else if (!pendingSpace && sb.Length > 0)
            {
                sb.Append(' ');
                pendingSpace = true;
            }
        }
        return sb.ToString().TrimEnd();
    }
}
