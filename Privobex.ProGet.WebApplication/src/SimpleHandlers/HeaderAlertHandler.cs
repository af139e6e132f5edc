/*
 * Answers requests at /alerts with a JSON object that describes one header alert, or with a null
 * result when nothing applies. The checks run in a fixed order: license validity, extension load
 * failures, pending proxy changes, then available updates. The first one that matches sets the
 * result. The update check decodes stored update data and caches its yes-or-no answer in the
 * ASP.NET cache for an hour, so most requests skip the decoding.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Caching;
using static Privobex.PrivobexLib.Util;
using Privobex.IO;
using Privobex.Licensing;
using Privobex.ProGet.Extensibility.Management;
using Privobex.ProGet.UpdateChecker;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Pages.Administration.Licensing;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/alerts")]
    [LicenseNotRequired]
    internal sealed class HeaderAlertHandler : IHttpHandler
    {
        /// <summary>
        /// The handler keeps no instance state, since every value lives in locals or the shared
        /// cache. This lets one instance serve many requests.
        /// </summary>
        bool IHttpHandler.IsReusable => true;

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            // Stays null when no branch below matches, and that null is what gets written as JSON.
            object result = null;
            // Branch order sets priority. An invalid license hides every other alert, and an
            // update notice appears only when nothing more serious applies.
            if (!WUtil.Licensing.Current.IsValid)
            {
                result = new
                {
                    type = "error",
                    message = "Severe Error: There is a problem with the license key.",
                    url = LicensingOverviewPage.BuildUrl()
                };
            }
            else if (ExtensionsManager.GetExtensions().SelectMany(e => e.LoadResult.LoadExceptions).Any())
            {
                // Triggers when any loaded extension reports at least one load exception.
                result = new
                {
                    type = "error",
                    message = "Severe Error: One or more extensions could not be loaded.",
                    url = ExtensionsOverviewPage.BuildUrl()
                };
            }
            else if (ProxyConfigurationPage.ProxySettingsChanged)
            {
                result = new
                {
                    type = "warning",
                    message = "Service Changes Pending: the proxy configuration settings have changed.",
                    url = ProxyConfigurationPage.BuildUrl()
                };
            }
            else if (ShowUpdateNotification(context))
            {
                result = new
                {
                    type = "update",
                    message = "Good News! ProGet updates are available.",
                    url = UpdatesOverviewPage.BuildUrl()
                };
            }

            context.Response.ContentType = "application/json";
            JavaScript.WriteJson(context.Response.Output, result);
        }

        private static bool ShowUpdateNotification(HttpContext context)
        {
            // The cache entry is shared by all requests in the application, so one computed answer
            // serves everyone until it expires.
            var value = context.Cache["ShowUpdateNotification"];
            if (value != null && value is bool)
                return (bool)value;

            bool show;
            try
            {
                var hideUntil = UpdateCheckerConfig.HideUntil;
                var latestUpdates = UpdateCheckerConfig.LatestUpdates;
                // A HideUntil still in the future, or no stored update data, means no
                // notification.
                if ((hideUntil != null && hideUntil.Value > DateTime.UtcNow) || string.IsNullOrWhiteSpace(latestUpdates))
                {
                    show = false;
                }
                else
                {
                    // The stored updates string is base64 text of gzip-compressed XML. Its root
                    // element carries a currentVersion attribute.
                    var buffer = Convert.FromBase64String(latestUpdates);
                    using (var stream = new SlimMemoryStream(buffer, false, false))
                    using (var gunzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
                    {
                        var xdoc = System.Xml.Linq.XDocument.Load(gunzip);
                        var currentVersion = Version.Parse((string)xdoc.Root.Attribute("currentVersion"));
                        // True only when the advertised version is newer than this build's
                        // assembly version and is not the version marked to skip. A newer release
                        // that the user chose to skip stays hidden.
                        show = currentVersion != UpdateCheckerConfig.SkipVersion && currentVersion > typeof(ProGetConfig).Assembly.GetName().Version;
                    }
                }
            }
            catch
            {
                // Any failure decodes to false here, whether from bad base64, corrupt gzip,
                // malformed XML, or a missing or unparsable version. The false is cached like any
                // other result, so the bad data is not re-read on each request.
                show = false;
            }

            // The entry expires one hour after it is added, with no sliding renewal. A change to
            // HideUntil or the stored updates can therefore take up to an hour to show. Cache.Add
            // leaves an existing entry in place if another request stored one first.
            context.Cache.Add(
                "ShowUpdateNotification",
                show,
                null,
                DateTime.UtcNow.AddHours(1),
                System.Web.Caching.Cache.NoSlidingExpiration,
                CacheItemPriority.Normal,
                null
            );

            return show;
        }
    }
}
