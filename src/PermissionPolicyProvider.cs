using Microsoft.AspNetCore.Authorization;

namespace Quasar.Common.Authentication;

/// <summary>
/// "Permission:&lt;name&gt;" gives a policy that requires that permission; other names go to the
/// default provider.
/// </summary>
public class PermissionPolicyProvider : CustomPolicyProvider
{
    private const string Prefix = "Permission:";

    public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName, IAuthorizationPolicyProvider defaultProvider)
    {
        if (!policyName.StartsWith(Prefix, StringComparison.Ordinal))
            return defaultProvider.GetPolicyAsync(policyName);

        var policy = new AuthorizationPolicyBuilder()
            .AddRequirements(new Requirements.HasPermission(policyName[Prefix.Length..]))
            .Build();
        return Task.FromResult<AuthorizationPolicy?>(policy);
    }
}
