/*
 * Reads and saves the global screenshot settings at ui-api/screenshotsSettings, and each call
 * first asserts the EditScreenshotsSettings operation on the current token. Reads use a snapshot
 * of the global settings. Under OpenIdConnect authentication a read returns only the enabled flag
 * and leaves the directory and keep days unset. Under OpenIdConnect a save returns without
 * touching anything. Otherwise each save opens a global-scope updater, writes to it and commits
 * before the updater is disposed. Enabling writes a whole settings record, while disabling goes
 * through a setter for the enabled flag alone.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
    [Route("ui-api/screenshotsSettings")]
    [Authorize]
    public class ScreenshotsSettingsController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly GlobalAppSettings _globalAppSettings;

        public ScreenshotsSettingsController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
        }

        [HttpGet]
        [Route("")]
        public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            var appSettings = _globalAppSettings.GetSnapshot();
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
            var screenshotsSettings = appSettings.GetScreenshotsSettings();
            if (appSettings.AuthenticationType() == "OpenIdConnect")
            {
                return new()
                {
                    Enabled = screenshotsSettings.Enabled
                };
            }

            return new()
            {
                Enabled = screenshotsSettings.Enabled,
                KeepDays = screenshotsSettings.KeepDays,
                Dir = screenshotsSettings.Dir
            };
        }

        [HttpPost]
        [Route("")]
        public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

            // The authentication type here comes from the injected snapshot, not from a fresh
            // GetSnapshot call as in the read path.
            if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                if (screenshotsEnabled)
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                    // When isPathDefault is true the stored Dir is null and the path argument is
                    // dropped. KeepDays is always written as null and DaysLimitEnabled as true, so
                    // the limit rests on daysLimitValue, which may itself be null.
                    updater.SetScreenshotsSettings(new ScreenshotsSettings(
                        Enabled: true,
                        Dir: isPathDefault ? null : path,
                        KeepDays: null,
                        DaysLimitValue: daysLimitValue,
                        DaysLimitEnabled: true));
                    await updater.CommitAsync();
                }
                else
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                    // screenshotsEnabled is always false in this branch.
                    updater.SetScreenshotsEnabled(screenshotsEnabled);
                    await updater.CommitAsync();
                }
            }
        }
    }
}
