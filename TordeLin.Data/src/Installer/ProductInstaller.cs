using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Privobex.Romp;
using Privobex.UPack;
using TordeLin.Configuration;
using TordeLin.Data;

#nullable enable

namespace TordeLin.Installer;

/// <summary>
/// Downloads the product's VersionToInstall from the hub's feed into a temporary folder and hands
/// it to the deployment engine, with the install settings as arguments. Dispose removes the
/// download.
/// </summary>
public class ProductInstaller : InstallOperation, IDisposable
{
    private readonly string tempDirectory = Path.Combine(Path.GetTempPath(), "TordeLin", Guid.NewGuid().ToString("N"));

    public ProductInstaller(InstallableProduct product) => this.Product = product;

    protected InstallableProduct Product { get; }
    /// <summary>
    /// Added after the settings' arguments, so an argument given here replaces the setting of the
    /// same name (names ignore case).
    /// </summary>
    public Dictionary<string, string> AdditionalArguments { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any failure, including a download failure, gives a result that is not Succeeded and carries
    /// the exception.
    /// </summary>
    public async Task<RompResult> InstallAsync()
    {
        try
        {
            var version = this.Product.VersionToInstall ?? throw new InvalidOperationException("No version of " + this.Product.Name + " was chosen.");
            Directory.CreateDirectory(this.tempDirectory);
            var packageFileName = Path.Combine(this.tempDirectory, $"{this.Product.Name}-{version}.upack");

            this.CurrentOperation = $"Downloading {this.Product.Name} {version}...";
            using (var source = await HubConfig.Instance.GetFeedClient().GetPackageStreamAsync(new UniversalPackageId("PrivobexReleases", this.Product.Name), version)
                ?? throw new InvalidOperationException($"{this.Product.Name} {version} was not found in the feed."))
            using (var target = File.Create(packageFileName))
            {
                await this.DownloadWithProgressAsync(source, target, source.CanSeek ? source.Length : -1);
            }

            this.CurrentOperation = $"Installing {this.Product.Name} {version}...";
            this.IndeterminateProgress = true;
            var arguments = this.GetArguments();
            foreach (var a in this.AdditionalArguments)
                arguments[a.Key] = a.Value;

            var job = await Configuration.Romp.InstallAsync(packageFileName, arguments);
            return await job.WaitAsync();
        }
        catch (Exception ex)
        {
            return new RompResult(false, ex);
        }
    }

    /// <summary>
    /// The choices gathered in InstallSettings.
    /// </summary>
    protected virtual Dictionary<string, string> GetArguments()
    {
        var settings = InstallSettings.Instance;
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["TargetDirectory"] = settings.TargetDirectory ?? string.Empty,
            ["ConnectionString"] = settings.ConnectionString ?? string.Empty,
            ["DatabaseName"] = settings.DatabaseName ?? string.Empty,
            ["UsePostgres"] = settings.UsePostgres.ToString(),
            ["EmbeddedPostgres"] = settings.EmbeddedPostgres.ToString(),
            ["UserAccount"] = settings.UserAccount ?? string.Empty,
            ["UseIIS"] = settings.UseIIS.ToString(),
            ["CeipEnabled"] = settings.CeipEnabled.ToString()
        };
    }

    public void Dispose()
    {
        if (Directory.Exists(this.tempDirectory))
            Directory.Delete(this.tempDirectory, true);
    }
}
