using System.Text.RegularExpressions;

namespace IxriRa.Core;

/// <summary>
/// Backup copies are named by the local time they were made, not by a running counter.
///
/// The same timestamp is the ordering key used when pruning, so it has to be unambiguous to read back. A name that
/// does not match the convention is not part of the history and is never counted toward retention.
/// </summary>
public static class BackupCopyNaming
{
    public const string Prefix = "DrareNex_kopia_";
    public const string PartSuffix = ".part";

    /// <summary>
    /// The stamp is fixed width, yyyyMMdd_HHmmss, with invariant digits, so sorting names orders
    /// them by time.
    /// </summary>
    public static string FileNameFor(DateTime localTime) =>
        Prefix + localTime.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + BackupCrypto.FileExtension;

    public static DateTime? TryParse(string? fileName) => Parse(Final, fileName);

    /// <summary>True for a finished copy this feature wrote.</summary>
    public static bool IsOurs(string? fileName) => Final.IsMatch(fileName ?? "");

    /// <summary>True for a copy of ours still being written (or left behind by a crash).</summary>
    public static bool IsOurPartial(string? fileName) => Partial.IsMatch(fileName ?? "");

    /// <summary>
    /// The pattern alone is not enough. A name with, say, month 13 matches the regex but yields
    /// null here.
    /// </summary>
    private static DateTime? Parse(Regex rx, string? fileName)
    {
        var m = rx.Match(fileName ?? "");
        if (!m.Success) return null;
        return DateTime.TryParseExact(
            m.Groups[1].Value + m.Groups[2].Value, "yyyyMMddHHmmss",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)
            ? t : null;
    }

    /// <summary>
    /// IgnoreCase lets a name whose letters a file system or sync tool changed in case still count
    /// as ours.
    /// </summary>
    private static readonly Regex Final = new(
        $@"^{Regex.Escape(Prefix)}(\d{{8}})_(\d{{6}})\.dsbackup$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Partial = new(
        $@"^{Regex.Escape(Prefix)}(\d{{8}})_(\d{{6}})\.dsbackup\.part$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
