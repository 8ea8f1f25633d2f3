/*
 * Grants the AllRoles requirement when the user holds every listed role claim. Super admins pass
 * unconditionally, and everyone else fails the context outright.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Quasar.Common.AspNetCore;
using Quasar.Common.Authentication.Requirements;

namespace Quasar.Common.Authentication.Handlers;

public class AllRoles : AuthorizationHandler<Requirements.AllRoles>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, Requirements.AllRoles requirement)
    {
        var roles = requirement.Roles;
        var user = context.User;

        if (user.IsSuperAdmin())
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }
        
        // An empty role list makes All return true, so any user succeeds here. Each listed name
        // must exactly match the value of one of the user's Role claims.
        if (roles.All(x => user.Claims.Any(y => y.Type == ClaimTypes.Role && y.Value == x)))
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
