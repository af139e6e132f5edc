// Stands in for Privobex.UPack.Packaging.PackageRegistry from the maker's UPack library: the record
// of installed universal packages, kept as installedPackages.json in a machine-wide folder
// (CommonApplicationData/upack) or in the user's profile (.upack). LockAsync holds a .lock file
// beside it until UnlockAsync or Dispose.
using System.Text.Json;

namespace Privobex.UPack.Packaging;

public sealed class PackageRegistry : IDisposable
{
    private readonly string fileName;
    private FileStream? lockFile;

    private PackageRegistry(string root) => this.fileName = Path.Combine(root, "installedPackages.json");

    public static PackageRegistry GetRegistry(bool doGlobal) => new(
        doGlobal
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "upack")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".upack")
    );

    /// <summary>
    /// Waits while another process or registry object holds the lock.
    /// </summary>
    public async Task LockAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this.fileName)!);
        while (this.lockFile == null)
        {
            try
            {
                this.lockFile = new FileStream(this.fileName + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                await Task.Delay(100).ConfigureAwait(false);
            }
        }
    }
    public Task UnlockAsync()
    {
        this.Dispose();
        return Task.CompletedTask;
    }
    public void Dispose()
    {
        this.lockFile?.Dispose();
        this.lockFile = null;
    }

    /// <summary>
    /// A registry that has never been written is empty.
    /// </summary>
    public async Task<IReadOnlyList<RegisteredPackage>> GetInstalledPackagesAsync()
    {
        if (!File.Exists(this.fileName))
            return [];

        using var stream = File.OpenRead(this.fileName);
        return await JsonSerializer.DeserializeAsync<List<RegisteredPackage>>(stream).ConfigureAwait(false) ?? [];
    }

    /// <summary>
    /// Replaces any entry with the same group and name.
    /// </summary>
    public async Task RegisterPackageAsync(RegisteredPackage package)
    {
        var packages = (await this.GetInstalledPackagesAsync().ConfigureAwait(false)).Where(p => !SamePackage(p, package)).Append(package);
        await this.WriteAsync(packages).ConfigureAwait(false);
    }

    public async Task UnregisterPackageAsync(RegisteredPackage package)
    {
        var packages = (await this.GetInstalledPackagesAsync().ConfigureAwait(false)).Where(p => !SamePackage(p, package));
        await this.WriteAsync(packages).ConfigureAwait(false);
    }

    private static bool SamePackage(RegisteredPackage a, RegisteredPackage b) => string.Equals(a.Group ?? "", b.Group ?? "", StringComparison.OrdinalIgnoreCase) && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);

    private async Task WriteAsync(IEnumerable<RegisteredPackage> packages)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this.fileName)!);
        using var stream = File.Create(this.fileName);
        await JsonSerializer.SerializeAsync(stream, packages.ToList(), new JsonSerializerOptions { WriteIndented = true }).ConfigureAwait(false);
    }
}
