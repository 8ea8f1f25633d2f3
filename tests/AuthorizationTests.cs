/*
 * Checks the example app's policies end to end. Users with given roles and permissions request
 * each protected path, and the status or redirect is compared. The requirement classes and a
 * custom policy provider are also called directly through IAuthorizationService. A signed-in user
 * who is refused is redirected to /denied, and the API key test checks the status and body of raw
 * requests.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Quasar.Common.Authentication;
using Quasar.Common.Authentication.Requirements;

namespace Tests;

/// <summary>
/// Adds OwnPolicies as CustomPolicyProvider through the base constructor's service hook, so every
/// test here runs against an app that consults it.
/// </summary>
public class AuthorizationTests() : ExampleApp(services: services => services.AddTransient<CustomPolicyProvider, OwnPolicies>())
{
    [Fact]
    public async Task Super_admin_passes_every_endpoint()
    {
        var admin = await SignIn("admin@company.example", "123");

        foreach (var path in new[] { "/admin", "/superadmin", "/reports", "/editors", "/reports-or-editor" })
            Assert.Equal("200", await Status(admin, path));
    }

    [Fact]
    public async Task Admin_role_passes_admin_and_is_denied_super_admin_and_editors()
    {
        var user = await UserWith("role=Admin");

        Assert.Equal("200", await Status(user, "/admin"));
        Assert.Equal("302 /denied", await Status(user, "/superadmin"));
        Assert.Equal("302 /denied", await Status(user, "/editors"));
        // Editors needs both roles, so adding Editor to Admin turns the denial into a pass.
        Assert.Equal("200", await Status(await UserWith("role=Admin", "role=Editor"), "/editors"));
    }

    [Fact]
    public async Task Reports_permission_passes_report_endpoints_and_not_admin()
    {
        var user = await UserWith("permission=Reports");

        Assert.Equal("200", await Status(user, "/reports"));
        Assert.Equal("200", await Status(user, "/reports-or-editor"));
        Assert.Equal("302 /denied", await Status(user, "/admin"));
    }

    [Fact]
    public async Task Empty_requirement_lists()
    {
        var authorization = Factory.Services.GetRequiredService<IAuthorizationService>();

        // With empty lists, an any-of check has nothing to match and fails unless the principal is
        // the super administrator. An all-of check has nothing to demand and passes.
        Assert.False((await authorization.AuthorizeAsync(Principal("Admin"), null, new AtLeastOneRole())).Succeeded);
        Assert.True((await authorization.AuthorizeAsync(Principal(Roles.SuperAdmin), null, new AtLeastOneRole())).Succeeded);
        Assert.True((await authorization.AuthorizeAsync(Principal(), null, new AllRoles())).Succeeded);
        Assert.False((await authorization.AuthorizeAsync(Principal("Admin"), null, new HasPermissionsOrRoles([], []))).Succeeded);
    }

    [Fact]
    public async Task Own_provider_is_consulted_and_unknown_names_fall_to_the_default_provider()
    {
        var authorization = Factory.Services.GetRequiredService<IAuthorizationService>();

        Assert.True((await authorization.AuthorizeAsync(Principal("Own"), "Own")).Succeeded);
        Assert.False((await authorization.AuthorizeAsync(Principal("Admin"), "Own")).Succeeded);
        // An unknown policy name is not treated as a denial: the service throws, even for the
        // super administrator.
        await Assert.ThrowsAsync<InvalidOperationException>(() => authorization.AuthorizeAsync(Principal(Roles.SuperAdmin), "Unknown"));
    }

    /// <summary>
    /// Giving the identity an authentication type makes IsAuthenticated true; without one the
    /// principal would count as anonymous.
    /// </summary>
    private static ClaimsPrincipal Principal(params string[] roles) =>
        new(new ClaimsIdentity(roles.Select(x => new Claim(ClaimTypes.Role, x)), "Test"));

    /// <summary>
    /// An app's own provider: "Own" needs the role Own.
    /// </summary>
    private class OwnPolicies : CustomPolicyProvider
    {
        public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName, IAuthorizationPolicyProvider defaultProvider) =>
            Task.FromResult(policyName == "Own" ? new AuthorizationPolicyBuilder().RequireRole("Own").Build() : null);
    }
}

public class ApiKeyTests : ExampleApp
{
    [Fact]
    public async Task Configured_key_authenticates_and_a_wrong_or_missing_one_gets_401()
    {
        // A null key tests the missing header. Trim drops the trailing space when the body is
        // empty, leaving just the status code.
        async Task<string> Ping(string? key)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/ping");
            if (key is not null)
                request.Headers.Add("X-Api-Key", key);
            var response = await Client.SendAsync(request);
            return $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}".Trim();
        }

        Assert.Equal("200 API Key", await Ping("sample-api-key"));
        Assert.Equal("401", await Ping("wrong-key"));
        Assert.Equal("401", await Ping(null));
    }
}
