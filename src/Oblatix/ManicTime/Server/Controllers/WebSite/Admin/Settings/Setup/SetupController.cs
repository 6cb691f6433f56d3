using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [HttpGet]
    [Route("")]
    [Authorize]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        deploymentContent.ThrowIfErrorOrNotAvailable(true);

        return deploymentContent;
    }

    [HttpGet]
    [Route("checkUser")]
    [Authorize]
    public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }

            var appSettings = _globalAppSettings.GetSnapshot();
            if (appSettings.AuthenticationType() == "ManicTime")
            {
                // The name is lowercased before the lookup, so "Alice" and "alice" query the same
                // key.
                var serverUsers = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()),
                    cancellationToken);
                if (serverUsers.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }

                // If no match has a null LockSecret the result is Disabled. If two or more do,
                // SingleOrDefault throws, and the catch below turns that into Invalid.
                var serverUser = serverUsers.SingleOrDefault(a => a.LockSecret == null);
                return serverUser != null ? ClientValidStatus.Valid : ClientValidStatus.Disabled;
            }

            // Example: "CORP\alice" splits into domain CORP and user alice, while "alice" or
            // "a\b\c" give one or three parts and are Invalid.
            var parsedUsername = clientUsername.Split('\\');
            if (parsedUsername.Length != 2)
            {
                return ClientValidStatus.Invalid;
            }

            // If the caller is not supplying a new password, the one stored in the deployment
            // content's server section is checked instead, and that value may be null.
            if (!updateClientPassword)
            {
                var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                deploymentContent.ThrowIfErrorOrNotAvailable();
                clientPassword = deploymentContent?.Server?.Password;
            }

            return CheckWindowsUser(parsedUsername[0], parsedUsername[1], clientPassword!)
                ? ClientValidStatus.Valid
                : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            // Any failure, including a settings error thrown above, is logged and answered as
            // Invalid, so the client never sees an exception from this check.
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [HttpPost]
    [Route("")]
    [Authorize]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        Response.ContentType = MediaTypes.ApplicationJson;
        // The headers are set before returning so the browser saves the JSON response as a file
        // named ManicTimeTrackerSettings.json.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        // With no stored content a fresh object is built. A missing Server section is created and
        // attached, so the URL below always has somewhere to go.
        var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
        var server = deploymentContent.Server ?? (deploymentContent.Server = new());
        server.Url ??= $"{Request.Scheme}://{Request.Host}";
        deploymentContent._override = "forbid";
        // The output is indented and camel-cased, and null properties are omitted, so unset
        // settings do not appear in the file.
        return Json(deploymentContent, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, string password)
    {
        // A domain equal to the machine name, compared without regard to case, selects local
        // machine accounts; any other value is treated as a domain name.
        var context = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
        try
        {
            using var principalContext = new PrincipalContext(context, domain);
            return principalContext.ValidateCredentials(username, password);
        }
        catch (Exception ex)
        {
            // Errors from building the context or validating are logged with the username and
            // return false, so CheckUser answers Invalid without reaching its own catch.
            _logger.LogError(ex, "Error checking Windows user {user}", username);
            return false;
        }
    }
}
