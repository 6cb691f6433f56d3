/*
 * Builds and sends templated mail. A template embedded in the assembly is filled in with
 * variables, split into subject and body, and sent through SmtpClient with the SMTP settings read
 * at send time. The two user helpers turn a user into one recipient and then call
 * TrySendMailAsync. That method turns the SMTP, I/O, format, invalid-operation and cryptographic
 * errors it catches into a false result.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Mailing;

public static class MailTemplateNames
{
    /// <summary>
    /// Passed as ServerMail.Template and looked up as the resource
    /// MailTemplates.UserForgotPassword.txt.
    /// </summary>
    public const string UserForgotPassword = "UserForgotPassword";
}

public class ServerMailAddress
{
    public string Address { get; set; } = "";
    public string? DisplayName { get; set; }
}

public class ServerMail
{
    /// <summary>Name of a template file of MailTemplates: its first line is the subject, the rest the body; {name} and {name.Property} are replaced by the variables.</summary>
    public string Template { get; set; } = "";
    /// <summary>
    /// Each entry adds one recipient. With none, SmtpClient refuses the message and the send
    /// returns false.
    /// </summary>
    public ServerMailAddress[] To { get; set; } = [];
    /// <summary>
    /// Keys match the name part of the placeholders. A missing key or a null value is replaced by
    /// an empty string.
    /// </summary>
    public Dictionary<string, object?> Variables { get; set; } = new();
    public CancellationToken CancellationToken { get; set; }
}

public class NewPasswordUser
{
    public int Id { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}

public interface IMailService
{
    Task<bool> TrySendMailAsync(ServerMail mail);
    Task<bool> TrySendMailToUserAsync(ServerUser user, string template, object variables, CancellationToken cancellationToken);
    Task<bool> TrySendMailToOtherEmailsOfUserAsync(ServerUser user, string template, Dictionary<string, object?> variables, CancellationToken cancellationToken);
}

/// <summary>
/// Sends mail through the SMTP server of the current <see cref="SmtpSettings"/>; with no host set nothing can be sent.
/// </summary>
internal class MailService : IMailService
{
    private readonly ILogger<MailService> _logger;

    public MailService(ILogger<MailService> logger)
    {
        _logger = logger;
    }

    public async Task<bool> TrySendMailAsync(ServerMail mail)
    {
        try
        {
            // Settings are read on every send, so changed SMTP settings apply to the next mail
            // without a restart.
            var settings = await SmtpSettings.GetCurrentSmtpSettingsAsync(mail.CancellationToken).ConfigureAwait(false);
            if (string.IsNullOrEmpty(settings.Host))
            {
                _logger.LogWarning("No SMTP server is set, mail {template} is not sent.", mail.Template);
                return false;
            }

            // The resource name is built as "MailTemplates." + Template + ".txt".
            using var reader = new StreamReader(MainAssembly.Current.GetManifestResourceStream("MailTemplates." + mail.Template + ".txt")!);
            // Group 1 holds the variable name and group 2 the optional property. For example,
            // {user.Username} with Variables["user"] holding Username "ann" becomes "ann", and
            // {code} becomes Variables["code"].ToString().
            var lines = Regex.Replace(await reader.ReadToEndAsync(mail.CancellationToken).ConfigureAwait(false), @"\{(\w+)(?:\.(\w+))?\}",
                m => Format(mail.Variables.GetValueOrDefault(m.Groups[1].Value), m.Groups[2].Value)).Split('\n', 2);
            // Splits at the first newline. The subject is the text before it, and Trim drops a
            // trailing \r. The body is the rest, with leading blank lines removed. A one-line
            // template gives an empty body.
            using var message = new MailMessage { Subject = lines[0].Trim(), Body = lines.Length > 1 ? lines[1].TrimStart() : "", BodyEncoding = Encoding.UTF8 };
            // The sender is the SMTP user name when it parses as an address. Otherwise it is
            // manictime@ followed by the host.
            message.From = MailAddress.TryCreate(settings.UserName, out var from) ? from : new MailAddress("manictime@" + settings.Host);
            foreach (var to in mail.To)
            {
                message.To.Add(new MailAddress(to.Address, to.DisplayName));
            }

            // SSL is turned on by either the UseSsl flag or any Security value other than None.
            using var client = new SmtpClient(settings.Host, settings.Port) { EnableSsl = settings.UseSsl || settings.Security != ConnectionSecurity.None };
            // Credentials are set only when authentication is on and a user name exists. Otherwise
            // the client connects with no credentials set.
            if (settings.Authenticate && !string.IsNullOrEmpty(settings.UserName))
            {
                var password = Encoding.UTF8.GetString(settings.RsaProvider.Decrypt(settings.EncryptedPassword, false));
                client.Credentials = new NetworkCredential(settings.UserName, password);
            }

            await client.SendMailAsync(message, mail.CancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SmtpException or IOException or InvalidOperationException or FormatException or System.Security.Cryptography.CryptographicException)
        {
            _logger.LogError(ex, "Mail {template} could not be sent.", mail.Template);
            return false;
        }
    }

    /// <summary>
    /// A user without an e-mail address gets false without any send attempt. The public properties
    /// of the variables object become the template variables by name: new { Password = p } gives
    /// {"Password": p}.
    /// </summary>
    public Task<bool> TrySendMailToUserAsync(ServerUser user, string template, object variables, CancellationToken cancellationToken) =>
        user.Email == null
            ? Task.FromResult(false)
            : TrySendMailAsync(new ServerMail
            {
                Template = template,
                To = [new ServerMailAddress { Address = user.Email.Address, DisplayName = user.DisplayName ?? user.Username }],
                Variables = variables.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(variables)),
                CancellationToken = cancellationToken,
            });

    /// <summary>
    /// Sends only when the username parses as a mail address that differs, by exact string
    /// comparison, from the user's e-mail address. Otherwise it returns false without sending.
    /// </summary>
    public async Task<bool> TrySendMailToOtherEmailsOfUserAsync(ServerUser user, string template, Dictionary<string, object?> variables, CancellationToken cancellationToken) =>
        MailAddress.TryCreate(user.Username, out var other) && other.Address != user.Email?.Address
        && await TrySendMailAsync(new ServerMail
        {
            Template = template,
            To = [new ServerMailAddress { Address = other.Address, DisplayName = user.DisplayName ?? user.Username }],
            Variables = variables,
            CancellationToken = cancellationToken,
        }).ConfigureAwait(false);

    /// <summary>
    /// With no property, the value itself is used. Otherwise the named public property is read by
    /// reflection. A null value or an unknown property gives "".
    /// </summary>
    private static string Format(object? value, string property) =>
        (string.IsNullOrEmpty(property) ? value : value?.GetType().GetProperty(property)?.GetValue(value))?.ToString() ?? "";
}
