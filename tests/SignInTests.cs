/*
 * Covers sign-in, the password rules of Development and Production, error description lookup,
 * claim loading and super-admin seeding in the example app. It also builds a second app from
 * scratch with a derived user type. Most tests go through HTTP with the base class helpers, and a
 * few resolve UserManager from a scope to create users or read the database directly.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Quasar.Common.Authentication;

namespace Tests;

public class SignInTests : ExampleApp
{
    [Fact]
    public async Task Seeded_admin_signs_in_while_a_wrong_password_or_unconfirmed_email_is_refused()
    {
        Assert.Equal("Failed", await Text(Post(Client, "/login", "username=admin@company.example", "password=1234")));
        await SignIn("admin@company.example", "123");

        using var scope = Factory.Services.CreateScope();
        // Created directly, this user keeps EmailConfirmed false, unlike users made at /users, so
        // the sign-in below returns NotAllowed.
        await scope.ServiceProvider.GetRequiredService<UserManager<User>>()
            .CreateAsync(new User { UserName = "new@test.example", Email = "new@test.example" }, "abc");
        Assert.Equal("NotAllowed", await Text(Post(Client, "/login", "username=new@test.example", "password=abc")));
    }

    [Fact]
    public async Task Anonymous_page_request_goes_to_login_and_a_background_one_gets_401()
    {
        Assert.Equal("302 /login", await Status(Client, "/me"));

        // This header marks a background request, which gets 401 instead of the redirect to
        // /login.
        var request = new HttpRequestMessage(HttpMethod.Get, "/me") { Headers = { { "X-Requested-With", "XMLHttpRequest" } } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task Development_rules_and_unique_email_come_as_descriptions()
    {
        var admin = await SignIn("admin@company.example", "123");
        var tooShort = Post(admin, "/users", "username=a@test.example", "password=1");
        Assert.Equal(HttpStatusCode.BadRequest, (await tooShort).StatusCode);
        Assert.Equal("""["Passwords must be at least 3 characters."]""", await Text(tooShort));

        (await Post(admin, "/users", "username=a@test.example", "password=abc")).EnsureSuccessStatusCode();
        // The email doubles as the user name, so more than one duplicate error may come back,
        // hence Contains.
        Assert.Contains("Email 'a@test.example' is already taken.", await Text(Post(admin, "/users", "username=a@test.example", "password=abc")));
    }

    [Fact]
    public void Error_descriptions_are_looked_up_by_code_with_their_arguments()
    {
        var describer = new LocalizedIdentityErrorDescriber(new Localizer());

        // The fake localizer knows only PasswordTooShort, so 8 is formatted into its text, while
        // PasswordRequiresDigit keeps the English description.
        Assert.Equal("Mindestens 8 Zeichen.", describer.PasswordTooShort(8).Description);
        Assert.Equal("Passwords must have at least one digit ('0'-'9').", describer.PasswordRequiresDigit().Description);
    }

    [Fact]
    public async Task Loaded_user_carries_its_stored_claims()
    {
        var me = await Text((await UserWith("mustChangePassword=true", "permission=Reports")).GetAsync("/me"));

        // These claims are present only because the store includes them when it loads the user.
        Assert.Contains("\"mustChangePassword\":true", me);
        Assert.Contains("""{"type":"Permission","value":"Reports"}""", me);
    }

    [Fact]
    public async Task Seeding_again_adds_nobody()
    {
        using var scope = Factory.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
        // The admin already exists from startup, so this second call must leave one user with a
        // single role claim.
        await users.CreateSuperAdmin(Factory.Services.GetRequiredService<IWebHostEnvironment>());

        var admin = Assert.Single(users.Users.Include(x => x.Claims));
        Assert.Equal(ClaimTypes.Role, Assert.Single(admin.Claims).ClaimType);
    }

    /// <summary>
    /// An empty subclass is enough to show that registration and the store work for any type
    /// derived from User.
    /// </summary>
    public class MyUser : User;

    [Fact]
    public async Task Derived_user_type_is_registered_and_found_with_its_claims()
    {
        var builder = WebApplication.CreateBuilder();
        var database = $"Data Source={TempDatabase()}";
        builder.Services.AddDbContext<DbContext<MyUser>>(options => options.UseSqlite(database));
        builder.Services.AddAuthentication<MyUser>(builder.Configuration, builder.Environment);
        await using var app = builder.Build();

        using (var scope = app.Services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<DbContext<MyUser>>().Database.EnsureCreated();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<MyUser>>();
            var user = new MyUser { UserName = "my@test.example", Email = "my@test.example" };
            Assert.True((await users.CreateAsync(user, "Abc!12345")).Succeeded);
            await users.AddClaimAsync(user, new Claim(Claims.Permission, "Reports"));
        }

        // A second scope brings a fresh DbContext with nothing tracked, so the claims must come
        // from the query that FindByNameAsync runs.
        using (var scope = app.Services.CreateScope())
        {
            var user = await scope.ServiceProvider.GetRequiredService<UserManager<MyUser>>().FindByNameAsync("my@test.example");
            Assert.True(user!.GetPrincipal().HasClaim(Claims.Permission, "Reports"));
        }
    }

    /// <summary>
    /// Knows one entry, PasswordTooShort.
    /// </summary>
    private class Localizer : IStringLocalizer<LocalizedIdentityErrorDescriber>
    {
        public LocalizedString this[string name] => this[name, []];

        /// <summary>
        /// Formats only the known entry. Other names come back with ResourceNotFound set, so the
        /// describer keeps its default text.
        /// </summary>
        public LocalizedString this[string name, params object[] arguments] => name == "PasswordTooShort"
            ? new LocalizedString(name, string.Format("Mindestens {0} Zeichen.", arguments))
            : new LocalizedString(name, name, resourceNotFound: true);

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }
}

public class ProductionTests() : ExampleApp("Production", adminPassword: "Given!Pass1")
{
    /// <summary>
    /// Starts in Production with no admin password, which the test expects to throw.
    /// </summary>
    private class NoAdminPassword() : ExampleApp("Production");

    [Fact]
    public async Task Production_seeds_the_given_admin_password_only_and_refuses_weak_ones()
    {
        Assert.Throws<InvalidOperationException>(() => new NoAdminPassword());
        // Any other password fails, showing that only the configured one was seeded.
        Assert.Equal("Failed", await Text(Post(Client, "/login", "username=admin@company.example", "password=Admin!12345")));
        var admin = await SignIn("admin@company.example", "Given!Pass1");

        // Three characters break several Production rules at once, and every one of those
        // descriptions comes back.
        var refused = await Text(Post(admin, "/users", "username=b@test.example", "password=123"));
        Assert.Contains("Passwords must be at least 8 characters.", refused);
        Assert.Contains("Passwords must have at least one uppercase ('A'-'Z').", refused);
        Assert.Contains("Passwords must have at least one non alphanumeric character.", refused);
    }
}
