/*
 * Every 1000 seconds, on every node, calls ProGetConfig.Proxy.EnsureConfigured so the service
 * picks up proxy configuration changes. The call completes synchronously.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.TaskRunners;

namespace Privobex.ProGet.Service.TaskRunners
{
    /// <summary>
    /// Updates proxy data for the running service on config changes.
    /// </summary>
    [DisplayName("Proxy Configuration Monitor")]
    [Description("Updates service proxy settings when proxy configuration is changed.")]
    internal sealed class ProxyConfigurationRunner : TaskRunner
    {
        /// <summary>
        /// False, so the proxy check also runs on nodes that are not primary.
        /// </summary>
        public override bool ExecuteOnlyWhenPrimary => false;
        public override TimeSpan TimedInterval => TimeSpan.FromSeconds(1000);
        protected override Task RunAsync(object? arguments, CancellationToken cancellationToken)
        {
            ProGetConfig.Proxy.EnsureConfigured();
            // Nothing is awaited, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }
}
