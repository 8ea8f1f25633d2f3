/*
 * Runs the example app in process for each test class instance, with a fresh SQLite file, a chosen
 * environment, optional extra services and an optional super-admin password. Helpers post forms,
 * sign in on clients that keep their own cookies, and report status codes. Clients never follow
 * redirects, so a test can assert where a redirect leads.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>
/// The example app in process, on a SQLite file of its own.
/// </summary>
public abstract class ExampleApp : IDisposable
{
    protected readonly WebApplicationFactory<Program> Factory;
    protected readonly HttpClient Client;

    protected ExampleApp(string environment = "Development", Action<IServiceCollection>? services = null, string? adminPassword = null)
    {
        // Each instance gets its own database file under the temp folder, and so its own seeded
        // admin.
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseEnvironment(environment)
            .UseSetting("ConnectionStrings:Default", $"Data Source={TempDatabase()}")
            .ConfigureAppConfiguration(config => config.AddInMemoryCollection([new("SuperAdmin:Password", adminPassword)]))
            .ConfigureServices(services ?? (_ => { })));
        // Creating the client starts the host, so a startup failure such as a missing Production
        // admin password throws from this constructor.
        Client = NewClient();
    }

    public static string TempDatabase() => Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db");

    protected HttpClient NewClient() => Factory.CreateClient(new() { AllowAutoRedirect = false });

    /// <summary>
    /// Each field is split at its first '=' only, so a value may contain '=', but every field must
    /// have one.
    /// </summary>
    protected static Task<HttpResponseMessage> Post(HttpClient client, string path, params string[] form) =>
        client.PostAsync(path, new FormUrlEncodedContent(form.Select(x => x.Split('=', 2)).Select(x => KeyValuePair.Create(x[0], x[1]))));

    protected static async Task<string> Text(Task<HttpResponseMessage> response) => await (await response).Content.ReadAsStringAsync();

    /// <summary>
    /// The status code, and the path a redirect leads to.
    /// </summary>
    protected static async Task<string> Status(HttpClient client, string path)
    {
        var response = await client.GetAsync(path);
        // Location is absent unless the response is a redirect, so the result is '200' or, for
        // example, '302 /denied'.
        return $"{(int)response.StatusCode} {response.Headers.Location?.AbsolutePath}".Trim();
    }

    protected async Task<HttpClient> SignIn(string username, string password)
    {
        // A new client has its own cookies, so each signed-in user gets a separate session.
        var client = NewClient();
        Assert.Equal("Succeeded", await Text(Post(client, "/login", $"username={username}", $"password={password}")));
        return client;
    }

    /// <summary>
    /// A new user, made by the seeded admin at /users with the given form fields, signed in.
    /// </summary>
    protected async Task<HttpClient> UserWith(params string[] fields)
    {
        var username = $"{Guid.NewGuid():N}@test.example";
        var admin = await SignIn("admin@company.example", "123");
        (await Post(admin, "/users", [$"username={username}", "password=abc", .. fields])).EnsureSuccessStatusCode();
        return await SignIn(username, "abc");
    }

    public void Dispose() => Factory.Dispose();
}
