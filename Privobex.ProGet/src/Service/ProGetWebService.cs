/*
 * Hosts the ProGet web application as a background service, running it until the host signals
 * cancellation; the static properties give its service name, display name and description.
 */
using Privobex.ProGet.WebApplication;
using Microsoft.Extensions.Hosting;

namespace Privobex.ProGet.Service;

internal sealed class ProGetWebService : BackgroundService
{
    private const string DefaultServiceName = "INEDOPROGETWEBSVC";

    public static string Name => DefaultServiceName;

    public static string FriendlyName => "ProGet Web Service";

    public static string Description => "The ProGet web service.";

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return WebApplication.Program.RunAsync([], stoppingToken);
    }
}
