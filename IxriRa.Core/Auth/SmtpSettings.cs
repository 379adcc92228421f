namespace IxriRa.Core.Auth;

/// <summary>
/// The firm's outgoing mail server, as stored in AppSettings (smtp_* keys; the
/// password is kept encrypted under the "SmtpPassword" purpose and decrypted here).
/// </summary>
public sealed class SmtpSettings
{
    public bool   Enabled     { get; set; }
    public string Host        { get; set; } = "";
    /// <summary>
    /// 587 is the usual submission port; with UseSsl on, it connects with STARTTLS.
    /// </summary>
    public int    Port        { get; set; } = 587;
    public string Username    { get; set; } = "";
    /// <summary>
    /// Plain text here; only the stored copy is encrypted.
    /// </summary>
    public string Password    { get; set; } = "";
    public bool   UseSsl      { get; set; } = true;
    public string FromAddress { get; set; } = "";
    public string FromName    { get; set; } = "DynamicAdvocate";
}
