using System.Net.Http;
using Privobex.Agents.MachineEnvironment;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.PackageContainerScanners;
using Privobex.IO;
using Privobex.Net;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Vulnerabilities;
using Privobex.Serialization;
using ConnectorIndexFiles = Privobex.ProGet.Data.Tables.ConnectorIndexFiles;

namespace Privobex.ProGet.Service
{
    /// <summary>
    /// Base class for ProGet task runners that provides access to logging.
    /// </summary>
    public abstract class ProGetTaskRunner : TaskRunnerWithLoupe
    {
        /// <inheritdoc/>
        public override bool ExecuteOnlyWhenPrimary => true;
    }
}
