namespace IxriRa.Core;

/// <summary>
/// Čisté rozhodovanie o aktualizácii – bez súborového systému, času ani procesov;
/// tu ide len o pravidlá.
/// </summary>
public sealed record UpdateDecision(bool Apply, string Reason);

/// <summary>
/// Every clock value comes in as a parameter, so the rules can be tested with a fixed time.
/// </summary>
public static class UpdateScheduling
{
    /// <summary>Koľko dní možno aktualizáciu <b>odložiť</b>. Odpočítava sa od prvého
    /// ponúknutia verzie; po uplynutí stropu sa aktualizácia nainštaluje aj bez
    /// ďalšieho odkladu.</summary>
    public const int DeferralCeilingDays = 14;

    /// <summary>Hodina miestneho času, na ktorú sa posúvajú odložené aktualizácie:
    /// 04:00 nasledujúceho dňa.</summary>
    public const int DeferUntilLocalHour = 4;

    /// <summary>Pauza po spustení inštalátora pre tú istú verziu, aby sa pokus
    /// neopakoval v slučke. Značka má tvar „verzia|čas“; po vypršaní cooldownu
    /// sa pokus zopakuje.</summary>
    public const int LaunchAttemptCooldownHours = 6;

    /// <summary>
    /// Unknown, empty or null text falls back to OnTrayMinimise. Trimming and lower-casing make "
    /// Manual " valid, and "later-today" and "only-ask" are aliases.
    /// </summary>
    public static UpdateTiming ParseTiming(string? raw)
    {
        return (raw ?? "").Trim().ToLowerInvariant() switch
        {
            "immediate" or "later-today" => UpdateTiming.Immediate,
            "manual" or "only-ask" => UpdateTiming.Manual,
            _ => UpdateTiming.OnTrayMinimise,
        };
    }

    /// <summary>
    /// "tray" is not a listed alias, but it reaches the default branch, so it parses back to
    /// OnTrayMinimise.
    /// </summary>
    public static string TimingToString(UpdateTiming timing) => timing switch
    {
        UpdateTiming.Immediate => "immediate",
        UpdateTiming.Manual => "manual",
        _ => "tray",
    };

    /// <summary>Značka krízovej aktualizácie v poznámkach k verzii: samostatný riadok
    /// <c>[critical]</c>/<c>[mandatory]</c> alebo <c>&lt;!-- critical --&gt;</c>.
    /// Len samostatný riadok – bežná poznámka so slovom „critical" v texte nie je značka.</summary>
    private static readonly System.Text.RegularExpressions.Regex MandatoryMarker = new(
        @"^[\s\uFEFF]*(?:\[\s*(?:critical|mandatory)\s*\]|<!--\s*(?:critical|mandatory)\s*-->)[\s\uFEFF]*$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Obsahuje poznámka riadok so značkou krízovej aktualizácie?</summary>
    public static bool IsMandatory(string? notes)
    {
        // Null, empty or whitespace notes never mark an update as mandatory.
        if (string.IsNullOrWhiteSpace(notes)) return false;
        // The regex anchors ^ and $ without Multiline, so it must see one line at a time.
        foreach (var line in SplitLines(notes))
            if (MandatoryMarker.IsMatch(line)) return true;
        return false;
    }

    /// <summary>Odstráni riadky iba so značkou <c>[critical]</c>/<c>[mandatory]</c>
    /// alebo <c>&lt;!-- critical --&gt;</c>, aby sa používateľovi nezobrazovali.</summary>
    public static string StripSeverityMarkers(string? notes)
    {
        // Null becomes "" and empty stays empty.
        if (string.IsNullOrEmpty(notes)) return notes ?? "";
        var kept = SplitLines(notes).Where(l => !MandatoryMarker.IsMatch(l));
        // Line breaks come back as "\n". Empty lines left at either end by removed markers are
        // trimmed, but spaces are kept.
        return string.Join("\n", kept).Trim('\n');
    }

    /// <summary>
    /// "\r\n" is replaced before a lone '\r', so Windows, Unix and bare-CR breaks split alike and
    /// "\r\n" yields no extra empty line.
    /// </summary>
    private static string[] SplitLines(string s) => s
        .Replace("\r\n", "\n").Replace('\r', '\n')
        .Split('\n');

    /// <summary>Okamih v UTC vo formáte „o“ (round-trip), nezávisle od kultúry.</summary>
    public static string FormatInstant(DateTime instant)
        => (instant.Kind == DateTimeKind.Utc ? instant : instant.ToUniversalTime())
            .ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Časový údaj → UTC-Kind. Údaj bez zóny sa považuje za UTC, údaj so zónou
    /// sa prevedie na UTC. Neplatný alebo prázdny údaj → <c>null</c>.</summary>
    public static DateTime? ParseInstant(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!DateTime.TryParse(
                raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsed)) return null;
        return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    /// <summary>
    /// A version containing '|' splits into three parts, and LaunchAttemptBlocks then ignores the
    /// mark.
    /// </summary>
    public static string FormatLaunchAttempt(string version, DateTime whenUtc)
        => $"{version}|{FormatInstant(whenUtc)}";

    /// <summary>true, keď už existuje cooldown pre ROVNAKÚ verziu (zmena verzie
    /// ho zruší). Značka s budúcim časom nikdy neblokuje.</summary>
    public static bool LaunchAttemptBlocks(string? mark, string stagedVersion, DateTime nowUtc,
        out DateTime lastAttemptUtc)
    {
        lastAttemptUtc = default;
        if (string.IsNullOrEmpty(mark)) return false;
        var parts = mark.Split('|');
        // A malformed mark counts as no attempt, so it never blocks.
        if (parts.Length != 2) return false;
        // The version compare ignores case, and a different staged version cancels the cooldown.
        if (!string.Equals(parts[0], stagedVersion, StringComparison.OrdinalIgnoreCase)) return false;
        if (ParseInstant(parts[1]) is not { } attemptUtc) return false;
        lastAttemptUtc = attemptUtc;
        var age = nowUtc - attemptUtc;
        // This blocks only for 0 ≤ age < 6 h. An attempt at 10:00 blocks until just before 16:00
        // and frees at 16:00. A mark dated in the future does not block.
        return age >= TimeSpan.Zero
               && age < TimeSpan.FromHours(LaunchAttemptCooldownHours);
    }

    /// <summary>Nasledujúci deň o <see cref="DeferUntilLocalHour"/> hod. miestneho času
    /// používateľa. Výsledok je v UTC.</summary>
    public static DateTime DeferUntilUtc(DateTimeOffset localNow)
    {
        // The offset of localNow is reused for tomorrow. At 23:30 on the 5th at +02:00 this gives
        // 04:00 on the 6th, which is 02:00 UTC; an offset change overnight is not taken into
        // account.
        var nextDay = localNow.Date.AddDays(1);
        return new DateTimeOffset(nextDay.AddHours(DeferUntilLocalHour), localNow.Offset)
            .UtcDateTime;
    }

    /// <summary>Posledný moment odkladu pre verziu, ktorá bola v <paramref name="firstOfferedUtc"/>
    /// prvýkrát ponúknutá.</summary>
    public static DateTime DeadlineUtc(DateTime firstOfferedUtc)
        => firstOfferedUtc.AddDays(DeferralCeilingDays);

    /// <summary>Strop odkladu uplynul? <c>null</c> = verzia ešte nebola ponúknutá.</summary>
    public static bool CeilingReached(DateTime? firstOfferedUtc, DateTime nowUtc)
        => firstOfferedUtc is { } offered && nowUtc >= DeadlineUtc(offered);

    /// <summary>
    /// With null neither applies. At exactly the due time the deferral is due but not active, so
    /// the two never overlap.
    /// </summary>
    public static bool DeferralActive(DateTime? deferredUntilUtc, DateTime nowUtc)
        => deferredUntilUtc is { } due && nowUtc < due;

    public static bool DeferralDue(DateTime? deferredUntilUtc, DateTime nowUtc)
        => deferredUntilUtc is { } due && nowUtc >= due;

    /// <summary>
    /// Hlavný výber:
    /// <list type="bullet">
    /// <item>nepripravená verzia (nie <c>staged</c>) sa <b>nikdy</b> neinštaluje;</item>
    /// <item>pri prekážkach (blockers) sa neinštaluje;</item>
    /// <item>na výslovnú žiadosť používateľa sa inštaluje hneď, aj cez odklad;</item>
    /// <item>krízová verzia alebo uplynutý strop obchádza odklad;</item>
    /// <item>inak rozhoduje spúšťač a nastavený režim.</item>
    /// </list>
    /// </summary>
    public static UpdateDecision Decide(
        UpdateTrigger trigger, UpdateTiming timing,
        bool staged, bool mandatory, bool ceilingReached,
        DateTime? deferredUntilUtc, DateTime nowUtc,
        IReadOnlyCollection<string> blockers)
    {
        // Nikdy neinštalovať verziu, ktorá ešte nie je pripravená.
        if (!staged) return new(false, "not-staged");
        // Blockers are named in the reason, e.g. "busy:a,b". They stop even a user request or a
        // mandatory update.
        if (blockers.Count > 0) return new(false, "busy:" + string.Join(",", blockers));
        // Na výslovnú žiadosť používateľa sa pripravená verzia inštaluje hneď.
        if (trigger == UpdateTrigger.User) return new(true, "user");

        // Forced skips the deferral and the Manual preference, but not the blockers or the Staged
        // trigger's timing check.
        bool forced = mandatory || ceilingReached;

        if (!forced && DeferralActive(deferredUntilUtc, nowUtc))
            return new(false, "deferred");

        switch (trigger)
        {
            case UpdateTrigger.TrayMinimise:
                // Manual holds back a tray install only when it is not forced.
                return timing == UpdateTiming.Manual && !forced
                    ? new UpdateDecision(false, "tray:manual-preference")
                    : new UpdateDecision(true, forced ? "tray:forced" : "tray");
            // A deferral that has passed installs at launch whatever the timing, even Manual.
            case UpdateTrigger.Launch:
                // Po uplynutí odkladu sa inštaluje pri spustení.
                if (DeferralDue(deferredUntilUtc, nowUtc))
                    return new UpdateDecision(true, "launch:deferral-due");
                return forced
                    ? new UpdateDecision(true, "launch:forced")
                    : new UpdateDecision(false, "launch:no-deferral");
            // A forced update does not install here unless the timing is Immediate; it waits for
            // the tray or a launch.
            case UpdateTrigger.Staged:
                // Hneď po stiahnutí len v okamžitom režime.
                return timing == UpdateTiming.Immediate
                    ? new UpdateDecision(true, "staged:immediate")
                    : new UpdateDecision(false, "staged:waiting");
            // A trigger not handled here never installs.
            default:
                return new UpdateDecision(false, "unknown-trigger");
        }
    }

    /// <summary>Odložiť možno iba nekrízovú verziu pred uplynutím stropu.</summary>
    public static bool CanDefer(bool mandatory, bool ceilingReached)
        => !mandatory && !ceilingReached;
}
