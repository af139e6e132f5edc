/*
 * Every 1000 seconds, on every node, makes sure the service's proxy settings match the current
 * proxy configuration.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Web;

namespace Privobex.ProGet.Service
{
    [DisplayName("Proxy Configuration Monitor")]
    [Description("Updates service proxy settings when proxy configuration is changed.")]
    internal sealed class ProxyConfigurationRunner : ProGetTaskRunner
    {
        /// <summary>
        /// Overrides the base primary-only default so that every node's proxy settings are kept up
        /// to date.
        /// </summary>
        public override bool ExecuteOnlyWhenPrimary => false;
        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(1000);

        protected override Task RunAsync(object arguments, CancellationToken cancellationToken)
        {
            ProGetConfig.Proxy.EnsureConfigured();
            return Task.CompletedTask;
        }
    }
}
