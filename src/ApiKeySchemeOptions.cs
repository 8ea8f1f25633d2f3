using Microsoft.AspNetCore.Authentication;

namespace Quasar.Common.Authentication;

public class ApiKeySchemeOptions : AuthenticationSchemeOptions
{
    /// <summary>
    /// Bound from "WebService:ApiKey"; while it is empty no request is authenticated by key.
    /// </summary>
    public string? ApiKey { get; set; }
}
