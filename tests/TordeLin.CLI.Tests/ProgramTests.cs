using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Privobex.UPack;
using TordeLin.Configuration;
using TordeLin.Data;

namespace TordeLin.CLI.Tests;

public sealed class ProgramTests
{
    [Fact]
    public async Task List_ShowsWhatTheConfiguredFeedOffers()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        _ = ServeFeedAsync(feed);

        // The hub reads DesktopHub.config next to itself, once per process; no other test needs it.
        File.WriteAllText(
            Path.Combine(AppContext.BaseDirectory, "DesktopHub.config"),
            $"<DesktopHubConfig><PackageSource>http://127.0.0.1:{port}/upack/Products</PackageSource></DesktopHubConfig>"
        );

        var (code, output, _) = await RunAsync("list");

        Assert.Equal(0, code);
        var available = output[output.IndexOf("Available:")..];
        Assert.Contains("  ProGet 24.0.10", available);
        Assert.Contains("  BuildMaster 2.0.0-rc.1", available);
        Assert.DoesNotContain("Otter", available);
    }

    [Fact]
    public void ProxySettings_ReadBackAsSaved()
    {
        // The system proxy with a bypass entry: saved without the attributes left at their defaults.
        var fileName = Path.GetTempFileName();
        var saved = new HubConfig.ProxyConfig();
        saved.BypassList.Add("intranet.example");
        new HubConfig(fileName, saved).Save();

        var loaded = new HubConfig.ProxyConfig(XDocument.Load(fileName).Root!.Element("Proxy")!);
        File.Delete(fileName);

        Assert.True(loaded.UseSystemDefault);
        Assert.Null(loaded.ProxyAddress);
        Assert.Equal(["intranet.example"], loaded.BypassList);

        // A disabled proxy stops HttpClient traffic from going through one.
        HttpClient.DefaultProxy = new WebProxy("http://proxy.example:8080");
        loaded.Enabled = false;
        loaded.Apply();
        Assert.True(HttpClient.DefaultProxy.IsBypassed(new Uri("http://example.org/")));
    }

    [Fact]
    public async Task Help_PrintsUsageAndProducts()
    {
        var (code, output, _) = await RunAsync("help");

        Assert.Equal(0, code);
        Assert.Contains("Usage: hub.exe <command>", output);
        Assert.Contains("  ProGet", output);
    }

    [Fact]
    public async Task BadArguments_FailWithTheReason()
    {
        var (code, output, error) = await RunAsync("frobnicate");
        Assert.Equal(-1, code);
        Assert.Contains("Unrecognized command: frobnicate", error);
        Assert.Contains("Usage: hub.exe <command>", output);

        (code, _, error) = await RunAsync("install", "Nonesuch");
        Assert.Equal(-1, code);
        Assert.Contains("Unknown product: Nonesuch", error);

        (code, _, error) = await RunAsync("install", "ProGet:1.0:x");
        Assert.Equal(-1, code);
        Assert.Contains("Invalid version specification: 1.0:x", error);
    }

    [Fact]
    public void VersionChoice_FollowsSemanticVersionOrder()
    {
        var proget = KnownProduct.AllProducts.Single(p => p.Name == "ProGet");
        InstalledProduct installed(string version, params string[] all) => new(proget, UniversalPackageVersion.Parse(version), all.Select(UniversalPackageVersion.Parse), null);

        // The default is the highest stable version, compared as numbers, even below a prerelease.
        Assert.Equal("24.0.10", installed("23.0.1", "24.0.9", "24.0.10", "25.0.0-rc.1").VersionToInstall!.ToString());
        // rc.10 is above rc.2 and below the stable 25.0.0.
        Assert.Equal("Downgrade", installed("25.0.0-rc.10", "24.0.9", "25.0.0-rc.2").UpgradeButtonText);
        Assert.Equal("Upgrade", installed("25.0.0-rc.10", "25.0.0").UpgradeButtonText);
        // A prerelease is installed only when named, as product:version.
        Assert.True(WrappedVersion.TryParse("25.0.0-rc.1", out var named));
        Assert.Equal("rc.1", ((UniversalPackageVersion)named).Prerelease);
    }

    private static async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (await Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>
    /// Answers the feed's versions endpoint as the server does: a JSON array per package.
    /// </summary>
    private static async Task ServeFeedAsync(HttpListener feed)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await feed.GetContextAsync();
            }
            catch (Exception) when (!feed.IsListening)
            {
                return;
            }

            var query = context.Request.QueryString;
            string[] versions = context.Request.Url!.AbsolutePath != "/upack/Products/versions" || query["group"] != "PrivobexReleases" ? []
                : query["name"] switch
                {
                    "ProGet" => ["24.0.9", "24.0.10", "25.0.0-rc.1"],
                    "BuildMaster" => ["2.0.0-rc.1", "1.0.0-rc.1"],
                    _ => []
                };

            var json = "[" + string.Join(",", versions.Select(v => $$"""{"group":"PrivobexReleases","name":"{{query["name"]}}","version":"{{v}}"}""")) + "]";
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
            context.Response.Close();
        }
    }
}
