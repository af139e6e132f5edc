/*
 * Calls ProGetConfig.Proxy.EnsureConfigured on a fixed interval, on every node, and not only on
 * the primary.
 */
using System.ComponentModel;

namespace Privobex.ProGet.Service;

[DisplayName("Proxy Configuration Monitor")]
[Description("Updates service proxy settings when proxy configuration is changed.")]
internal sealed class ProxyConfigurationRunner : ProGetTaskRunner
{
    public override bool ExecuteOnlyWhenPrimary => false;
    /// <summary>
    /// FromSeconds(1000) is about 16.7 minutes.
    /// </summary>
    public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(1000);
    protected override Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        ProGetConfig.Proxy.EnsureConfigured();
        return Task.CompletedTask;
    }
}
