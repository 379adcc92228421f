using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace IxriRa.Core;

/// <summary>
/// Reads a client list for import: a workbook (.xlsx, first sheet) or delimited text (CSV, in
/// UTF-8 or the Windows-1250 that Slovak Excel writes). Nothing is written here — the wizard shows
/// the headers, a suggested mapping and the rows, and <see cref="ClientImportWriter"/> writes the
/// rows the user confirmed.
/// </summary>
public static class ClientImportParser
{
    /// <summary>The field keys a column can be mapped to; <see cref="ClientImportWriter"/> reads
    /// exactly these.</summary>
    public static readonly string[] TargetFields = ["name", "phone", "email", "status"];

    /// <summary>What <see cref="Parse"/> found. <c>Suggested</c> runs parallel to <c>Headers</c>
    /// (a field key, or "" for a column left out); <c>Rows</c> are the data rows below the header.
    /// <c>Encoding</c> and <c>Delimiter</c> are "" for a workbook.</summary>
    public sealed record Result(
        string Kind, string Encoding, string Delimiter,
        string[] Headers, string[] Suggested, List<string[]> Rows);

    /// <summary>How far down the header row is looked for (title lines may sit above it).</summary>
    private const int HeaderSearchRows = 10;

    /// <summary>
    /// Parses <paramref name="data"/>. <paramref name="encoding"/> (e.g. "utf-8", "windows-1250")
    /// and <paramref name="delimiter"/> (";", ",", "\t" or "tab") apply to text files; empty means
    /// detect.  The header is the first of the top rows that has a name-like column, else the first
    /// non-empty row; blank rows are dropped.
    /// </summary>
    public static Result Parse(byte[] data, string encoding, string delimiter)
    {
        string kind, usedEncoding = "", usedDelimiter = "";
        List<string[]> table;

        // 50 4B 03 04 is the zip local-file signature that begins every .xlsx, so any zip input is
        // opened as a workbook.
        if (data.Length >= 4 && data[0] == 0x50 && data[1] == 0x4B && data[2] == 0x03 && data[3] == 0x04)
        {
            kind = "xlsx";
            table = ReadWorkbook(data);
        }
        else if (data.Length >= 4 && data[0] == 0xD0 && data[1] == 0xCF && data[2] == 0x11 && data[3] == 0xE0)
        {
            throw new InvalidDataException("An old Excel .xls workbook cannot be read; save it as .xlsx or CSV.");
        }
        else
        {
            kind = "csv";
            string text = Decode(data, encoding, out usedEncoding);
            char delim = PickDelimiter(text, delimiter);
            usedDelimiter = delim.ToString();
            table = ReadDelimited(text, delim);
        }

        // Blank rows go before the header search, so they neither use up HeaderSearchRows nor show
        // up as data.
        table.RemoveAll(r => r.All(string.IsNullOrWhiteSpace));
        if (table.Count == 0)
            return new Result(kind, usedEncoding, usedDelimiter, [], [], []);

        int headerIdx = 0;
        // If none of the first ten rows has a name-like column, row 0 is the header.
        for (int i = 0; i < Math.Min(HeaderSearchRows, table.Count); i++)
        {
            if (Array.IndexOf(MapHeaders(table[i]), "name") >= 0) { headerIdx = i; break; }
        }

        // Rows are not padded or cut to the header length, so a data row may be shorter or longer
        // than Headers.
        string[] headers = table[headerIdx].Select(h => h.Trim()).ToArray();
        return new Result(kind, usedEncoding, usedDelimiter, headers, MapHeaders(headers),
                          table.Skip(headerIdx + 1).ToList());
    }

    /// <summary>
    /// Suggests a field key for each header ("" when none fits). Each field goes to the first
    /// column that fits it. Headers are compared without case, diacritics or punctuation, so
    /// "Telefón", "TELEFON" and "tel." all read the same — and the headers of our own export
    /// (klienti.csv: Meno, Telefón, E-mail, Stav) map back to themselves.
    /// </summary>
    public static string[] MapHeaders(string[] headers)
    {
        var mapping = new string[headers.Length];
        for (int i = 0; i < headers.Length; i++)
        {
            string key = FieldFor(Fold(headers[i]));
            // A field already given to an earlier column is not given again. With "E-mail" and
            // "Mail 2", only the first becomes "email".
            mapping[i] = key.Length > 0 && Array.IndexOf(mapping, key) < 0 ? key : "";
        }
        return mapping;
    }

    /// <summary>
    /// The form of a client name used to spot duplicates: trimmed, inner whitespace collapsed,
    /// composed Unicode, upper case.
    /// </summary>
    public static string NormalizeName(string name)
    {
        // Null separators split on any Unicode whitespace, so "  x   y " becomes "X Y".
        string collapsed = string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Normalize(NormalizationForm.FormC).ToUpperInvariant();
    }

    private static readonly HashSet<string> NameHeaders = new(StringComparer.Ordinal)
    {
        "meno", "nazov", "menoapriezvisko", "menonazov", "celemeno", "obchodnemeno", "nazovfirmy",
        "firma", "spolocnost", "klient", "nazovklienta", "menoklienta", "jmeno", "nazev",
        "name", "fullname", "client", "clientname", "company",
    };

    private static string FieldFor(string folded)
    {
        if (folded.Length == 0) return "";
        // Name headers must match a listed word in full. The other fields match on a prefix or
        // substring, and a header containing "mail" wins over "tel".
        if (NameHeaders.Contains(folded)) return "name";
        if (folded.Contains("mail")) return "email";
        if (folded.StartsWith("tel") || folded.Contains("phone") || folded.StartsWith("mobil")) return "phone";
        if (folded == "stav" || folded == "status") return "status";
        return "";
    }

    /// <summary>Lower case, diacritics removed, letters and digits only.</summary>
    private static string Fold(string header)
    {
        var sb = new StringBuilder(header.Length);
        // FormD splits "ó" into "o" plus a combining mark, which is then dropped. Digits stay, so
        // "Telefón 2" folds to "telefon2" and still maps to phone.
        foreach (char c in header.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    // ── Text files ───────────────────────────────────────────────────────────

    private static string Decode(byte[] data, string encoding, out string used)
    {
        // The provider makes Windows-1250 and the other legacy code pages available.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        if (!string.IsNullOrWhiteSpace(encoding))
        {
            // An unknown encoding name throws out of Parse.
            var chosen = Encoding.GetEncoding(encoding.Trim());
            used = chosen.WebName;
            // An explicit encoding decodes without validation, so invalid bytes become replacement
            // characters instead of an error.
            return StripBom(chosen.GetString(data));
        }

        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) { used = "utf-16"; return StripBom(Encoding.Unicode.GetString(data)); }
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) { used = "utf-16BE"; return StripBom(Encoding.BigEndianUnicode.GetString(data)); }

        try
        {
            // Strict decoding throws on any invalid byte, and that is the cue to fall back. A
            // UTF-8 BOM survives GetString and is removed by StripBom.
            string text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data);
            used = "utf-8";
            return StripBom(text);
        }
        catch (DecoderFallbackException)
        {
            // Not valid UTF-8: Excel on a Slovak or Czech Windows saves CSV in Windows-1250.
            used = "windows-1250";
            return Encoding.GetEncoding(1250).GetString(data);
        }
    }

    private static string StripBom(string text) => text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;

    /// <summary>The given delimiter, or whichever of ; , tab occurs most often outside quotes in
    /// the first lines (a comma when none does). Several lines, because a title line with no
    /// delimiter may sit above the header.</summary>
    private static char PickDelimiter(string text, string delimiter)
    {
        if (!string.IsNullOrEmpty(delimiter))
        {
            if (delimiter.Equals("tab", StringComparison.OrdinalIgnoreCase) || delimiter == "\\t") return '\t';
            // Any other value uses only its first character, so "; " gives ';'.
            return delimiter[0];
        }

        int semi = 0, comma = 0, tab = 0, lines = 0;
        bool quoted = false;
        foreach (char c in text)
        {
            // A doubled quote inside a field toggles the state twice and so nets out.
            if (c == '"') quoted = !quoted;
            else if (!quoted && c == '\n' && ++lines == HeaderSearchRows) break;
            else if (!quoted && c == ';') semi++;
            else if (!quoted && c == ',') comma++;
            else if (!quoted && c == '\t') tab++;
        }
        // Ties go to ';'. A tab wins only with strictly more hits than ','.
        if (semi >= comma && semi >= tab && semi > 0) return ';';
        if (tab > comma) return '\t';
        return ',';
    }

    /// <summary>RFC 4180 fields: quotes around a field, "" for a quote inside one, line breaks
    /// allowed inside quotes; CRLF, LF or CR ends a record.</summary>
    private static List<string[]> ReadDelimited(string text, char delim)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == delim) { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\r' || c == '\n')
            {
                // CRLF counts as one break. A lone CR or LF also ends a record.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                rows.Add(row.ToArray()); row.Clear();
            }
            else field.Append(c);
        }
        // The last record needs no trailing newline, and a trailing newline adds no empty row.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row.ToArray());
        }
        return rows;
    }

    // ── Workbooks ────────────────────────────────────────────────────────────

    /// <summary>The first worksheet as rows of cell text, each cell in the column its reference
    /// names (gaps filled with "").</summary>
    private static List<string[]> ReadWorkbook(byte[] data)
    {
        using var ms = new MemoryStream(data, writable: false);
        using var doc = SpreadsheetDocument.Open(ms, false);
        var wb = doc.WorkbookPart ?? throw new InvalidDataException("The workbook has no sheets.");
        var sheet = wb.Workbook.Sheets?.Elements<Sheet>().FirstOrDefault()
                    ?? throw new InvalidDataException("The workbook has no sheets.");
        var ws = (WorksheetPart)wb.GetPartById(sheet.Id!.Value!);
        string[] shared = wb.SharedStringTablePart?.SharedStringTable?
                              .Elements<SharedStringItem>().Select(s => s.InnerText).ToArray() ?? [];

        var rows = new List<string[]>();
        foreach (var r in ws.Worksheet.Descendants<Row>())
        {
            var cells = new List<string>();
            foreach (var c in r.Elements<Cell>())
            {
                // A cell without a reference goes into the next free column.
                int col = ColumnOf(c.CellReference?.Value) ?? cells.Count;
                while (cells.Count < col) cells.Add("");
                // A cell whose column is already filled, for example from out-of-order references,
                // is dropped.
                if (cells.Count == col) cells.Add(CellText(c, shared));
            }
            rows.Add(cells.ToArray());
        }
        return rows;
    }

    private static string CellText(Cell c, string[] shared)
    {
        string raw = c.CellValue?.Text ?? "";
        if (c.DataType?.Value == CellValues.SharedString)
            return int.TryParse(raw, out int i) && i >= 0 && i < shared.Length ? shared[i] : "";
        if (c.DataType?.Value == CellValues.InlineString)
            return c.InlineString?.InnerText ?? "";
        // Any other cell gives its stored text as it is: numbers as written, and dates as serial
        // numbers.
        return raw;
    }

    /// <summary>Zero-based column of a reference such as "C12".</summary>
    private static int? ColumnOf(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        int col = 0, n = 0;
        foreach (char ch in reference)
        {
            if (ch < 'A' || ch > 'Z') break;
            // This is base-26 with A = 1, reading letters up to the first non-capital. "C12" gives
            // 3 − 1 = 2 and "AA10" gives 27 − 1 = 26.
            col = col * 26 + (ch - 'A' + 1);
            n++;
        }
        return n == 0 ? null : col - 1;
    }
}
