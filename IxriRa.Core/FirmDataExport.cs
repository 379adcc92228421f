/*
 * Writes every table of the office database, read through one SQLite connection, into a single zip
 * archive. The archive holds semicolon-separated CSV files, one folder of stored e-invoice XML
 * files and a readme. Write runs one query per table through Rows, which maps each reader row to
 * text fields, and then passes the rows to AddCsv, which writes a header line and the rows as one
 * entry. Clients and case files (spisy) are read first because those passes fill the Id-to-name
 * dictionaries that later tables use for their name columns. The counts collected along the way
 * form the Summary, which is printed in the readme and also returned.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;

namespace IxriRa.Core;

/// <summary>
/// Pre tretie strany: celá databáza kancelárie ako čitateľné CSV (Excel, účtovníctvo…)
/// v jednom zipe. <b>Je to čitateľný výpis — nie záloha.</b> Obnoviť ním program
/// <b>nejde</b> (chýbajú nastavenia, heslá a samotné dokumenty).
///
/// Zámerne <b>nie je šifrovaný</b>. Bezpečnosť zostáva na cieľovom disku.
/// </summary>
public static class FirmDataExport
{
    /// <summary>
    /// Entry names inside the archive; Write uses them for the entries and Readme uses them in its
    /// text, so renaming one changes both.
    /// </summary>
    public const string ClientsFile = "klienti.csv";
    public const string SpisyFile = "spisy.csv";
    public const string TasksFile = "ulohy.csv";
    public const string EventsFile = "udalosti.csv";
    public const string InvoicesFile = "faktury.csv";
    public const string InvoiceLinesFile = "faktury_polozky.csv";
    public const string TimeEntriesFile = "casove_zaznamy.csv";
    public const string DocumentsFile = "dokumenty.csv";
    /// <summary>
    /// The trailing slash matters: the e-invoice names are built by appending directly to this,
    /// which places the XML files in a subfolder of the zip.
    /// </summary>
    public const string EInvoiceFolder = "efaktury/";
    public const string ReadmeFile = "README.txt";

    // ---- Formátovanie -------------------------------------------------------
    // Bodkočiarka, lebo sk Excel pri čiarke číta celý riadok ako jednu bunku;
    // desatinná čiarka, lebo inak Excel 79,90 vyhodnotí ako text.
    // UTF-8 s BOM, lebo bez BOM Excel diakritiku nezobrazí správne.
    // CRLF, lebo to je, čo Excel pre Windows ukladá sám a čo otvorí všade.
    private const char Delim = ';';
    /// <summary>
    /// With the identifier flag set, GetPreamble returns the BOM and a StreamWriter using this
    /// encoding writes the BOM at the start of each CSV entry.
    /// </summary>
    private static readonly UTF8Encoding Utf8Bom = new(encoderShouldEmitUTF8Identifier: true);

    /// <summary>Navrhované meno súboru pre export.</summary>
    public static string SuggestedFileName(DateTimeOffset now)
        => $"DynamicAdvocate_export_{now.ToLocalTime():yyyy-MM-dd}.zip";

    /// <summary>
    /// Zapíše celý export do <paramref name="output"/> (zvyčajne súbor) a vráti súhrn.
    /// Volajúci dodá <paramref name="output"/>, <paramref name="now"/> aj verziu
    /// programu — čas sem chodí <b>zvonku</b>.
    /// </summary>
    public static Summary Write(SqliteConnection conn, Stream output, DateTimeOffset now, string appVersion)
    {
        // leaveOpen keeps the caller's stream open after the archive is disposed; the central
        // directory is written only when this using ends at the close of Write, so output is not a
        // complete zip until then.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        // Mená popri Id: toto číta človek v Exceli.
        var clientNames = new Dictionary<long, string>();
        // Filled while case files are read; tasks, events, time entries and documents look names
        // up here, so those passes must run after it.
        var spisNames = new Dictionary<long, string>();

        // ---- Klienti ----------------------------------------------------------
        var clients = Rows(conn,
            "SELECT Id, COALESCE(Name,''), COALESCE(Phone,''), COALESCE(Email,''), COALESCE(Status,''), COALESCE(CreatedAt,'') FROM Clients ORDER BY Id",
            r => { clientNames[r.GetInt64(0)] = r.GetString(1); return [Id(r, 0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5)]; });
        AddCsv(zip, ClientsFile, ["Id", "Meno", "Telefón", "E-mail", "Stav", "Vytvorené"], clients);

        // ---- Spisy ------------------------------------------------------------
        var spisy = Rows(conn,
            @"SELECT Id, ClientId, COALESCE(Name,''), COALESCE(Description,''), COALESCE(CaseNumber,''),
                     COALESCE(Court,''), COALESCE(OpposingParty,''), COALESCE(Status,''), COALESCE(Responsible,''),
                     COALESCE(OpposingRepName,''), COALESCE(OpposingRepType,''), COALESCE(OpposingRepEmail,''),
                     COALESCE(OpposingRepPhone,''), COALESCE(ClosedAt,''), COALESCE(CreatedAt,'')
              FROM ClientSubCategories ORDER BY ClientId, Id",
            r =>
            {
                // The name is stored during the read, so every later pass can already resolve this
                // case file's Id.
                spisNames[r.GetInt64(0)] = r.GetString(2);
                // A case file without a client gets blank "Klient Id" and "Klient" cells;
                // IdOrBlank also blanks a stored 0.
                long? clientId = r.IsDBNull(1) ? null : r.GetInt64(1);
                // The output order differs from the SELECT order: Description (column 3) goes into
                // "Popis", after "Zodpovedný", to match the header.
                return [Id(r, 0), IdOrBlank(clientId), NameOf(clientNames, clientId), r.GetString(2),
                        r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8),
                        r.GetString(3), r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12),
                        r.GetString(13), r.GetString(14)];
            });
        AddCsv(zip, SpisyFile, ["Id", "Klient Id", "Klient", "Názov spisu", "Spisová značka", "Súd",
            "Protistrana", "Stav", "Zodpovedný", "Popis", "Zástupca protistrany", "Typ zástupcu",
            "E-mail zástupcu", "Telefón zástupcu", "Uzavretý", "Vytvorené"], spisy);

        // ---- Úlohy ------------------------------------------------------------
        var tasks = Rows(conn,
            @"SELECT Id, ClientId, SubCategoryId, COALESCE(Title,''), COALESCE(Description,''), COALESCE(DueDate,''),
                     COALESCE(IsDone,0), COALESCE(IsUrgent,0), COALESCE(Priority,0), COALESCE(Responsible,''), COALESCE(CreatedAt,'')
              FROM Tasks ORDER BY Id",
            r =>
            {
                long? clientId = NullableId(r, 1);
                long? spisId = NullableId(r, 2);
                // Priority is written as a plain invariant integer; the done and urgent flags go
                // through YesNo.
                return [Id(r, 0), IdOrBlank(clientId), NameOf(clientNames, clientId), IdOrBlank(spisId),
                        NameOf(spisNames, spisId), r.GetString(3), r.GetString(4), r.GetString(5),
                        YesNo(r.GetInt64(6)), YesNo(r.GetInt64(7)), r.GetInt64(8).ToString(CultureInfo.InvariantCulture),
                        r.GetString(9), r.GetString(10)];
            });
        AddCsv(zip, TasksFile, ["Id", "Klient Id", "Klient", "Spis Id", "Spis", "Názov", "Popis",
            "Termín", "Hotová", "Urgentná", "Priorita", "Zodpovedný", "Vytvorené"], tasks);

        // ---- Udalosti ---------------------------------------------------------
        var eventLinks = new Dictionary<long, List<(long ClientId, long? SubCategoryId)>>();
        // This pre-pass only builds eventLinks (event Id to linked client and case file pairs);
        // the mapper returns an empty array, so Rows keeps no rows and the result is discarded.
        Rows(conn, "SELECT EventId, ClientId, SubCategoryId FROM EventClients ORDER BY EventId, ClientId",
            r =>
            {
                long eventId = r.GetInt64(0);
                // On the first row for an event, the new list is stored in the dictionary and the
                // local variable at the same time.
                if (!eventLinks.TryGetValue(eventId, out var list)) eventLinks[eventId] = list = [];
                list.Add((r.GetInt64(1), NullableId(r, 2)));
                return [];
            });

        var events = Rows(conn,
            @"SELECT Id, ClientId, COALESCE(Title,''), COALESCE(EventDate,''), COALESCE(EventTime,''), COALESCE(EndTime,''),
                     COALESCE(AllDay,0), COALESCE(Category,''), COALESCE(Location,''), COALESCE(Repeat,''), COALESCE(Note,'')
              FROM Events ORDER BY EventDate, EventTime, Id",
            r =>
            {
                long eventId = r.GetInt64(0);
                // An event with no link rows gets a fresh empty list that is not stored back into
                // eventLinks.
                var links = eventLinks.TryGetValue(eventId, out var l) ? l : [];
                long? clientId = NullableId(r, 1);
                // Udalosť bez zoznamu v EventClients má klienta iba v jedinom stĺpci.
                if (links.Count == 0 && clientId is not null) links = [(clientId.Value, null)];
                // "Spisy" lists only links that have a case file, so its entries need not line up
                // with "Klienti": links (5, null) and (7, 12) give two client names but one case
                // file name.
                return [Id(r, 0), r.GetString(3), r.GetString(4), r.GetString(5),
                        YesNo(r.GetInt64(6)), r.GetString(2), r.GetString(7), r.GetString(8),
                        r.GetString(9), r.GetString(10),
                        string.Join(" | ", links.Select(x => NameOf(clientNames, x.ClientId))),
                        string.Join(" | ", links.Where(x => x.SubCategoryId is not null).Select(x => NameOf(spisNames, x.SubCategoryId)))];
            });
        AddCsv(zip, EventsFile, ["Id", "Dátum", "Čas od", "Čas do", "Celý deň", "Názov", "Kategória", "Miesto",
            "Opakovanie", "Poznámka", "Klienti", "Spisy"], events);

        // ---- Faktúry, ich položky a eFaktúry ----------------------------------
        var invoiceRows = new List<string[]>();
        // The invoice pass fills these lists and writes XML entries as side effects, because one
        // invoice yields one invoice row, any number of line rows and possibly one XML file.
        var lineRows = new List<string[]>();
        int xmlCount = 0;
        // An entry name already in the set is not written again and not counted in xmlCount.
        var usedXmlNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The XML entries are created during this pass, so in the archive they come before
        // faktury.csv and faktury_polozky.csv.
        Rows(conn,
            @"SELECT Id, ClientId, COALESCE(InvoiceNumber,''), COALESCE(Amount,0), COALESCE(IssueDate,''), COALESCE(DueDate,''),
                     COALESCE(IsPaid,0), COALESCE(Vs,''), COALESCE(Note,''), COALESCE(CreatedAt,''), COALESCE(Payload,''),
                     COALESCE(EInvoiceXml,''), COALESCE(EInvoiceStatus,'')
              FROM Invoices ORDER BY Id",
            r =>
            {
                long invoiceId = r.GetInt64(0);
                long? clientId = NullableId(r, 1);

                // Jeden poškodený Payload nesmie zhodiť celý export; bez neho vyjde
                // riadok z vlastných stĺpcov.
                IxriRa.Core.EInvoice.InvoiceDto? dto = null;
                string payload = r.GetString(10);
                // Payloads that are blank or only one character long after trimming are not
                // parsed, and dto stays null.
                if (payload.Trim().Length > 1)
                {
                    // Only JsonException is caught here; any other exception from FromJson ends
                    // the whole export.
                    try { dto = IxriRa.Core.EInvoice.InvoiceDto.FromJson(payload); }
                    catch (System.Text.Json.JsonException) { /* poškodený Payload — vyplní sa iba to podstatné */ }
                }

                // The stored column comes first and the parsed payload only fills a blank: column
                // "" with payload number "FV-7" gives "FV-7".
                string number = FirstNonBlank(r.GetString(2), dto?.Meta.Number);
                // The order is reversed here: the payload's client name comes first, and the name
                // from klienti is used only when that is blank.
                string clientName = FirstNonBlank(dto?.Client.BestName, NameOf(clientNames, clientId));
                // Either source is enough to mark the invoice paid; the column must equal exactly
                // 1 to count.
                bool isPaid = r.GetInt64(6) == 1 || dto?.IsPaid == true;
                // A blank or missing payload currency is exported as EUR.
                string currency = FirstNonBlank(dto?.Meta.Currency, "EUR");

                // The amount comes from the Amount column and is not recomputed from the items;
                // "Platiteľ DPH" stays blank without a payload instead of showing "nie".
                invoiceRows.Add([
                    invoiceId.ToString(CultureInfo.InvariantCulture),                                                  // "Id"
                    number,                                                                                             // "Číslo faktúry"
                    IdOrBlank(clientId),                                                                                // "Klient Id"
                    clientName,                                                                                         // "Odberateľ"
                    dto?.Client.Ico ?? "",                                                                              // "IČO odberateľa"
                    dto?.Client.Dic ?? "",                                                                              // "DIČ odberateľa"
                    dto?.Client.IcDph ?? "",                                                                            // "IČ DPH odberateľa"
                    FirstNonBlank(r.GetString(4), dto?.Meta.DateIssued),                                                // "Dátum vystavenia"
                    dto?.Meta.DateDelivery ?? "",                                                                       // "Dátum dodania"
                    FirstNonBlank(r.GetString(5), dto?.Meta.DateDue),                                                   // "Dátum splatnosti"
                    Money(r.GetDouble(3)),                                                                              // "Suma"
                    currency,                                                                                           // "Mena"
                    YesNo(isPaid ? 1 : 0),                                                                              // "Uhradená"
                    FirstNonBlank(r.GetString(7), dto?.Meta.Vs),                                                        // "Variabilný symbol"
                    dto == null ? "" : YesNo(dto.IsVatPayer ? 1 : 0),                                                   // "Platiteľ DPH"
                    r.GetString(12),                                                                                    // "Stav eFaktúry"
                    r.GetString(8),                                                                                     // "Poznámka"
                    r.GetString(9),                                                                                     // "Vytvorené"
                ]);

                // Položky faktúr v samostatnom súbore s kľúčom "Faktúra Id" → kontingenčná tabuľka
                if (dto != null)
                    for (int i = 0; i < dto.Items.Count; i++)
                    {
                        var it = dto.Items[i];
                        // The line total is Quantity × UnitPrice rounded to two places away from
                        // zero: 2.5 × 0.25 = 0.625 becomes "0,63", and quantity 2.5 is written as
                        // "2,5".
                        lineRows.Add([
                            invoiceId.ToString(CultureInfo.InvariantCulture), number, (i + 1).ToString(CultureInfo.InvariantCulture),
                            it.Category ?? "", it.Description ?? "", Number(it.Quantity), it.UnitCode ?? "",
                            Money(it.UnitPrice), it.DphRate is null ? "" : Number(it.DphRate.Value),
                            Money(Math.Round(it.Quantity * it.UnitPrice, 2, MidpointRounding.AwayFromZero)),
                        ]);
                    }

                // The XML string is written exactly as stored; blank values produce no file.
                var xml = r.GetString(11);
                if (xml.Trim().Length > 0)
                {
                    // The Id keeps invoices apart even when their numbers sanitize to the same
                    // text: number "FV 2/7" with Id 15 gives "efaktury/eFaktura_FV_2_7_15.xml".
                    var name = $"{EInvoiceFolder}eFaktura_{SafeName(number)}_{invoiceId}.xml";
                    if (usedXmlNames.Add(name))
                    {
                        // using var ends at the close of this if block, so the entry stream is
                        // closed before the next entry is created; a zip in Create mode allows
                        // only one open entry at a time.
                        using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                        // The XML is written as UTF-8 without a BOM, unlike the CSV files and the
                        // readme.
                        var bytes = new UTF8Encoding(false).GetBytes(xml);
                        entry.Write(bytes, 0, bytes.Length);
                        xmlCount++;
                    }
                }
                // Returning an empty array keeps Rows from collecting anything for this pass.
                return [];
            });

        // Both invoice files are written only after the pass, once invoiceRows and lineRows are
        // complete.
        AddCsv(zip, InvoicesFile, ["Id", "Číslo faktúry", "Klient Id", "Odberateľ", "IČO odberateľa", "DIČ odberateľa",
            "IČ DPH odberateľa", "Dátum vystavenia", "Dátum dodania", "Dátum splatnosti", "Suma", "Mena",
            "Uhradená", "Variabilný symbol", "Platiteľ DPH", "Stav eFaktúry", "Poznámka", "Vytvorené"], invoiceRows);
        AddCsv(zip, InvoiceLinesFile, ["Faktúra Id", "Číslo faktúry", "Poradie", "Kategória", "Popis",
            "Množstvo", "Jednotka", "Jednotková cena", "Sadzba DPH (%)", "Suma bez DPH"], lineRows);

        // ---- Časové záznamy ---------------------------------------------------
        var timeEntries = Rows(conn,
            @"SELECT Id, ClientId, SubCategoryId, COALESCE(Description,''), COALESCE(StartedAt,''), COALESCE(DurationMinutes,0),
                     COALESCE(HourlyRate,0), COALESCE(Responsible,''), COALESCE(Billed,0), InvoiceId, COALESCE(CreatedAt,'')
              FROM TimeEntries ORDER BY StartedAt, Id",
            r =>
            {
                long? clientId = NullableId(r, 1);
                long? spisId = NullableId(r, 2);
                // Duration is written as whole minutes, the hourly rate through Money, and a null
                // or 0 InvoiceId as a blank cell.
                return [Id(r, 0), IdOrBlank(clientId), NameOf(clientNames, clientId), IdOrBlank(spisId),
                        NameOf(spisNames, spisId), r.GetString(3), r.GetString(4),
                        r.GetInt64(5).ToString(CultureInfo.InvariantCulture), Money(r.GetDouble(6)),
                        r.GetString(7), YesNo(r.GetInt64(8)), IdOrBlank(NullableId(r, 9)), r.GetString(10)];
            });
        AddCsv(zip, TimeEntriesFile, ["Id", "Klient Id", "Klient", "Spis Id", "Spis", "Popis", "Začiatok",
            "Trvanie (min)", "Hodinová sadzba", "Zodpovedný", "Vyfakturované", "Faktúra Id", "Vytvorené"], timeEntries);

        // ---- Dokumenty: iba metadáta a cesta ------------------------------------
        // Obsahy súborov NIE; export zapíše iba ich úplnú cestu, aby sa dali nájsť.
        var documents = Rows(conn,
            @"SELECT Id, COALESCE(FileName,''), COALESCE(FilePath,''), ClientId, SubCategoryId, COALESCE(Category,''),
                     COALESCE(IsTemplate,0), COALESCE(LastModified,'')
              FROM Documents ORDER BY FilePath",
            r =>
            {
                long? clientId = NullableId(r, 3);
                long? spisId = NullableId(r, 4);
                // Only the stored path and metadata are exported, ordered by FilePath; file
                // contents are never read here.
                return [Id(r, 0), r.GetString(1), r.GetString(2), IdOrBlank(clientId), NameOf(clientNames, clientId),
                        IdOrBlank(spisId), NameOf(spisNames, spisId), r.GetString(5), YesNo(r.GetInt64(6)), r.GetString(7)];
            });
        AddCsv(zip, DocumentsFile, ["Id", "Názov súboru", "Cesta", "Klient Id", "Klient", "Spis Id", "Spis",
            "Kategória", "Vzor", "Naposledy zmenené"], documents);

        // Invoices counts every invoice row, while EInvoiceXmls counts only the XML files actually
        // written.
        var summary = new Summary(clients.Count, spisy.Count, tasks.Count, events.Count, invoiceRows.Count,
            lineRows.Count, timeEntries.Count, documents.Count, xmlCount);

        // The readme is written last because it prints the counts; the block closes its entry
        // before Write returns and the archive is finalized.
        using (var entry = zip.CreateEntry(ReadmeFile, CompressionLevel.Optimal).Open())
        {
            // The BOM is prepended by hand because GetBytes does not emit the preamble and no
            // StreamWriter is used for this entry.
            var bytes = Utf8Bom.GetPreamble().Concat(Utf8Bom.GetBytes(Readme(summary, now, appVersion))).ToArray();
            entry.Write(bytes, 0, bytes.Length);
        }

        return summary;
    }

    /// <summary>
    /// Builds the readme text with CRLF line endings, the file counts from the Summary and the
    /// export time.
    /// </summary>
    private static string Readme(Summary s, DateTimeOffset now, string appVersion)
    {
        var sb = new StringBuilder();
        const string nl = "\r\n";
        // Each call appends one line and CRLF; a call with no argument adds a blank line.
        void L(string line = "") => sb.Append(line).Append(nl);

        L("DynamicAdvocate — export všetkých dát kancelárie");
        L("=================================================");
        L();
        // The time is shown in the local time zone of the machine that runs the export.
        L($"Vytvorené: {now.ToLocalTime():dd.MM.yyyy HH:mm}   (verzia programu {appVersion})");
        L();
        L("Tento archív obsahuje všetky záznamy, ktoré ste v programe DynamicAdvocate viedli,");
        L("v bežných súboroch CSV. Otvoríte ich v Exceli, LibreOffice alebo v ľubovoľnom inom");
        L("programe — DynamicAdvocate na to nepotrebujete.");
        L();
        L("FORMÁT SÚBOROV CSV");
        L("------------------");
        L("- kódovanie UTF-8 (so značkou BOM, aby Excel správne zobrazil diakritiku),");
        L("- oddeľovač stĺpcov je bodkočiarka (;), ako ju používa slovenský Excel,");
        L("- desatinné čísla majú desatinnú čiarku (12,50),");
        L("- dátumy sú vo formáte RRRR-MM-DD (prípadne s časom), presne tak, ako sú uložené,");
        L("- prvý riadok každého súboru obsahuje názvy stĺpcov,");
        L("- áno/nie hodnoty sú zapísané ako \"áno\" a \"nie\",");
        L("- stĺpce \"... Id\" sú interné čísla záznamov; podľa nich sa súbory dajú navzájom");
        L("  prepojiť (napr. \"Klient Id\" v súbore ulohy.csv = \"Id\" v súbore klienti.csv).");
        L();
        L("SÚBORY");
        L("------");
        // Each section heading uses the same constant as the entry name, followed by the matching
        // Summary count.
        L($"{ClientsFile} (záznamy: {s.Clients})");
        L("    Zoznam klientov: meno, telefón, e-mail, stav a dátum vytvorenia.");
        L("    Tento súbor sa dá priamo načítať späť cez Agenda → Import klientov");
        L("    v DynamicAdvocate — stĺpce sa rozpoznajú automaticky.");
        L();
        L($"{SpisyFile} (záznamy: {s.Spisy})");
        L("    Spisy (veci) klientov: názov, spisová značka, súd, protistrana, stav,");
        L("    zodpovedný advokát, údaje o zástupcovi protistrany a dátum uzavretia.");
        L();
        L($"{TasksFile} (záznamy: {s.Tasks})");
        L("    Úlohy: názov, popis, termín, či je hotová/urgentná, priorita (0 = bežná,");
        L("    vyššie číslo = vyššia priorita), zodpovedná osoba, klient a spis.");
        L();
        L($"{EventsFile} (záznamy: {s.Events})");
        L("    Udalosti z kalendára: dátum, čas, miesto, opakovanie, poznámka. Ak sa udalosť");
        L("    týka viacerých klientov, sú v stĺpci \"Klienti\" oddelení znakom |.");
        L();
        L($"{InvoicesFile} (záznamy: {s.Invoices})");
        L("    Faktúry: číslo, odberateľ, dátumy, suma, mena, či je uhradená, variabilný");
        L("    symbol a stav eFaktúry.");
        L();
        L($"{InvoiceLinesFile} (záznamy: {s.InvoiceLines})");
        L("    Položky faktúr: ku ktorej faktúre patria (\"Faktúra Id\"), popis, množstvo,");
        L("    jednotková cena, sadzba DPH a suma bez DPH. Prechodné položky nepodliehajú DPH.");
        L();
        L($"{TimeEntriesFile} (záznamy: {s.TimeEntries})");
        L("    Zaznamenaný čas: klient, spis, popis práce, začiatok, trvanie v minútach,");
        L("    hodinová sadzba a či bol čas už vyfakturovaný (a ktorou faktúrou).");
        L();
        L($"{DocumentsFile} (záznamy: {s.Documents})");
        L("    Zoznam dokumentov z archívu: názov súboru, úplná cesta na disku, klient a spis,");
        L("    pod ktorý je dokument zaradený, kategória a či ide o vzor.");
        L("    POZOR: samotné dokumenty (PDF, Word…) v tomto archíve NIE SÚ — zostávajú tam,");
        L("    kde boli vždy, vo vašom priečinku s dokumentmi (stĺpec \"Cesta\"). DynamicAdvocate");
        L("    ich nikdy nepresúva ani nemaže.");
        L();
        L($"{EInvoiceFolder} (súbory: {s.EInvoiceXmls})");
        L("    Uložené eFaktúry vo formáte XML (Peppol BIS Billing 3.0), jedna na faktúru,");
        L("    pre faktúry, ku ktorým bola eFaktúra vytvorená. Názov súboru obsahuje číslo");
        L("    faktúry a jej Id.");
        L();
        L("ČO V ARCHÍVE NIE JE");
        L("-------------------");
        L("- heslá, prihlasovacie a licenčné kódy, kľúče a iné prístupové údaje,");
        L("- nastavenia programu,");
        L("- samotné súbory dokumentov (pozri vyššie).");
        L("Na úplné obnovenie programu (vrátane nastavení a používateľov) slúži záloha");
        L("v Nastavenia → Záloha; tento export je určený na čítanie a prenos dát.");
        L();
        L("Otázky: info@support.example");
        return sb.ToString();
    }

    // ---- pomôcky --------------------------------------------------------------

    private static List<string[]> Rows(SqliteConnection conn, string sql, Func<SqliteDataReader, string[]> map)
    {
        // Executes the query, calls map once per row while the reader is open, and returns the
        // rows that were kept; the command and reader are disposed on exit.
        var result = new List<string[]>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var row = map(r);
            // Zero-length arrays are dropped, which lets the side-effect passes return an empty
            // array and add no rows.
            if (row.Length > 0) result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Writes the header and then every row as one CSV entry; the header is written even when there
    /// are no rows.
    /// </summary>
    private static void AddCsv(ZipArchive zip, string name, string[] header, List<string[]> rows)
    {
        // The writer is disposed before the entry stream, so its buffered text is flushed into the
        // entry before the entry closes.
        using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var writer = new StreamWriter(entry, Utf8Bom);
        // CRLF is set explicitly so the files do not depend on the platform's default line ending.
        writer.NewLine = "\r\n";
        writer.WriteLine(CsvLine(header));
        foreach (var row in rows) writer.WriteLine(CsvLine(row));
    }

    /// <summary>Jeden riadok CSV.</summary>
    public static string CsvLine(IEnumerable<string> fields)
        => string.Join(Delim, fields.Select(CsvField));

    // Pole sa ohradí len keď treba (oddeľovač, úvodzovky, koniec riadka alebo
    // medzera na okraji), zvyšok nechá tak.
    private static string CsvField(string? v)
    {
        // A null field is written as an empty cell.
        v ??= "";
        // A field is quoted if it contains the delimiter, a quote or a line break, or if it starts
        // or ends with whitespace: "a;b" and " Bratislava" are quoted, while "abc" is not.
        bool quote = v.IndexOfAny([Delim, '"', '\r', '\n']) >= 0
                  || (v.Length > 0 && (char.IsWhiteSpace(v[0]) || char.IsWhiteSpace(v[^1])));
        // Inner quotes are doubled inside the surrounding quotes, so 5" becomes "5""".
        return quote ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }

    /// <summary>
    /// Invariant formatting writes the Id as plain digits with no group separators.
    /// </summary>
    private static string Id(SqliteDataReader r, int i) => r.GetInt64(i).ToString(CultureInfo.InvariantCulture);

    private static long? NullableId(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);

    /// <summary>
    /// A 0 Id is treated the same as null and gives an empty cell.
    /// </summary>
    private static string IdOrBlank(long? id) => id is null or 0 ? "" : id.Value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A null Id or an Id missing from the dictionary gives an empty name instead of an error.
    /// </summary>
    private static string NameOf(Dictionary<long, string> names, long? id)
        => id is not null && names.TryGetValue(id.Value, out var n) ? n : "";

    /// <summary>
    /// Any nonzero value counts as yes, so 2 or -1 also give "áno".
    /// </summary>
    private static string YesNo(long v) => v == 0 ? "nie" : "áno";

    /// <summary>
    /// Returns the first value that is not null or whitespace, unchanged and untrimmed; if all are
    /// blank, the result is "".
    /// </summary>
    private static string FirstNonBlank(params string?[] vals)
        => vals.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Always two decimals with a comma and no thousands separator: 79.9 gives "79,90" and -1.5
    /// gives "-1,50".
    /// </summary>
    private static string Money(double v) => v.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 21.0 gives "21" and 1.25 gives "1,25".
    /// </summary>
    private static string Number(double v) => v.ToString("0.####", CultureInfo.InvariantCulture).Replace('.', ',');

    // Číslo faktúry do názvu súboru: iba písmená, číslice, '-' a '_'.
    private static string SafeName(string number)
    {
        // Any character other than a Unicode letter, a digit, '-' or '_' becomes '_': "FV 2/7"
        // gives "FV_2_7", while diacritics are kept.
        var sb = new StringBuilder(number.Length);
        foreach (var c in number) sb.Append(char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_');
        // An empty invoice number gives a fixed placeholder, so the file name never has an empty
        // part.
        return sb.Length == 0 ? "bez_cisla" : sb.ToString();
    }

    /// <summary>
    /// Counts returned by Write and printed in the readme, one for each CSV file plus the number of
    /// XML files written.
    /// </summary>
    public sealed record Summary(int Clients, int Spisy, int Tasks, int Events,
        int Invoices, int InvoiceLines, int TimeEntries, int Documents, int EInvoiceXmls);
}
