/*
 * Serves npm registry requests under /npm/{feed}/. The first path segment is looked up as an npm
 * feed, and optional HTTP Basic credentials are checked against the current user directory. The
 * rest of the path is then offered to a fixed list of subhandlers in order until one claims it. An
 * NpmException becomes a JSON body with its own status code, any other exception becomes a JSON
 * 500, and a path no subhandler accepts gets 404.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility.UserDirectories;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Npm;
using Privobex.Web;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
	[RegexUrl("/npm/", "(?>[^/]+.*)")]
    internal sealed class NpmHandler : IHttpHandler
    {
        /// <summary>
        /// Captures the first path segment after /npm/ as group 1; for /npm/my%20feed/lodash the
        /// match is /npm/my%20feed and group 1 is my%20feed.
        /// </summary>
        private static readonly LazyRegex FeedRegex = new LazyRegex(@"^/npm/(?<1>[^/]+)", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// The first subhandler whose ProcessRequest returns true ends the search, so reordering
        /// changes which one serves a path that several would accept.
        /// </summary>
        private static readonly NpmFeedHandlerBase[] Subhandlers = new NpmFeedHandlerBase[]
        {
            new NpmPackageMetadataHandler(),
            new NpmPackageDownloadHandler(),
            new NpmPackagePublishHandler(),
            new NpmAllPackageMetadataHandler(),
            new NpmTagHandler(),
            new NpmFeedRootHandler()
        };

		bool IHttpHandler.IsReusable
		{
			get { return true; }
		}
		void IHttpHandler.ProcessRequest(HttpContext context)
		{
            var feedRegexMatch = FeedRegex.Match(context.Request.Url.AbsolutePath);
            // Group 1 is still percent-encoded, so my%20feed becomes 'my feed' before lookup; a
            // path that fails the regex yields an empty name.
            var feedName = Uri.UnescapeDataString(feedRegexMatch.Groups[1].Value);

            var feedResult = StoredProcs.Feeds_GetNpmFeed(null, feedName).Execute();
            var feed = feedResult.Feeds.FirstOrDefault();
            // An unknown feed ends the request with 400 before authentication, and outside the
            // JSON error handling below.
            if (feed == null)
            {
                context.Response.StatusCode = 400;
                return;
            }

		    try
		    {
		        // A header that is not Basic, is blank after the scheme, or decodes without a
		        // colon leaves the request anonymous instead of failing it.
		        if (!WebAppConfig.IntegratedAuthenticationEnabled)
		        {
		            var authValue = context.Request.Headers["Authorization"];
		            if (!string.IsNullOrWhiteSpace(authValue))
		            {
		                authValue = authValue.Trim();
		                if (authValue.StartsWith("basic ", StringComparison.OrdinalIgnoreCase))
		                {
		                    var b64Str = authValue.Substring(6).Trim();
		                    if (!string.IsNullOrEmpty(b64Str))
		                    {
		                        // Invalid Base64 throws FormatException, which the general catch
		                        // turns into a JSON 500.
		                        var bytes = Convert.FromBase64String(b64Str);
		                        // Splitting into at most two parts keeps colons in the password:
		                        // user:pa:ss gives user and pa:ss.
		                        var nameAndPass = Encoding.UTF8.GetString(bytes).Split(new[] {':'}, 2);
		                        if (nameAndPass.Length > 1)
		                        {
		                            var user = WebUserContext.CurrentUserDirectory.TryGetAndValidateUser(nameAndPass[0], nameAndPass[1]);
		                            if (user == null)
		                                throw new NpmException(System.Net.HttpStatusCode.Forbidden, "Invalid user name or password.");
		
		                            context.User = new GenericPrincipal(new GenericIdentity(nameAndPass[0]), new string[0]);
		                            context.Items["Privobex.ProGet.WebApplication.Security.WebUserContext.CurrentUserInfo"] = WebUserContext.CurrentUserDirectory.TryGetUser(nameAndPass[0]);
		                        }
		                    }
		                }
		            }
		        }

		        // Removes the matched prefix, so /npm/my%20feed/lodash leaves /lodash; the match
		        // length fits because it was taken on this same raw path.
		        var relativePath = context.Request.Url.AbsolutePath.Substring(feedRegexMatch.Length);

		        foreach (var handler in Subhandlers)
		        {
		            if (handler.ProcessRequest(context, feed, feedResult.NpmFeedConnectors_Extended, relativePath))
		                return;
		        }
		    }
		    catch (NpmException npmEx)
		    {
		        // Discards output a subhandler had already buffered, so the JSON error is the only
		        // body.
		        context.Response.Clear();
		        context.Response.ClearHeaders();
		        context.Response.ClearContent();

		        context.Response.ContentType = "application/json";
		        context.Response.StatusCode = npmEx.StatusCode;
                // Only a 401 carries a Basic challenge naming the feed.
                if(npmEx.StatusCode == 401)
                    context.Response.AddHeader("WWW-Authenticate", $"Basic realm=\"ProGet Feed {feed.Feed_Name}\"");
                
                context.Response.ContentEncoding = Encoding.UTF8;
                using (var writer = new JsonTextWriter(context.Response.Output))
                {
                    new JObject(
                        new JProperty("error", npmEx.Error),
                        new JProperty("reason", npmEx.Reason)
                    ).WriteTo(writer
                    );
                }
                return;
            }
            catch (Exception ex)
            {
                context.Response.Clear();
                context.Response.ClearHeaders();
                context.Response.ClearContent();

                context.Response.ContentType = "application/json";
                context.Response.StatusCode = 500;

                context.Response.ContentEncoding = Encoding.UTF8;
                using (var writer = new JsonTextWriter(context.Response.Output))
                {
                    new JObject(
                        new JProperty("error", ex.GetType().Name),
                        new JProperty("reason", ex.Message)
                    ).WriteTo(writer
                    );
                }
                return;
            }

            context.Response.StatusCode = 404;
        }
	}
}
