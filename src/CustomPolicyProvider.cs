/*
 * Resolves an authorization policy by name, receiving the default provider as well.
 */
using Microsoft.AspNetCore.Authorization;

namespace Quasar.Common.Authentication;

public interface CustomPolicyProvider
{
    Task<AuthorizationPolicy?> GetPolicyAsync(string policyName, IAuthorizationPolicyProvider defaultProvider);
}
