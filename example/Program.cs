/*
 * Hosts a small web app that puts the library's authentication on top of SQLite-backed Identity,
 * with endpoints for signing in, creating users and trying each authorization policy. The startup
 * order matters. Services and policies are registered first, then the database is created and the
 * super administrator seeded. In the pipeline, authentication runs before authorization, and the
 * endpoints come last.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Quasar.Common.Authentication;

var builder = WebApplication.CreateBuilder(args);

// The context is typed by the user class, so the store and managers resolved later share this
// DbContext<User>. The tests replace the connection string with a temporary file.
builder.Services.AddDbContext<DbContext<User>>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Default")));
// Takes the environment because the rules differ by it: the tests expect a three-character
// password minimum in Development, and eight characters with an uppercase letter and a
// non-alphanumeric one in Production.
builder.Services.AddAuthentication(builder.Configuration, builder.Environment);
// Policies of the app's own, made of the library's requirements.
builder.Services.AddAuthorizationBuilder()
    .AddPolicy("Editors", policy => policy.AddRequirements(new Quasar.Common.Authentication.Requirements.AllRoles("Admin, Editor")))
    .AddPolicy("ReportsOrEditor", policy => policy.AddRequirements(new Quasar.Common.Authentication.Requirements.HasPermissionsOrRoles(["Reports"], ["Editor"])));

var app = builder.Build();

// The DbContext is scoped, so it needs a scope of its own here; EnsureCreated builds the schema
// without migrations and does nothing if the database already exists.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<DbContext<User>>().Database.EnsureCreated();
// Seeding needs the schema above and runs before any request. In Production a missing password
// makes startup throw InvalidOperationException, and a repeated call adds nobody, as the tests
// expect.
await app.CreateSuperAdmin(app.Environment, password: app.Configuration["SuperAdmin:Password"]);

// Authentication has to come first so that the policies see the signed-in principal.
app.UseAuthentication();
app.UseAuthorization();

app.MapGet("/login", () => Results.Content("""
    <form method="post" action="/login">
      <input name="username" placeholder="User name"> <input name="password" type="password" placeholder="Password">
      <button>Sign in</button>
    </form>
    """, "text/html"));

// Returns the SignInResult as text, such as Succeeded, Failed or NotAllowed, which the tests
// compare. The false arguments make the cookie non-persistent and keep failures from counting
// toward lockout.
app.MapPost("/login", async (HttpRequest request, SignInManager<User> signIn) =>
{
    var form = await request.ReadFormAsync();
    var result = await signIn.PasswordSignInAsync(form["username"].ToString(), form["password"].ToString(), false, false);
    return result.ToString();
});

app.MapPost("/logout", async (SignInManager<User> signIn) => await signIn.SignOutAsync());

app.MapGet("/denied", () => "Access denied.");

// GetUserAsync goes through the store, which loads the stored claims too, so MustChangePassword
// and GetPrincipal can read them. RequireAuthorization admits only signed-in users.
app.MapGet("/me", async (ClaimsPrincipal principal, UserManager<User> users) =>
{
    var user = await users.GetUserAsync(principal);
    return new
    {
        name = user!.UserName,
        mustChangePassword = user.MustChangePassword(),
        claims = user.GetPrincipal().Claims.Select(x => new { x.Type, x.Value }),
    };
}).RequireAuthorization();

// Repeated form fields give one claim each. Claims are added only once CreateAsync has stored the
// user. The email doubles as the user name and is marked confirmed so the account can sign in at
// once, and errors return as their descriptions.
app.MapPost("/users", async (HttpRequest request, UserManager<User> users) =>
{
    var form = await request.ReadFormAsync();
    var user = new User { UserName = form["username"], Email = form["username"], EmailConfirmed = true };
    var claims = form["role"].Select(x => new Claim(ClaimTypes.Role, x!))
        .Concat(form["permission"].Select(x => new Claim(Claims.Permission, x!)))
        .Concat(form["mustChangePassword"].Select(x => new Claim(Claims.MustChangePassword, x!)));

    var result = await users.CreateAsync(user, form["password"].ToString());
    if (result.Succeeded)
        result = await users.AddClaimsAsync(user, claims);
    return result.Succeeded ? Results.Ok() : Results.BadRequest(result.Errors.Select(x => x.Description));
}).RequireAuthorization("Admin");

app.MapGet("/admin", () => "Admin area.").RequireAuthorization("Admin");
app.MapGet("/superadmin", () => "Super administrator area.").RequireAuthorization("SuperAdmin");
app.MapGet("/reports", () => "Reports.").RequireAuthorization("Permission:Reports");
app.MapGet("/editors", () => "Editors.").RequireAuthorization("Editors");
app.MapGet("/reports-or-editor", () => "Reports or editor.").RequireAuthorization("ReportsOrEditor");

// Only the "API Key" scheme is tried here, so a sign-in cookie doesn't count. The tests expect the
// name API Key for the configured key and 401 otherwise.
app.MapGet("/api/ping", (ClaimsPrincipal principal) => principal.Identity!.Name)
    .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "API Key" });

app.Run();
