using MailKit.Net.Smtp;
using MailKit.Security;

namespace IxriRa.Core.Auth;

/// <summary>
/// Talks to the configured SMTP server (MailKit). The connection test connects,
/// secures the channel as configured (port 465 = TLS on connect, otherwise STARTTLS
/// when SSL is on) and signs in when a username is set.
/// </summary>
public sealed class SmtpService
{
    private readonly SmtpSettings _settings;

    public SmtpService(SmtpSettings settings) => _settings = settings;

    /// <summary>(true, null) when the server accepted the connection and the sign-in; otherwise (false, reason).</summary>
    public async Task<(bool Ok, string? Error)> TestConnectionAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_settings.Host))
            return (false, "SMTP server is not configured.");

        // With UseSsl off the connection is plain on any port, 465 included. With it on, 465 uses
        // TLS from the first byte and any other port upgrades with STARTTLS.
        var security = !_settings.UseSsl ? SecureSocketOptions.None
                     : _settings.Port == 465 ? SecureSocketOptions.SslOnConnect
                     : SecureSocketOptions.StartTls;
        // Milliseconds: 15 s per operation.
        using var client = new SmtpClient { Timeout = 15000 };
        try
        {
            await client.ConnectAsync(_settings.Host, _settings.Port, security, ct);
            // An empty username skips sign-in, so the test passes on connect alone.
            if (!string.IsNullOrEmpty(_settings.Username))
                await client.AuthenticateAsync(_settings.Username, _settings.Password, ct);
            // true sends QUIT before closing.
            await client.DisconnectAsync(true, ct);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
