/*
 * Registers ASP.NET Core Identity, an API key scheme, role-based authorization policies and the
 * application cookie, and seeds a super administrator account. The three AddAuthentication
 * overloads chain down, filling in User and DbContext<TUser> as defaults, to the overload that
 * does the work. That overload binds settings from the "Authentication" section, swaps the
 * registered IUserStore for EagerLoadUserStore, and sets password rules by environment. It also
 * moves the first registered IAuthorizationPolicyProvider under a key so a MultiplePolicyProvider
 * can use it as fallback beside all CustomPolicyProvider registrations. CreateSuperAdmin runs
 * against the built application and creates the account only when its email is not yet present.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Quasar.Common.AspNetCore;
using Quasar.Common.Authentication.Handlers;
using Quasar.Common.Authentication.Requirements;

namespace Quasar.Common.Authentication;

public static class Startup
{

  public static IServiceCollection AddAuthentication(this IServiceCollection services, IConfiguration configuration, IWebHostEnvironment environment)
  {
    return services.AddAuthentication<User>(configuration, environment);
  }

  public static IServiceCollection AddAuthentication<TUser>(this IServiceCollection services, IConfiguration configuration, IWebHostEnvironment environment)
    where TUser : User
  {
    return services.AddAuthentication<TUser, DbContext<TUser>>(configuration, environment);
  }

  public static IServiceCollection AddAuthentication<TUser, TDbContext>(this IServiceCollection services, IConfiguration configuration, IWebHostEnvironment environment)
    where TUser : User
    where TDbContext : Microsoft.EntityFrameworkCore.DbContext
  {
    var settings = new Settings();
    // Properties with no matching key keep their defaults; the cookie lambda below reads these
    // values when the cookie options are built.
    configuration.GetSection("Authentication").Bind(settings);

    services.AddIdentity<TUser, IdentityRole<Guid>>()
      .AddEntityFrameworkStores<TDbContext>()
      .AddRoles<IdentityRole<Guid>>()
      .AddErrorDescriber<LocalizedIdentityErrorDescriber>()
      .AddDefaultTokenProviders();
    // LocalizedIdentityErrorDescriber needs an IStringLocalizer.
    services.AddLocalization();

    // The options name matches the scheme name on the next call, so the API key handler receives
    // values bound from the "WebService" section, since the AddScheme lambda sets nothing itself.
    services.Configure<ApiKeySchemeOptions>("API Key", configuration.GetSection("WebService"));

    services.AddAuthentication()
      .AddScheme<ApiKeySchemeOptions, ApiKeyAuthenticationHandler>("API Key", o => { });

    // Remove the user store as we will handle it manually.
    var descriptor = services.SingleOrDefault(x => x.ServiceType.Equals(typeof(IUserStore<TUser>)));
    // Removing the existing registration first leaves EagerLoadUserStore as the single
    // IUserStore<TUser> that gets resolved.
    if (!descriptor.IsNull())
    {
      services.Remove(descriptor);
    }

    // Replace the user store with our own (we need to eagerly
    // load corresponding roles, and validate user validity).
    services.AddScoped<IUserStore<TUser>, EagerLoadUserStore<TUser>>();

#pragma warning disable ASP5014 // Microsoft recommends to call AddAuthorization before calling UseAuthorization (and thus before calling Build seemingly). But libraries can't do that, only programs.
    // These handlers are registered as IAuthorizationHandler so the authorization service can
    // evaluate custom requirements such as the AtLeastOneRole used by the Admin policy.
    services.AddTransient<IAuthorizationHandler, Handlers.AtLeastOneRole>();
    services.AddTransient<IAuthorizationHandler, Handlers.AllRoles>();
    services.AddTransient<IAuthorizationHandler, Handlers.HasPermission>();
    services.AddTransient<IAuthorizationHandler, Handlers.HasPermissionsOrRoles>();
    // SuperAdmin needs a role claim equal to SuperAdmin, while Admin passes a user holding either
    // SuperAdmin or Admin.
    services.AddAuthorizationBuilder()
      .AddPolicy("SuperAdmin", policy => policy.RequireClaim(ClaimTypes.Role, Roles.SuperAdmin))
      .AddPolicy("Admin", policy => policy.AddRequirements(new Requirements.AtLeastOneRole(Roles.SuperAdmin, Roles.Admin)));
#pragma warning restore ASP5014

    services.ConfigureApplicationCookie(options =>
    {
      options.AccessDeniedPath = settings.AccessDeniedPath;
      options.Cookie.HttpOnly = true;
      // With sliding expiration the one-year cookie is reissued on requests made after half its
      // lifetime has passed.
      options.ExpireTimeSpan = TimeSpan.FromDays(365);
      options.LoginPath = settings.LoginPath;
      options.LogoutPath = settings.LogoutPath;
      options.SlidingExpiration = true;
      options.Events.OnRedirectToLogin = context =>
      {
        // When IsAjax is true the caller gets a bare 401 instead of a redirect, so script code
        // sees the failure rather than receiving the login page.
        if (context.Request.IsAjax())
        {
          context.Response.StatusCode = StatusCodes.Status401Unauthorized;
          return Task.CompletedTask;
        }

        context.Response.Redirect(context.RedirectUri);
        return Task.CompletedTask;
      };
    });

    // Development settings
    if (environment.IsDevelopment())
    {
      services.Configure<IdentityOptions>(options =>
      {
        // Password settings
        options.Password.RequireDigit = false;
        // Development needs only three characters of any kind, so "123" is accepted.
        options.Password.RequiredLength = 3;
        options.Password.RequireNonAlphanumeric = false;
        options.Password.RequireUppercase = false;
        options.Password.RequireLowercase = false;

        // Sign-in settings
        options.SignIn.RequireConfirmedEmail = true;

        // User settings
        options.User.RequireUniqueEmail = true;
      });
    }
    else // Production settings
    {
      services.Configure<IdentityOptions>(options =>
      {
        // Password settings
        options.Password.RequireDigit = true;
        // Production needs at least eight characters with a digit, upper and lower case and a
        // symbol: "Abcdef1!" passes, "abcdefg1" fails.
        options.Password.RequiredLength = 8;
        options.Password.RequireNonAlphanumeric = true;
        options.Password.RequireUppercase = true;
        options.Password.RequireLowercase = true;

        // Sign-in settings
        options.SignIn.RequireConfirmedEmail = true;

        // User settings
        options.User.RequireUniqueEmail = true;
      });
    }

    // Override the default policy provider so that custom policy providers are consulted as well
    var providerDescriptor = services.FirstOrDefault(x => x.ServiceType.Equals(typeof(IAuthorizationPolicyProvider)));
    if (providerDescriptor != null)
    {
      // Only type- or instance-based registrations are copied under the key; a factory
      // registration has neither, so no keyed copy is made.
      if (providerDescriptor.ImplementationType is not null)
        services.AddKeyedSingleton(providerDescriptor.ServiceType, "defaultpolicyprovider", providerDescriptor.ImplementationType);
      else if (providerDescriptor.ImplementationInstance is not null)
        services.AddKeyedSingleton(providerDescriptor.ServiceType, "defaultpolicyprovider", providerDescriptor.ImplementationInstance);

      // Removing the original keeps one unkeyed provider, so the factory registered next is the
      // one resolved.
      services.Remove(providerDescriptor);
    }
    services.AddSingleton<IAuthorizationPolicyProvider>(c =>
    {
      // Null when no keyed copy was made above.
      var fallbackProvider = c.GetKeyedService<IAuthorizationPolicyProvider>("defaultpolicyprovider");

      return new MultiplePolicyProvider(fallbackProvider,
        c.GetServices<CustomPolicyProvider>());
    });

    // Add custom policies
    services.AddTransient<CustomPolicyProvider, PermissionPolicyProvider>();

    return services;
  }

  /// <summary>
  /// UserManager is scoped, so a scope is created to resolve it and is disposed when the method
  /// ends.
  /// </summary>
  public static async Task CreateSuperAdmin(this IApplicationBuilder app, IWebHostEnvironment environment, string? username = null, string? password = null)
  {
    // Create an entry under the default user store.
    using var scope = app.ApplicationServices.CreateScope(); // Create a scope to access the services.
    var users = scope.ServiceProvider.GetService<UserManager<User>>();
    // Without Identity registered for User there is nothing to seed, so the method returns
    // quietly.
    if (users is null)
      return;

    await CreateSuperAdmin(users, environment, username, password);
  }

  public static async Task CreateSuperAdmin(this UserManager<User> users, IWebHostEnvironment environment, string? username = null, string? password = null)
  {
    if (users is null)
      return;

    // Seeding happens only while no account with this address (the username) exists.
    if (await users.FindByEmailAsync(username ??= "admin@company.example") is null)
    {
      // "123" passes only the three-character development rule; elsewhere the password must be given.
      password ??= environment.IsDevelopment() ? "123" : throw new InvalidOperationException("A super administrator password must be given outside Development.");

      // Create admin account.
      var admin = new User
      {
        UserName = username,
        Email = username,
        EmailConfirmed = true,
      };
      // CreateAsync checks the password against the configured IdentityOptions; on failure every
      // error description is joined with spaces into the exception message.
      var result = await users.CreateAsync(admin, password);
      if (!result.Succeeded)
        throw new InvalidOperationException(string.Join(" ", result.Errors.Select(x => x.Description)));

      // Reload admin from DB to get the ID.
      admin = await users.FindByNameAsync(admin.UserName);
      if (admin is null)
        return;

      // Add the role as a claim, since RoleManager does not know about our custom type.
      await users.AddClaimAsync(admin, new Claim(ClaimTypes.Role, Roles.SuperAdmin));

      // Mark account as confirmed.
      var confirmationToken = await users.GenerateEmailConfirmationTokenAsync(admin);
      // EmailConfirmed was already set at creation; generating and consuming a token runs the
      // confirmation through the user manager as well.
      await users.ConfirmEmailAsync(admin, confirmationToken);
    }
  }

}
