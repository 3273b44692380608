using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Lornevex.Library.AutoUpdater;

namespace Lornevex.Library.Utility;

/// <summary>
/// Sends mail through an SMTP server named by a URL: <c>smtp://host[:port]</c>, or <c>smtps://host[:port]</c>
/// for a connection that is encrypted from the start.
/// </summary>
public class MailService(string url, string? username, string? password)
{
    /// <summary>
    /// Sends one message to the recipients.
    /// </summary>
    /// <param name="format">The text subtype of the body, such as <c>html</c> or <c>plain</c>.</param>
    public void SendMessage(IEnumerable<string> recipients, string body, string subject, string format)
    {
        var uri = new Uri(url);
        var secure = uri.Scheme.Equals("smtps", StringComparison.OrdinalIgnoreCase);

        var message = new MimeMessage();
        // The sender is the login when it is an address, else the program at the server's host.
        message.From.Add(MailboxAddress.Parse(username?.Contains('@') == true ? username : $"{AutoUpdateSettings.AppName.ToLowerInvariant()}@{uri.Host}"));
        foreach (var recipient in recipients)
            message.To.Add(MailboxAddress.Parse(recipient));
        message.Subject = subject;
        message.Body = new TextPart(format) { Text = body };

        using var client = new SmtpClient();
        client.Connect(uri.Host, uri.Port > 0 ? uri.Port : secure ? 465 : 25,
            secure ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
        if (!string.IsNullOrEmpty(username))
            client.Authenticate(username, password ?? string.Empty);
        client.Send(message);
        client.Disconnect(true);
    }
}
