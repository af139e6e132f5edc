/*
 * Hosts the ProGet web application on AhWebHost, supplying configuration, listening URLs and the
 * request module through overrides. RunAsync starts a new host through
 * RunWithAutomaticRestartAsync. OneTimeInitializationAsync and ReInitializationAsync both load
 * SharedConfig and copy the configured base URL into SDK.BaseUrl. HTTPS redirection and integrated
 * authentication are switched off whenever DatabaseMan reports the database unavailable.
 */
using Privobex.Configuration;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.FeedEndpoints;
using Privobex.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;

namespace Privobex.ProGet.WebApplication
{
    public sealed class Program : AhWebHost
    {
        protected override bool UseIntegratedAuthentication => !DatabaseMan.DatabaseUnavailable && ProGetConfig.Web.IntegratedAuthenticationEnabled;
        protected override bool UseHttpsRedirection => !DatabaseMan.DatabaseUnavailable && ProGetConfig.Web.UseHttpsRedirection;
        protected override PrivobexProductCertificateConfiguration? Certificate => SharedConfig.WebServerCertificate;
        protected override bool EnableRequestLogging => SharedConfig.EnableRequestLogging == true;
        /// <summary>
        /// An explicitly configured directory wins; otherwise
        /// SharedConfig.GetRequestLoggingDirectory supplies one.
        /// </summary>
        protected override string? RequestLoggingDirectory => SharedConfig.RequestLoggingDirectory ?? SharedConfig.GetRequestLoggingDirectory();

        public static Task RunAsync(string[] args, CancellationToken cancellationToken)
        {
            return new Program().RunWithAutomaticRestartAsync(args, cancellationToken);
        }

        protected override Task OneTimeInitializationAsync(CancellationToken cancellationToken)
        {
            Privobex.PrivobexLib.ApplicationName = "ProGet";
            Privobex.PrivobexLib.ApplicationVersion = typeof(Program).Assembly.GetName().Version;

            SharedConfig.Initialize(false);
            SDK.BaseUrl = ProGetConfig.Web.BaseUrl;

            return Task.CompletedTask;
        }
        protected override Task ReInitializationAsync(CancellationToken cancellationToken)
        {
            SharedConfig.Initialize(true);
            SDK.BaseUrl = ProGetConfig.Web.BaseUrl;
            return Task.CompletedTask;
        }
        protected override IAhWebModule CreateModule(IServiceProvider services)
        {
            // While a database import is in progress, the import-mode module is created instead of
            // the normal ProGet module.
            if (DatabaseImporter.ImportInProgress)
                return new DatabaseImportModeHttpModule();
            else
                return new ProGetHttpModule(services.GetRequiredService<IHttpClientFactory>());
        }
        protected override string[] GetUrls()
        {
            return SharedConfig.WebServerUrls.ToArray();
        }
        protected override bool BypassIntegratedAuthentication(HttpContext ctx)
        {
            // The path is lowercased so every prefix check below ignores case; for example,
            // /V2/Packages matches /v2.
            var path = ctx.Request.Path.Value?.ToLower();
            if (path == null)
                return false;

            // A non-empty bypassIntegrated query value overrides all path rules: only "true", in
            // any case, bypasses, and any other value keeps integrated authentication.
            var bypass = ctx.Request.Query["bypassIntegrated"];
            if (string.IsNullOrEmpty(bypass))
            {
                // Non-GET requests to /log-in are never bypassed, even where SkipAuthentication
                // would allow the path.
                if (path.StartsWith("/log-in") && ctx.Request.Method != "GET")
                    return false;

                // Otherwise, requests that carry an API key header or target feed, replication or
                // Debian endpoints skip integrated authentication.
                return
                    ProGetHttpModule.SkipAuthentication(path)
                    || FeedEndpointHandler.ShouldBypassIntegratedAuthentication(path)
                    || ctx.Request.Headers.ContainsKey("X-NUGET-APIKEY")
                    || ctx.Request.Headers.ContainsKey("X-APIKEY")
                    || path.StartsWith("/v2")
                    || path.StartsWith("/api/feed-replication/")
                    || path.StartsWith("/debian-feeds/")
                    || path.StartsWith("/debian-packages/")
                    || path.StartsWith("/dists/")
                    ;
            }
            else
            {
                return string.Equals(bypass, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
