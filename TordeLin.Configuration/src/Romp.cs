using Privobex.Romp;

namespace TordeLin.Configuration
{
    /// <summary>
    /// The hub's way into the deployment engine. Products are registered under the
    /// PrivobexReleases group, so they are uninstalled by product name alone.
    /// </summary>
    public static class Romp
    {
        /// <summary>
        /// The arguments become the engine's variables; TargetDirectory names the install folder.
        /// </summary>
        public static Task<RompJob> InstallAsync(string packageFileName, IReadOnlyDictionary<string, string> arguments) => RompDeploymentEngine.InstallPackageAsync(packageFileName, arguments);

        public static Task<RompJob> UninstallAsync(string productName) => RompDeploymentEngine.UninstallPackageAsync("PrivobexReleases", productName);
    }
}
