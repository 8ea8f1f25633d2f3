/*
 * Names the single permission a user must hold, stored exactly as given.
 */
using Microsoft.AspNetCore.Authorization;

namespace Quasar.Common.Authentication.Requirements;

public class HasPermission : IAuthorizationRequirement
{
    public readonly string Permission;

    public HasPermission(string permission)
    {
        Permission = permission;
    }
}
