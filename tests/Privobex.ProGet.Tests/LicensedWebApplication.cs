using System.Net;
using System.Net.Sockets;
using System.Runtime.Caching;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Service;

namespace Privobex.ProGet.Tests;

/// <summary>
/// One running web application for an area's tests: a fresh database made by upgradedb, Admin/Admin
/// reset, the web application started as the web service starts it, and behind the licence check:
/// only this test fixture puts a valid licence status where <see cref="LicensingInformation.Current"/>
/// reads it. Use it as a class fixture of a class in the "shared configuration" collection.
/// </summary>
public sealed class LicensedWebApplication : ServerDatabaseTestBase, IAsyncLifetime
{
    private readonly CancellationTokenSource stop = new();
    private readonly DirectoryInfo storage = Directory.CreateTempSubdirectory("proget-test-");
    private Task? host;

    public int Port { get; } = FreePort();
    public Uri BaseAddress => new($"http://127.0.0.1:{this.Port}/");

    protected override string ExtraConfig => $"<WebServerUrls>http://127.0.0.1:{this.Port}/</WebServerUrls>";

    public new async Task InitializeAsync()
    {
        await base.InitializeAsync();
        Assert.Equal(0, (await RunAsync("upgradedb")).ExitCode);
        Assert.Equal(0, (await RunAsync("resetadminpassword")).ExitCode);
        // This database's files in folders of its own: its feed and connector ids start again at 1,
        // so the default folders would hold what an earlier database (or test run) left for the same ids.
        ProGetConfig.Storage.PackagesRootPath = Path.Combine(this.storage.FullName, "packages");
        ProGetConfig.Storage.LocalStoragePath = Path.Combine(this.storage.FullName, "LocalStorage");
        ProGetConfig.Extensions.ExtensionsPath = Path.Combine(this.storage.FullName, "extensions");
        ProGetConfig.Service.DatabaseBackupDirectory = Path.Combine(this.storage.FullName, "backups");
        SetValidLicence();
        // The privileges and feeds an earlier fixture's database left in this process's caches are
        // not this database's (its feed ids start again at 1).
        WebApplication.Security.WebUserContext.ClearCache();
        FeedCache.Invalidate();
        // A `database import` run earlier in this test process leaves the import mode on, which in
        // a real process ends with that process; the web application starts as in a fresh one.
        typeof(Privobex.ProGet.Data.DatabaseImporter).GetProperty(nameof(Privobex.ProGet.Data.DatabaseImporter.ImportInProgress))!.SetValue(null, false);

        this.host = Task.Run(() => WebApplication.Program.RunAsync([], this.stop.Token));
        using var http = this.CreateClient();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            Assert.False(this.host.IsCompleted, "The web host stopped: " + this.host.Exception);
            try
            {
                if ((await http.GetAsync("api/version")).IsSuccessStatusCode)
                    break;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline)
            {
            }
            await Task.Delay(250);
        }
    }

    public new async Task DisposeAsync()
    {
        this.stop.Cancel();
        if (this.host is not null)
            await this.host.WaitAsync(TimeSpan.FromSeconds(30));
        MemoryCache.Default.Remove("ProGetLicenseKeyInfo");
        await base.DisposeAsync();
        this.storage.Delete(true);
    }

    /// <summary>
    /// The licence status as a valid key would give it; tests only.
    /// </summary>
    public static void SetValidLicence()
    {
        MemoryCache.Default.Set("ProGetLicenseKeyInfo", new ProGetLicenseKeyDetailsFacade { IsValid = true, IsLicenseKeyValid = true, IsActivationCodeValid = true }, ObjectCache.InfiniteAbsoluteExpiration);
    }

    /// <summary>
    /// A client that keeps cookies and does not follow redirects.
    /// </summary>
    public HttpClient CreateClient() => new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = this.BaseAddress };

    /// <summary>
    /// A client signed in through the log-in page, as a browser is.
    /// </summary>
    public async Task<HttpClient> SignInAsync(string userName = "Admin", string password = "Admin")
    {
        var http = this.CreateClient();
        var login = await http.PostAsync("log-in", PageForm("proget-login-button", "click", ("proget-login-user", userName), ("proget-login-password", password)));
        Assert.Equal(HttpStatusCode.Found, login.StatusCode);
        return http;
    }

    /// <summary>
    /// The form a browser posts for a page event: the event target and name, then the fields.
    /// </summary>
    public static FormUrlEncodedContent PageForm(string eventTarget, string eventName, params (string Name, string Value)[] fields)
    {
        var values = new List<KeyValuePair<string, string>> { new("__AhEventTarget", eventTarget), new("__AhEventName", eventName) };
        values.AddRange(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));
        return new FormUrlEncodedContent(values);
    }

    /// <summary>
    /// A new feed of the type, with a name of its own, created as the create-feed page does (which
    /// also clears the feed cache, so pages and endpoints find it).
    /// </summary>
    internal static (string Name, int Id) CreateFeed(string type = "Universal", Feeds.FeedConfig? config = null)
    {
        var name = type.ToLowerInvariant() + Guid.NewGuid().ToString("N")[..8];
        var id = Feeds.Feed.CreateNewFeed(name, type, config ?? new Feeds.FeedConfig());
        FeedCache.Invalidate();
        return (name, id);
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
