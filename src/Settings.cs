namespace Quasar.Common.Authentication;

/// <summary>
/// The cookie's paths, bound from the "Authentication" section; the defaults are ASP.NET Core's.
/// </summary>
public class Settings
{
    public string LoginPath { get; set; } = "/Account/Login";
    public string LogoutPath { get; set; } = "/Account/Logout";
    public string AccessDeniedPath { get; set; } = "/Account/AccessDenied";
}
