/*
 * Serves the repackaging API. It checks the API key, applies impersonation and matches the URL. It
 * then reads the repackage arguments from a JSON body or from form fields, resolves and checks the
 * named feed, and asks that feed to repackage one package version under a new version. Every
 * rejection or failure surfaces as an HttpException with a 4xx status. The nested argument class
 * maps both the JSON property names and the form field names onto the same properties.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.PackagePromotion
{
    [RegexUrl("/api/repackaging/", ".*")]
    internal sealed class RepackagingApiHandler : ProGetApiKeySecuredHandler
    {
        private static readonly LazyRegex RepackagePackageRegex = new LazyRegex("/api/repackaging/repackage$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.ExplicitCapture | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        protected override async Task ProcessRequestAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            // An empty key text gets its own message before the key type is examined.
            if (string.IsNullOrEmpty(apiKey.KeyText))
                throw new HttpException(403, "An API key is required to repackage packages.");

            // Only an ApiKey whose AllowRepackagingApi flag is set passes; any other key object is
            // rejected.
            if (!(apiKey?.Key is ApiKey ak) || !ak.AllowRepackagingApi)
                throw new HttpException(403, "The specified API key does not permit access to the Repackaging API.");

            // This runs before the privilege checks below, which consult WebUserContext.
            HandleUserImpersonation(context, apiKey.Key);

            // The pattern ends in $, so only paths ending in /api/repackaging/repackage (any
            // letter case) match; every other path under the handler's prefix gets a 404.
            if (RepackagePackageRegex.Match(context.Request.Url.AbsolutePath).Success)
            {
                if (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                    throw new HttpException(405, "Method not supported.");

                RepackagePackageUrlArguments args;

                // A substring test, so "application/json; charset=utf-8" also takes the JSON
                // branch; any other content type is read as form fields.
                if (context.Request.ContentType.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    try
                    {
                        // Rewinds the body so it is read from its start even if it was read
                        // earlier in the request.
                        context.Request.InputStream.Position = 0;
                        using (var reader = new RequestInputStreamReader(context.Request.InputStream))
                        {
                            args = JsonConvert.DeserializeObject<RepackagePackageUrlArguments>(reader.ReadToEnd());
                        }
                        // The bare catch below also catches this exception, so a body of literal
                        // null and malformed JSON both end in the same 400.
                        if (args == null)
                            throw new HttpException(400, "Invalid JSON arguments in request body.");
                    }
                    catch
                    {
                        throw new HttpException(400, "Invalid JSON arguments in request body.");
                    }
                }
                else
                {
                    args = new RepackagePackageUrlArguments(context.Request.Form);
                }

                var feed = DB.Feeds_GetFeed(null, args.FeedName);
                if (feed == null)
                    throw new HttpException(400, "Specified from feed '" + args.FeedName + "' does not exist.");
                if (!feed.Active_Indicator)
                    throw new HttpException(400, "Specified from feed '" + args.FeedName + "' is inactive.");

                // The caller needs ManagePackages on this specific feed, not globally.
                WebUserContext.ValidatePrivileges(Privobex.Security.ProGetSecuredTask.ManagePackages, feed.Feed_Id);

                using (var f = Feed.GetFeed(feed))
                {
                    if (!(f is IRepackageFeed repackageFeed))
                        throw new HttpException(400, "Specified feed '" + args.FeedName + "' does not support this operation.");

                    try
                    {
                        // Overwrite is passed only when the caller also holds PromotePackages on
                        // the feed; otherwise InstallPackageOptions.None is used.
                        await repackageFeed.RepackageAsync(args.GroupName, args.PackageName, args.Version, args.NewVersion, args.Comments, WebUserContext.IsAuthorizedForTask(Privobex.Security.ProGetSecuredTask.PromotePackages, feed.Feed_Id) ? InstallPackageOptions.Overwrite : InstallPackageOptions.None);
                    }
                    catch (Exception ex)
                    {
                        // Any repackaging failure is reported to the client as a 400 carrying the
                        // original exception's message.
                        throw new HttpException(400, ex.Message, ex);
                    }
                }
            }
            else
            {
                throw new HttpException(404, "Invalid URL endpoint.");
            }
        }

        /// <summary>
        /// Holds the request arguments. The parameterless constructor is used by JSON
        /// deserialization, and the other constructor is used for form posts.
        /// </summary>
        private sealed class RepackagePackageUrlArguments
        {
            public RepackagePackageUrlArguments()
            {
            }
            public RepackagePackageUrlArguments(NameValueCollection form)
            {
                this.FeedName = form["feed"];
                this.GroupName = AH.CoalesceString(form["groupName"], form["group"]);
                this.PackageName = form["packageName"];
                this.Version = form["version"];
                this.NewVersion = form["newVersion"];
                this.Comments = form["comments"];
            }

            [JsonProperty("feed")]
            public string FeedName { get; set; }
            /// <summary>
            /// Backwards-compatible setter for groupName
            /// </summary>
            [JsonProperty("group", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Group
            {
                // This is a write-only property: a JSON "group" value is stored in GroupName, and
                // nothing is ever read back under that name.
                set
                {
                    this.GroupName = value;
                }
            }
            [JsonProperty("groupName", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string GroupName { get; set; }
            [JsonProperty("packageName")]
            public string PackageName { get; set; }
            [JsonProperty("version")]
            public string Version { get; set; }
            [JsonProperty("newVersion")]
            public string NewVersion { get; set; }
            [JsonProperty("comments", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Comments { get; set; }
        }
    }
}
