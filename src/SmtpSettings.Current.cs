using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Context;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Shared.AppSettings;

internal partial class SmtpSettings
{
    public string PasswordResetTemplate => MailTemplateNames.UserForgotPassword;

    public string PasswordResetDefaultTemplate => "PasswordResetDefault";

    /// <summary>The SMTP settings saved as XML under "smtpSettings" in the server settings; defaults when none are saved.</summary>
    public static Task<SmtpSettings> GetCurrentSmtpSettingsAsync(CancellationToken cancellationToken)
    {
        var settings = new SmtpSettings();
        var xml = Session.Current.GetResolver<GlobalAppSettings>().GetSnapshot().Get<string>("smtpSettings");
        if (!string.IsNullOrEmpty(xml))
        {
            settings.LoadFromString(xml);
        }

        return Task.FromResult(settings);
    }
}
