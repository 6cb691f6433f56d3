using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Server.Security.ServerRoles;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    EditScreenshotsSettings,
    CreateSetup,
    EditTimelines,
}

/// <summary>
/// What the signed-in user may do: the role Administrators grants every operation.
/// </summary>
public class AuthorizationToken(ClaimsPrincipal? user)
{
    public bool IsAuthorized(Operation operation) => user?.IsInRole(ServerRoleDatabase.AdministratorsRoleName) == true;

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new ForbiddenException($"Operation {operation} is not allowed.");
        }
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// The token of the current request's user.
/// </summary>
public class AuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor) : IAuthorizationTokenAccessor
{
    public AuthorizationToken Token => new(httpContextAccessor.HttpContext?.User);
}

public class ForbiddenException(string message) : Exception(message);

/// <summary>
/// Answers a refused operation with 403 and a missing item with 404.
/// </summary>
public class ExceptionStatusFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        context.Result = context.Exception switch
        {
            ForbiddenException => new StatusCodeResult(StatusCodes.Status403Forbidden),
            NotFoundException ex => new NotFoundObjectResult(ex.Message),
            _ => context.Result,
        };
    }
}
