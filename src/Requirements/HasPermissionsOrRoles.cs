/*
 * Carries the permission and role lists checked by the HasPermissionsOrRoles handler.
 */
using Microsoft.AspNetCore.Authorization;

namespace Quasar.Common.Authentication.Requirements;

public class HasPermissionsOrRoles : IAuthorizationRequirement
{
    public readonly List<string> Permissions;
    public readonly List<string> Roles;

    /// <summary>
    /// The caller's lists are kept by reference, so later changes to them affect this requirement.
    /// </summary>
    public HasPermissionsOrRoles(List<string> permissions, List<string> roles)
    {
        Permissions = permissions;
        Roles = roles;
    }
}
