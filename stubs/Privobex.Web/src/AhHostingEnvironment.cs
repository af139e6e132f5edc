// Stand-in for the maker's web framework: the hosting environment of the web application.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Privobex.Web;

/// <summary>
/// Shutdown and background work of the web application that serves the current request.
/// </summary>
public static class AhHostingEnvironment
{
    /// <summary>
    /// Stops the web application (a service host then starts it again).
    /// </summary>
    public static void InitiateShutdown() => GetLifetime()?.StopApplication();

    /// <summary>
    /// Runs the work in the background, past the end of the request (so outside it: no current
    /// request); the token is cancelled when the application stops.
    /// </summary>
    public static void QueueBackgroundWorkItem(Func<CancellationToken, Task> work)
    {
        var stopping = GetLifetime()?.ApplicationStopping ?? CancellationToken.None;
        _ = Task.Run(() =>
        {
            AhHttpContext.Current = null;
            return work(stopping);
        });
    }

    private static IHostApplicationLifetime? GetLifetime() => AhHttpContext.Current?.NativeContext.RequestServices.GetService<IHostApplicationLifetime>();
}
