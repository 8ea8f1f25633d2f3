using Microsoft.AspNetCore.Authorization;

namespace Quasar.Common.Authentication;

/// <summary>
/// Asks each custom provider in turn and returns the first policy given; when none gives one, the
/// fallback's answer. The default and fallback policies are the fallback's.
/// </summary>
public class MultiplePolicyProvider : IAuthorizationPolicyProvider
{
    private readonly IAuthorizationPolicyProvider fallbackProvider;
    private readonly IEnumerable<CustomPolicyProvider> customProviders;

    public MultiplePolicyProvider(IAuthorizationPolicyProvider fallbackProvider, IEnumerable<CustomPolicyProvider> customProviders)
    {
        this.fallbackProvider = fallbackProvider;
        this.customProviders = customProviders;
    }

    public async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        foreach (var provider in customProviders)
        {
            var policy = await provider.GetPolicyAsync(policyName, fallbackProvider);
            if (policy is not null)
                return policy;
        }

        return await fallbackProvider.GetPolicyAsync(policyName);
    }

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => fallbackProvider.GetDefaultPolicyAsync();

    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync() => fallbackProvider.GetFallbackPolicyAsync();
}
