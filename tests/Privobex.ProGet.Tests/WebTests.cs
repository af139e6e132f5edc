using System.Net;
using Privobex.ProGet.Service;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Starts the web application as the web service does, against a fresh database, and signs the
/// Admin user in and out through the log-in page.
/// </summary>
[Collection("shared configuration")]
public sealed class WebTests : ServerDatabaseTestBase
{
    /// <summary>
    /// Chosen once per test instance, so the server configuration and the client below always use
    /// the same port.
    /// </summary>
    private readonly int port = LicensedWebApplication.FreePort();

    protected override string ExtraConfig => $"<WebServerUrls>http://127.0.0.1:{this.port}/</WebServerUrls>";

    [Fact]
    public async Task AdminSignsInToLicensingThenOut()
    {
        // The schema has to exist before the admin password can be reset and before the web host
        // starts against the fresh database.
        Assert.Equal(0, await Program.Main(["upgradedb"]));
        Assert.Equal(0, await Program.Main(["resetadminpassword"]));

        using var cts = new CancellationTokenSource();
        var host = Task.Run(() => Privobex.ProGet.WebApplication.Program.RunAsync([], cts.Token));
        // Redirects are not followed so the 302 responses and their Set-Cookie and Location
        // headers can be asserted; the cookie container keeps .AHAUTH for the later requests.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri($"http://127.0.0.1:{this.port}/") };
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            HttpResponseMessage? version = null;
            while (version is null)
            {
                // If start-up fails, this reports the host's exception at once instead of polling
                // until the deadline.
                Assert.False(host.IsCompleted, "The web host stopped: " + host.Exception);
                // Connection errors are retried only until the deadline, after which the exception
                // escapes and fails the test.
                try { version = await http.GetAsync("api/version"); }
                catch (HttpRequestException) when (DateTime.UtcNow < deadline) { await Task.Delay(250); }
            }
            Assert.Equal(HttpStatusCode.OK, version.StatusCode);
            // With no valid licence the health check reports it, as HealthHandler26 does.
            Assert.Contains("license is not valid", await (await http.GetAsync("health")).Content.ReadAsStringAsync());
            // An unknown cached error key answers 404 with an HTML page, while a bare error
            // request answers 200.
            var error = await http.GetAsync("error?CachedErrorKey=unknown");
            Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
            Assert.Contains("<html", await error.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("error")).StatusCode);

            var page = await http.GetAsync("log-in");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);

            var login = await http.PostAsync("log-in?ReturnUrl=%2Fadministration%2Flicensing", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["__AhEventTarget"] = "proget-login-button",
                ["__AhEventName"] = "click",
                ["proget-login-user"] = "Admin",
                ["proget-login-password"] = "Admin",
            }));
            Assert.Equal(HttpStatusCode.Found, login.StatusCode);
            Assert.Contains(login.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AHAUTH="));

            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("administration/licensing")).StatusCode);

            var feeds = await http.GetAsync("feeds");
            Assert.Equal(HttpStatusCode.Found, feeds.StatusCode);
            // Location may be absolute, so the base address is stripped before comparing the path.
            Assert.StartsWith("/administration/licensing", feeds.Headers.Location?.OriginalString.Replace(http.BaseAddress.ToString().TrimEnd('/'), ""));

            Assert.Equal(HttpStatusCode.Found, (await http.GetAsync("log-out")).StatusCode);
        }
        finally
        {
            cts.Cancel();
            // Throws TimeoutException if the host does not stop within 30 seconds, and rethrows
            // any exception the host ended with.
            await host.WaitAsync(TimeSpan.FromSeconds(30));
        }
    }
}
