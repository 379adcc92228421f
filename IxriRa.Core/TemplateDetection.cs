using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxriRa.Core
{
    // Detects empty document skeletons ("vzory").
    public static class TemplateDetection
    {
        // Only the first TextChars characters of a document are scanned for blank markers.
        public const int TextChars = 4000;
        public const int BatchSize = 6;

        // JSON schema for schema-constrained decoding of the model's answer: the template field
        // can only be `true` or `false`.
        public const string AnswerSchemaJson =
            "{\"type\":\"object\",\"properties\":{\"documents\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\n" +
            " \"properties\":{\"doc\":{\"type\":\"integer\"},\"template\":{\"type\":\"boolean\"}},\n" +
            " \"required\":[\"doc\",\"template\"]}}},\"required\":[\"documents\"]}";

        // Full words only.
        private static readonly Regex NameKeyword = new Regex(
            @"\bvzor\b|\bformulár\b|\bformular\b|\bšablóna\b|\bsablona\b|\btemplate\b|\bblank\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Markers that make a document a template without asking the model: short bracketed
        // placeholders, long blank lines and filling-in instructions.
        private static readonly Regex[] Clear =
        {
            new Regex(@"\[[\w\sÀ-ž/]{2,35}\]", RegexOptions.CultureInvariant),
            new Regex(@"_{4,}", RegexOptions.CultureInvariant),
            new Regex(
                @"vyplňte|nehodiace sa prešk|DD\.MM\.RRRR|XX EUR|Variant [AB]\b|Možnosť [12]\b|Pokyny na vyplnenie|Poznámka pre autora",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
        };

        /// <summary>
        /// fileName must not be null, since Regex.IsMatch throws on null.
        /// </summary>
        public static bool IsClearTemplate(string fileName, string text)
        {
            // The prefix check also catches names like "vzorZmluva", where the whole-word keyword
            // does not match.
            if (NameKeyword.IsMatch(fileName) || fileName.TrimStart().StartsWith("vzor", StringComparison.OrdinalIgnoreCase))
                return true;
            string head = Head(text);
            return Clear.Any(r => r.IsMatch(head));
        }

        private static readonly Regex Hint = new Regex(
            @"\[[^\]\n]{1,60}\]" + // [predávajúci a kupujúci] - blank slot in filler notation
            @"|_{3,}" +            // _____ - blank line
            @"|\.{6,}" +           // ... leader - blank of a different sort
            @"|…{2,}" +            // unicode ellipsis
            @"|\bXY\b|\bXXX?\b" +  // marker words used for numbers ("XXX m.n.m.", "Zo dňa XY")
            @"|\(vzor\)",          // explicit annotation
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A line made only of markers, such as a bare signature line, does not count.
        /// </summary>
        public static bool HasHint(string text) => HintLines(text, 1).Any();

        // Every line carrying a blank marker that also has other letters, deduplicated and capped
        // at max - shown to the model BESIDE the document opening.
        public static IEnumerable<string> HintLines(string text, int max = 3) =>
            Head(text).Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && Hint.IsMatch(l) && Hint.Replace(l, "").Any(char.IsLetter))
                .Select(l => l.Length > 160 ? l.Substring(0, 160) : l)
                .Distinct().Take(max);

        /// <summary>
        /// Null or empty text becomes "", so the scanners accept null text. A 10000-character text
        /// yields its first 4000 characters.
        /// </summary>
        private static string Head(string text)
            => string.IsNullOrEmpty(text) ? ""
                : text.Length <= TextChars ? text : text.Substring(0, TextChars);

        /// <summary>
        /// Documents are numbered from 1 here, which matches the "doc" values the answer uses and
        /// the range ParseAnswer accepts. Text must not be null because its Length is read.
        /// </summary>
        public static string BuildPrompt(IReadOnlyList<(string FileName,string Text)> docs)
        {
            var sb = new StringBuilder();
            sb.Append("Slovak law firm archive. For EACH document decide: is it a TEMPLATE (vzor) — a blank, reusable form ")
              .Append("meant to be filled in — or a real document about a real matter?\n")
              .Append("TEMPLATE: placeholders instead of real data, such as [meno a priezvisko], [suma], ______, DD.MM.RRRR, ")
              .Append("generic parties like [Predávajúci] or XY s.r.o., instructions for filling it in.\n")
              .Append("REAL: named people or companies, real addresses, dates, amounts or case numbers (sp. zn.). ")
              .Append("A real contract, lawsuit, petition (návrh), draft or letter is NOT a template, even with a dotted line for a signature.\n")
              .Append("Answer as JSON: {\"documents\":[{\"doc\":1,\"template\":false}, ...]} with one entry per document.\n\nDocuments:\n");
            for (int i = 0; i < docs.Count; i++)
            {
                string opening = docs[i].Text.Length > 500 ? docs[i].Text.Substring(0,500) : docs[i].Text;
                sb.Append('[').Append(i+1).Append("] File: ").Append(docs[i].FileName).Append('\n').Append(opening).Append('\n');
                // Blank markers buried later in the document are invisible at 500 characters.
                var extra = HintLines(docs[i].Text).Where(l => !opening.Contains(l)).ToList();
                // Hint lines already visible in the opening are dropped, and the header appears
                // only when some remain.
                if (extra.Count > 0) sb.Append("Lines with possible blanks:\n").Append(string.Join('\n', extra)).Append('\n');
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the 1-based numbers of the documents marked as templates. Empty, malformed or
        /// unrecognised answers give an empty set, which means no templates.
        /// </summary>
        public static HashSet<int> ParseAnswer(string json, int batchCount)
        {
            var result = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(json)) return result;
            // JsonDocument.Parse throws JsonException on malformed input, and the catch below
            // turns that into the empty result.
            try
            {
                using var doc = JsonDocument.Parse(json.Trim());
                JsonElement root = doc.RootElement;
                // A bare top-level array passes through unchanged. If no array property is found,
                // the default JsonElement is Undefined and is rejected below.
                if (root.ValueKind == JsonValueKind.Object
                        && !root.TryGetProperty("documents", out root))
                {
                    // The model wrapped the array under another key.
                    root = doc.RootElement.EnumerateObject()
                              .Select(p => p.Value)
                              .FirstOrDefault(v => v.ValueKind == JsonValueKind.Array);
                }
                if (root.ValueKind != JsonValueKind.Array) return result;
                foreach (JsonElement e in root.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object) continue;
                    // Non-integral or out-of-Int32 doc values are skipped.
                    if (!e.TryGetProperty("doc", out var d) || d.ValueKind != JsonValueKind.Number || !d.TryGetInt32(out int n)) continue;
                    // Only a JSON true counts, so a string "true" is ignored.
                    if (!e.TryGetProperty("template", out var v) || v.ValueKind != JsonValueKind.True) continue;
                    // Out-of-range numbers are dropped, and duplicates collapse in the set.
                    if (n >= 1 && n <= batchCount) result.Add(n);
                }
            }
            catch (JsonException) {}
            return result;
        }
    }
}
