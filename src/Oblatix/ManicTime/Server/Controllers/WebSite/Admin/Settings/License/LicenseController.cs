/*
 * Serves the admin license settings page under ui-api/license, letting a user with EditSettings
 * permission read the stored license, validate a candidate name and key, and save a license or
 * switch back to trial. Reads go through LicenseStatusLoader, checks go through
 * LicenseDataProvider, and saves go through LicenseWriter. Get and Check answer unauthorized
 * callers with an empty result, while Post throws through AssertAuthorized. LicenseCheckResult
 * carries the outcome of a check back to the client.
 */
using System.ComponentModel;
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
    /// <summary>
    /// Shared preset results whose ErrorMessage holds a fixed code string that the client compares
    /// against, with both other fields null; Null has every field null and is returned to
    /// unauthorized callers.
    /// </summary>
    public static LicenseCheckResult Null = new(null, null, null);
    public static LicenseCheckResult InvalidLicenseKey = new("Invalid", null, null);
    public static LicenseCheckResult Expired = new("Expired", null, null);
    public static LicenseCheckResult SHA1NotSupported = new("SHA1NotSupported", null, null);

    public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
    {
        ErrorMessage = errorMessage;
        FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
        Quantity = quantity;
    }

    public string? ErrorMessage { get; }
    public DateTime? FreeUpgradeExpirationDate { get; }
    public int? Quantity { get; }
}

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly LicenseDataProvider _licenseDataProvider;
    private readonly LicenseStatusLoader _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// The three license services are resolved from the provider when the controller is built, so
    /// each must be registered or construction throws.
    /// </summary>
    public LicenseController(
        IServiceProvider serviceProvider,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusLoader>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        // Without EditSettings permission the endpoint returns null instead of an error.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings)) return null;

        var license = _licenseReader.GetLicenseStatus();
        if (license == null) return null;

        // A provider Kind left at its default value is treated as trial, so only the seat count is
        // reported.
        if (license.Provider.Kind == default)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.Options.Seats
            };
        }

        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.Provider.LicenseId,
            LicenseKey = license.Provider.LicenseSecret,
            FreeUpgradeExpirationDate = license.Options.ExpiresOn?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Options.Seats,
            LicenseKeyHash = license.Options.CustomerName
        };
    }

    [Authorize]
    [HttpGet("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        // Unlike Post, an unauthorized check does not throw; it returns a result with every field
        // null.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings)) return LicenseCheckResult.Null;

        try
        {
            // Both inputs are trimmed before lookup, and a null input is passed on as null.
            var license = _licenseDataProvider.GetLicense(licenseName?.Trim(), licenseKey?.Trim());
            // A null license maps to Invalid and an IsActive value of true maps to Expired; any
            // other license yields a result with no error, its day-start expiry date and its seat
            // count.
            return license == null
                ? LicenseCheckResult.InvalidLicenseKey
                : license.IsActive
                    ? LicenseCheckResult.Expired
                    : new LicenseCheckResult(
                        null,
                        license.ExpiresOn?.ToDateTime(TimeOnly.MinValue),
                        license.Seats);
        }
        catch (SHA1EncryptionNotSupportedException)
        {
            // This exception is turned into its own code so the client can show a specific message
            // instead of a generic failure.
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        LicenseKey license;
        switch (viewModel.LicenseType)
        {
            case "license":
                // The null-forgiving operators mean nothing here checks that the name and key were
                // sent when the type is license.
                license = LicenseKey.Create(viewModel.LicenseName!, viewModel.LicenseKey!);
                break;
            case "trial":
                license = LicenseKey.None;
                break;
            default:
                // A null or unrecognised LicenseType ends the request without writing anything and
                // without reporting an error.
                return;
        }

        await _licenseWriter.WriteLicenseAsync(license, cancellationToken).ConfigureAwait(false);
    }
}

public class LicensePostViewModel
{
    public string? LicenseType { get; set; }
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; }
}

public class LicenseViewModel
{
    public string? LicenseType { get; set; }
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? FreeUpgradeExpirationDate { get; set; }
    public int? Quantity { get; set; }
    public string? LicenseKeyHash { get; set; }
}
