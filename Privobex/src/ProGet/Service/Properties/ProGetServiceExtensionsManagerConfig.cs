/*
 * Supplies the extensions manager with its extension and temporary folders, rereading both from
 * ProGetConfig on each access.
 */
using Privobex.Extensibility;

namespace Privobex.ProGet.Service.Properties
{
    internal sealed class ProGetServiceExtensionsManagerConfig : IExtensionsManagerHost
    {
        public string ExtensionsPath => ProGetConfig.Extensions.ExtensionsPath;
        public string ExtensionsTempPath => ProGetConfig.Extensions.ServiceTempPath;
    }
}
