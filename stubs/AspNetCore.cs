// Stand-in for the maker's shared helper library, which no registry serves: only the members
// that this library calls.
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Quasar.Common.Authentication;

namespace Quasar.Common.AspNetCore;

public static class Extensions
{
    /// <summary>
    /// A role claim that is exactly Roles.SuperAdmin.
    /// </summary>
    public static bool IsSuperAdmin(this ClaimsPrincipal user) => user.HasClaim(ClaimTypes.Role, Roles.SuperAdmin);

    /// <summary>
    /// A Permission claim whose value equals the name.
    /// </summary>
    public static bool HasPermission(this ClaimsPrincipal user, string permission) => user.HasClaim(Claims.Permission, permission);

    public static bool IsAjax(this HttpRequest request) => request.Headers.XRequestedWith == "XMLHttpRequest";
}
