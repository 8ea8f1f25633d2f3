/*
 * Grants the HasPermission requirement to super admins or to users whose permission check on the
 * principal succeeds, and fails the context otherwise.
 */
using Microsoft.AspNetCore.Authorization;
using Quasar.Common.AspNetCore;
using Quasar.Common.Authentication.Requirements;

namespace Quasar.Common.Authentication.Handlers;

public class HasPermission : AuthorizationHandler<Requirements.HasPermission>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, Requirements.HasPermission requirement)
    {
        var user = context.User;

        if (user.IsSuperAdmin())
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        // Super admins have already returned above, so only the permission check decides the
        // outcome from here on.
        if (user.IsSuperAdmin())
        {
            context.Succeed(requirement);
        }
        else if (user.HasPermission(requirement.Permission))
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
