/*
 * Serves .gem file downloads, and only for GET requests. The file name in the URL is split into
 * name, version and platform, and that version is looked up. License rules are then checked, and
 * only after that is the stored gem streamed back, followed by a best-effort update of the
 * download count.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.RubyGems;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Handlers;
using Privobex.ProGet.Feeds;


namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal sealed class RubyGemsDownloadHandler : RubyGemsFeedHandler
    {
        /// <summary>
        /// Example: gems/rake-13.0.6.gem gives the name rake, the version 13.0.6 and an empty
        /// platform group.
        /// </summary>
        private static readonly LazyRegex DownloadUrlRegex = new LazyRegex(@"^gems/(?<1>.+)-(?<2>[0-9]+[\.0-9a-zA-Z]*)(-(?<3>.+))?\.gem$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override async Task<bool> ProcessRequestAsync(HttpContext context, RubyGemsFeed feed, string relativeUrl)
        {
            if (context.Request.HttpMethod != "GET")
                return false;

            var m = DownloadUrlRegex.Match(relativeUrl);
            if (!m.Success)
                return false;

            ValidatePrivileges(feed, SecuredTasks.ManageFeeds_Download);

            var gemName = m.Groups[1].Value;
            var gemVersion = RubyGemVersion.Parse(m.Groups[2].Value);
            // A URL without a platform suffix is treated as the ruby platform.
            var gemPlatform = AH.CoalesceString(m.Groups[3].Value, "ruby");

            var version = await feed.TryGetGemVersionAsync(gemName, gemVersion, gemPlatform);
            if (version == null)
                throw new HandlerException(404, "Gem not found.");

            var gemLicenses = version.Licenses.ToList();

            string failureReason = null;

            // A gem with no licenses is still checked against the rules, with a null license.
            if (gemLicenses.Count == 0)
            {
                failureReason = await feed.GetLicenseRuleBlockReasonAsync(null);
            }
            else
            {
                // Stops at the first license that returns a block reason, and that reason becomes
                // the message of the 400 response.
                foreach (var license in gemLicenses)
                {
                    failureReason = await feed.GetLicenseRuleBlockReasonAsync(license);
                    if (failureReason != null)
                        break;
                }
            }
            if (failureReason != null)
                throw new HandlerException(400, failureReason);

            using (var gemStream = await feed.OpenGemAsync(gemName, gemVersion, gemPlatform, OpenPackageOptions.None))
            {
                // A null stream also gives 404, separately from the version lookup above.
                if (gemStream == null)
                    throw new HandlerException(404, "Gem not found.");

                await context.Response.TransmitStreamAsync(gemStream, $"{gemName}-{new RubyGemVersionPlatform(gemVersion, gemPlatform)}.gem", "application/octet-stream");

                // Runs after the file is sent. A failure here is logged instead of thrown, so an
                // error in the count does not turn a finished download into an error response.
                try
                {
                    await new Context(false).RubyGems_IncrementDownloadCountAsync(feed.FeedId, gemName, gemVersion.ToString(), gemPlatform);
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Error, $"Unable to increment download count for {gemName}-{new RubyGemVersionPlatform(gemVersion, gemPlatform)}", "WebApp", ex.ToString());
                }
            }

            return true;
        }
    }
}
