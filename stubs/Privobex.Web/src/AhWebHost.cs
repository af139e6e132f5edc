// Stand-in for the maker's web framework: hosts a web application on Kestrel and runs every request
// through the application's module.
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Privobex.Configuration;

namespace Privobex.Web;

/// <summary>
/// Base of a web application's host: derived classes give the URLs to listen on, the module and
/// the options; <see cref="RunWithAutomaticRestartAsync"/> runs the server until cancelled.
/// </summary>
public abstract class AhWebHost
{
    private readonly object logLock = new();
    private SemaphoreSlim? limiter;
    private int limiterSize;

    protected virtual bool UseIntegratedAuthentication => false;
    protected virtual bool UseHttpsRedirection => false;
    protected virtual PrivobexProductCertificateConfiguration? Certificate => null;
    protected virtual bool EnableRequestLogging => false;
    protected virtual string? RequestLoggingDirectory => null;

    /// <summary>
    /// Runs once, before the server first starts.
    /// </summary>
    protected virtual Task OneTimeInitializationAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    /// <summary>
    /// Runs before the server starts again after it failed.
    /// </summary>
    protected virtual Task ReInitializationAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    protected abstract IAhWebModule CreateModule(IServiceProvider services);
    /// <summary>
    /// URLs to listen on, such as "http://*:8624/".
    /// </summary>
    protected abstract string[] GetUrls();
    /// <summary>
    /// True for requests that skip integrated (Windows) authentication.
    /// </summary>
    protected virtual bool BypassIntegratedAuthentication(HttpContext context) => false;

    /// <summary>
    /// Runs the server until <paramref name="cancellationToken"/> is cancelled or the server shuts
    /// down (for example on SIGTERM). When the server fails
    /// (for example, it cannot bind or its configuration is invalid), the failure is written to the
    /// console and the server starts again five seconds later, after ReInitializationAsync.
    /// </summary>
    public async Task RunWithAutomaticRestartAsync(string[] args, CancellationToken cancellationToken)
    {
        await this.OneTimeInitializationAsync(cancellationToken).ConfigureAwait(false);

        bool first = true;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (!first)
                    await this.ReInitializationAsync(cancellationToken).ConfigureAwait(false);

                first = false;
                await this.RunOnceAsync(args, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                Console.Error.WriteLine("The web server stopped with an error and will restart: " + ex);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }

    private async Task RunOnceAsync(string[] args, CancellationToken cancellationToken)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = args });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(this.GetUrls());

        var certificate = LoadCertificate(this.Certificate);
        builder.WebHost.ConfigureKestrel(
            options =>
            {
                // Handlers write with synchronous calls, and uploads have no size limit.
                options.AllowSynchronousIO = true;
                options.Limits.MaxRequestBodySize = null;
                if (certificate != null)
                    options.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
            }
        );
        builder.Services.Configure<FormOptions>(
            options =>
            {
                options.MultipartBodyLengthLimit = long.MaxValue;
                options.ValueLengthLimit = int.MaxValue;
            }
        );
        builder.Services.AddHttpClient();
        if (this.UseIntegratedAuthentication)
            builder.Services.AddAuthentication(NegotiateDefaults.AuthenticationScheme).AddNegotiate();

        await using var app = builder.Build();
        var module = this.CreateModule(app.Services);

        if (this.UseHttpsRedirection)
            app.UseHttpsRedirection();
        if (this.UseIntegratedAuthentication)
            app.UseAuthentication();

        var logDirectory = this.EnableRequestLogging ? this.RequestLoggingDirectory : null;
        app.Run(context => this.ProcessRequestAsync(context, module, logDirectory));

        await Microsoft.Extensions.Hosting.HostingAbstractionsHostExtensions.RunAsync(app, cancellationToken).ConfigureAwait(false);
    }

    private async Task ProcessRequestAsync(HttpContext context, IAhWebModule module, string? logDirectory)
    {
        var started = DateTime.UtcNow;
        if (this.UseIntegratedAuthentication && !this.BypassIntegratedAuthentication(context))
        {
            // The Windows user (if the client sent one) is handed to the module, and a 401 answer
            // asks the client for Windows credentials.
            if (context.User.Identity?.IsAuthenticated == true)
                context.Items["ORIGINAL_LOGON_USER"] = context.User.Identity.Name;

            context.Response.OnStarting(
                () =>
                {
                    if (context.Response.StatusCode == 401 && !context.Response.Headers.WWWAuthenticate.Any())
                        context.Response.Headers.WWWAuthenticate = NegotiateDefaults.AuthenticationScheme;

                    return Task.CompletedTask;
                }
            );
        }

        var limiter = this.GetLimiter(module.MaximumConcurrentRequests);
        if (limiter != null)
            await limiter.WaitAsync(context.RequestAborted).ConfigureAwait(false);
        try
        {
            await module.ProcessRequestAsync(context).ConfigureAwait(false);
        }
        finally
        {
            limiter?.Release();
            if (!string.IsNullOrEmpty(logDirectory))
                this.LogRequest(context, logDirectory, DateTime.UtcNow - started);
        }
    }

    /// <summary>
    /// A semaphore of the configured size, made anew when the size changes; null for no limit.
    /// </summary>
    private SemaphoreSlim? GetLimiter(int? maximum)
    {
        if (maximum is not > 0)
            return null;

        lock (this.logLock)
        {
            if (this.limiter == null || this.limiterSize != maximum.Value)
            {
                this.limiter = new SemaphoreSlim(maximum.Value, maximum.Value);
                this.limiterSize = maximum.Value;
            }

            return this.limiter;
        }
    }

    /// <summary>
    /// Appends one line per request to requests-yyyyMMdd.log in the directory: time (UTC), client
    /// address, method, path and query, status code, duration in milliseconds and user agent.
    /// </summary>
    private void LogRequest(HttpContext context, string directory, TimeSpan duration)
    {
        try
        {
            var now = DateTime.UtcNow;
            var line = string.Join(
                ' ',
                now.ToString("yyyy-MM-dd HH:mm:ss"),
                context.Connection.RemoteIpAddress?.ToString() ?? "-",
                context.Request.Method,
                context.Request.Path + context.Request.QueryString,
                context.Response.StatusCode,
                (int)duration.TotalMilliseconds,
                "\"" + context.Request.Headers.UserAgent + "\""
            );

            lock (this.logLock)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "requests-" + now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public static X509Certificate2? LoadCertificate(PrivobexProductCertificateConfiguration? config)
    {
        if (config == null)
            return null;

        if (!string.IsNullOrWhiteSpace(config.CertFile))
        {
            if (!string.IsNullOrWhiteSpace(config.KeyFile))
            {
                return string.IsNullOrEmpty(config.Password)
                    ? X509Certificate2.CreateFromPemFile(config.CertFile, config.KeyFile)
                    : X509Certificate2.CreateFromEncryptedPemFile(config.CertFile, config.Password, config.KeyFile);
            }

            return X509CertificateLoader.LoadPkcs12FromFile(config.CertFile, config.Password);
        }

        using var store = new X509Store(config.Store ?? nameof(StoreName.My), config.Location);
        store.Open(OpenFlags.ReadOnly);
        var found = !string.IsNullOrWhiteSpace(config.Thumbprint)
            ? store.Certificates.Find(X509FindType.FindByThumbprint, config.Thumbprint, !config.AllowInvalid)
            : store.Certificates.Find(X509FindType.FindBySubjectName, config.Subject ?? string.Empty, !config.AllowInvalid);

        return found.Count > 0 ? found[0] : throw new InvalidOperationException("The web server certificate was not found in the " + config.Location + "/" + config.Store + " store.");
    }
}
