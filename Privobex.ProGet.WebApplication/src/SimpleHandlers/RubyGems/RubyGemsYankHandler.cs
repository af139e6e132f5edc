/*
 * Handles yank requests for a single gem version, which must arrive as DELETE with form fields. It
 * checks the method first, then the yank privilege, then the required fields, and reports each
 * failure as a HandlerException with a matching HTTP status. The parsed version and platform are
 * passed to the feed. A failed lookup is reported as 404.
 */
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Code;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal sealed class RubyGemsYankHandler : RubyGemsFeedHandler
    {
        /// <inheritdoc/>
        public override async Task<bool> ProcessRequestAsync(HttpContext context, RubyGemsFeed feed, string relativeUrl)
        {
            if (!string.Equals(relativeUrl, "api/v1/gems/yank", System.StringComparison.OrdinalIgnoreCase))
                return false;

            // The method is checked before privileges, so a wrong method yields 405 even for a
            // caller who could not yank.
            if (context.Request.HttpMethod != "DELETE")
                throw new HandlerException(HttpStatusCode.MethodNotAllowed, "Only DELETE is supported by this URL.");

            ValidatePrivileges(feed, SecuredTask.Feeds_YankPackage);

            var gemName = context.Request.Form["gem_name"];
            var version = context.Request.Form["version"];
            var platform = AH.CoalesceString(context.Request.Form["platform"], "ruby");
            // Both name and version must be non-empty; an empty field is treated the same as a
            // missing one.
            if (string.IsNullOrEmpty(gemName))
                throw new HandlerException(HttpStatusCode.BadRequest, "Missing \"gem_name\" form field.");
            if (string.IsNullOrEmpty(version))
                throw new HandlerException(HttpStatusCode.BadRequest, "Missing \"version\" form field.");

            try
            {
                await feed.YankGemAsync(gemName, RubyGemVersion.Parse(version), platform);
            }
            catch (ArgumentException)
            {
                throw new HandlerException(HttpStatusCode.NotFound, "Gem not found.");
            }

            return true;
        }
    }
}
