/*
 * Collects role names of which the user needs only one.
 */
using Microsoft.AspNetCore.Authorization;

namespace Quasar.Common.Authentication.Requirements;

public class AtLeastOneRole : IAuthorizationRequirement
{
    public readonly List<string> Roles;

    public AtLeastOneRole(params string[] roles)
    {
        if (roles.IsEmpty())
            Roles = [];

        // Arguments are split on commas and trimmed, so "Admin,Editor" becomes Admin and Editor.
        Roles = roles
            .SelectMany(x => x.Split(',', StringSplitOptions.RemoveEmptyEntries))
            .Select(y => y.Trim()).ToList();
    }
}
