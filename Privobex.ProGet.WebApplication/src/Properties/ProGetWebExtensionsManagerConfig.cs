/*
 * Gives the extensions manager its extensions folder and temp folder, both read from
 * ProGetConfig.Extensions again on every property access.
 */
using Privobex.Extensibility;

namespace Privobex.ProGet.WebApplication.Properties
{
    internal sealed class ProGetWebExtensionsManagerConfig
      : IExtensionsManagerHost
    {
        public string ExtensionsPath => ProGetConfig.Extensions.ExtensionsPath;
        public string ExtensionsTempPath => ProGetConfig.Extensions.WebTempPath;
    }
}
