using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web;

public class UrlHelper(IHttpContextAccessor httpContextAccessor)
{
    /// <summary>The path on the scheme and host of the current request.</summary>
    public string GetAbsoluteUrl(string path)
    {
        var request = httpContextAccessor.HttpContext?.Request ?? throw new InvalidOperationException("There is no current request.");
        return $"{request.Scheme}://{request.Host}{request.PathBase}{path}";
    }
}
