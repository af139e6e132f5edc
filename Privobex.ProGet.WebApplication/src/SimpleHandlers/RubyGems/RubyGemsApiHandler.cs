/*
 * Serves the read-only RubyGems API routes in JSON or YAML: gem info, all versions of a gem,
 * search and just-updated gems. Each route is a regex tried in turn against the feed-relative URL.
 * On the first match, the handler checks download rights, queries the feed, picks a formatter from
 * the extension and writes straight to the response. A URL that matches no route returns false, so
 * the dispatcher can try its other handlers or report 404.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal sealed class RubyGemsApiHandler : RubyGemsFeedHandler
    {
        /// <summary>
        /// Group 1 is the gem name, a single path segment that is still URL-escaped, and group 2 is
        /// the format. For example, api/v1/gems/rake.json gives rake and json. IgnoreCase also lets
        /// .JSON match.
        /// </summary>
        private static readonly LazyRegex GemsRegex = new LazyRegex(@"^api/v1/gems/(?<1>[^/]+)\.(?<2>json|yaml)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly LazyRegex VersionsRegex = new LazyRegex(@"^api/v1/versions/(?<1>[^/]+)\.(?<2>json|yaml)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// The search and just_updated routes carry no name, so their format is captured in group
        /// 1.
        /// </summary>
        private static readonly LazyRegex SearchRegex = new LazyRegex(@"^api/v1/search\.(?<1>json|yaml)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly LazyRegex JustUpdatedRegex = new LazyRegex(@"^api/v1/activity/just_updated\.(?<1>json|yaml)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override async Task<bool> ProcessRequestAsync(HttpContext context, RubyGemsFeed feed, string relativeUrl)
        {
            var m = GemsRegex.Match(relativeUrl);
            if (m.Success)
            {
                ValidatePrivileges(feed, SecuredTasks.ManageFeeds_Download);

                // The name is unescaped here because the regex captured the raw segment, so for
                // example %2D in the URL becomes a hyphen.
                var packageName = Uri.UnescapeDataString(m.Groups[1].Value);

                var gem = await feed.TryGetGemAsync(packageName);
                if (gem == null)
                    throw new HandlerException(404, "Gem not found.");

                // The route returns 404 unless both the gem and a version record for the gem's
                // reported version are found.
                var version = await feed.TryGetGemVersionAsync(gem.Name, gem.Version);
                if (version == null)
                    throw new HandlerException(404, "Gem not found.");

                var formatter = GetFormatter(m.Groups[2].Value);
                context.Response.ContentType = formatter.ContentType;
                formatter.WriteGem(feed, context.Response.Output, gem);
                return true;
            }

            m = VersionsRegex.Match(relativeUrl);
            if (m.Success)
            {
                ValidatePrivileges(feed, SecuredTasks.ManageFeeds_Download);

                var packageName = Uri.UnescapeDataString(m.Groups[1].Value);

                var versions = await feed.GetAllVersionsOfGemAsync(packageName);
                // An empty version list is treated the same as an unknown gem.
                if (versions.Count == 0)
                    throw new HandlerException(404, "Gem not found.");

                var formatter = GetFormatter(m.Groups[2].Value);
                context.Response.ContentType = formatter.ContentType;
                formatter.WriteVersions(context.Response.Output, versions, false);
                return true;
            }

            m = SearchRegex.Match(relativeUrl);
            if (m.Success)
            {
                ValidatePrivileges(feed, SecuredTasks.ManageFeeds_Download);

                // A missing parameter becomes null through ?., and whitespace-only text trims to
                // empty, so both cases lead to the 400 below.
                var query = context.Request.QueryString["query"]?.Trim();
                if (string.IsNullOrEmpty(query))
                    throw new HandlerException(400, "Missing \"query\" parameter.");

                var results = await feed.SearchGemsAsync(query, 50);
                var formatter = GetFormatter(m.Groups[1].Value);
                context.Response.ContentType = formatter.ContentType;
                formatter.WriteGems(feed, context.Response.Output, results);
                return true;
            }

            m = JustUpdatedRegex.Match(relativeUrl);
            if (m.Success)
            {
                ValidatePrivileges(feed, SecuredTasks.ManageFeeds_Download);

                // This route is answered with the feed's popular gems, requesting 50 of them.
                var results = await feed.GetPopularGemsAsync(50);
                var formatter = GetFormatter(m.Groups[1].Value);
                context.Response.ContentType = formatter.ContentType;
                formatter.WriteGems(feed, context.Response.Output, results);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the extension to a shared formatter, ignoring case. Any other value gets a 406
        /// response.
        /// </summary>
        private static IRubyGemsApiFormatter GetFormatter(string type)
        {
            if (string.Equals(type, "json", StringComparison.OrdinalIgnoreCase))
                return JsonFormatter.Instance;
            else if (string.Equals(type, "yaml", StringComparison.OrdinalIgnoreCase))
                return YamlFormatter.Instance;

            throw new HandlerException(406, "Type not supported.");
        }
    }
}
