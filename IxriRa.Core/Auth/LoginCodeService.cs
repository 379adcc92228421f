namespace IxriRa.Core.Auth;

/// <summary>
/// A firm's login code as typed by a person ("  firma-test 01 ", en dash from a copied e-mail...)
/// brought to one form.
///
/// - <see cref="Canonicalise"/>: surrounding and inner white space removed, dash look-alikes turned
///   into '-' — the form sent to the admin server and kept in <c>LocalDeviceToken.LoginCode</c>
///   (compared ignoring case).
/// - <see cref="CanonicaliseForLocalDb"/>: the same, upper-cased — the form stored in
///   <c>Companies.LoginCode</c>, where SQLite compares exactly.
/// </summary>
public static class LoginCodeService
{
    public static string Canonicalise(string code)
    {
        // Null also gives "".
        if (string.IsNullOrEmpty(code)) return "";
        var sb = new System.Text.StringBuilder(code.Length);
        foreach (char c in code)
        {
            // Inner white space is removed too: "firma test 01" becomes "firmatest01".
            if (char.IsWhiteSpace(c)) continue;
            // Hyphen, non-breaking hyphen, figure dash, en dash, em dash and minus sign all become
            // ASCII '-'.
            sb.Append(c is '\u2010' or '\u2011' or '\u2012' or '\u2013' or '\u2014' or '\u2212' ? '-' : c);
        }
        return sb.ToString();
    }

    public static string CanonicaliseForLocalDb(string code) => Canonicalise(code).ToUpperInvariant();
}
