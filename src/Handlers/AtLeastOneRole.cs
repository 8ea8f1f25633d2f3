/*
 * Grants the AtLeastOneRole requirement when any of the user's Role claims is in the requirement's
 * list. Super admins pass first, and anyone who matches nothing fails.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Quasar.Common.AspNetCore;
using Quasar.Common.Authentication.Requirements;

namespace Quasar.Common.Authentication.Handlers;

public class AtLeastOneRole : AuthorizationHandler<Requirements.AtLeastOneRole>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, Requirements.AtLeastOneRole requirement)
    {
        var roles = requirement.Roles;
        var user = context.User;

        if (user.IsSuperAdmin())
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }
        
        // With an empty role list no claim can match, so every non-super-admin fails.
        if (user.Claims.Any(x => x.Type == ClaimTypes.Role && roles.Contains(x.Value)))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        context.Fail();
        return Task.CompletedTask;
    }
}
