/*
 * Grants the HasPermissionsOrRoles requirement if the user is a super admin, holds any listed
 * role, or has any listed permission. A single match on either list is enough, and all other users
 * fail.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Quasar.Common.AspNetCore;
using Quasar.Common.Authentication.Requirements;

namespace Quasar.Common.Authentication.Handlers;

public class HasPermissionsOrRoles : AuthorizationHandler<Requirements.HasPermissionsOrRoles>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, Requirements.HasPermissionsOrRoles requirement)
    {
        var user = context.User;

        if (user.IsSuperAdmin())
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }
        
        // Roles are tried before permissions, and an empty list is skipped. When both lists are
        // empty, every non-super-admin fails.
        if (!requirement.Roles.IsEmpty() && user.Claims.Any(x => x.Type == ClaimTypes.Role && requirement.Roles.Contains(x.Value))) 
        {
            context.Succeed(requirement);
        }
        else if (!requirement.Permissions.IsEmpty() && requirement.Permissions.Any(x => user.HasPermission(x)))
        {
            context.Succeed(requirement);
        }
        else
        {
            context.Fail();
        }

        return Task.CompletedTask;
    }
}
