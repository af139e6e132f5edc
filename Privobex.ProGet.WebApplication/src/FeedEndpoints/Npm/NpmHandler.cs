/*
 * Entry point for npm feed requests. ProcessRequestAsync normalizes encoded slashes and lets the
 * authentication handler claim the request first. It then requires FeedRead and offers the request
 * to each subhandler in array order until one returns true, answering 404 if none does.
 * CreateWebApiContext resolves a Bearer token by trying several formats in turn. HandleError turns
 * any exception into an npm-style JSON body.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

[AuthenticationNotRequired]
internal sealed class NpmHandler : FeedHandler<NpmFeed>
{
    /// <summary>
    /// Order matters: the loop stops at the first subhandler returning true, so an earlier entry
    /// wins any URL a later one also matches. These static instances are shared by all requests.
    /// </summary>
    private static readonly NpmFeedHandlerBase[] Subhandlers = 
    [
        new NpmTokenHandler(),
        new NpmPackageMetadataHandler(),
        new NpmDistTagHandler(),
        new NpmPackageDownloadHandler(),
        new NpmPackageDeprecateHandler(),
        new NpmPackagePublishHandler(),
        new NpmPackageUnpublishHandler(),
        new NpmSearchMetadataHandler(),
        new NpmAllPackageMetadataHandler(),
        new NpmPingHandler(),
        new NpmV1LoginHandler(),
        new NpmAuditHandler()
    ];

    private static readonly NpmAuthenticationHandler npmAuthenticationHandler = new();

    public static readonly NpmHandler Instance = new();

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // Case-insensitive, so "@scope%2Fname" becomes "@scope/name" for the subhandlers'
        // slash-based regexes.
        relativeUrl = relativeUrl.Replace("%2f", "/", StringComparison.OrdinalIgnoreCase);

        // Runs before the FeedRead check, so requests this handler claims skip that check.
        if (await npmAuthenticationHandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl))
            return;

        NpmFeedHandlerBase.ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.FeedRead);

        foreach (var npmHandler in Subhandlers)
        {
            if (await npmHandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl))
                return;
        }

        context.Response.StatusCode = 404;
    }

    public override void HandleError(AhHttpContext context, Exception ex)
    {
        context.Response.BufferOutput = true;
        context.Response.ContentType = "application/json";

        string error;
        string reason;

        // An NpmException keeps its own error and reason. Other HttpExceptions give their message
        // as the error with an empty reason. Anything else is a 500 whose error is the exception
        // type name, e.g. "InvalidOperationException".
        if (ex is NpmException npmEx)
        {
            error = npmEx.Error;
            reason = npmEx.Reason;
            context.Response.StatusCode = npmEx.HttpCode;
        }
        else if (ex is HttpException httpEx)
        {
            error = httpEx.Message;
            reason = string.Empty;
            context.Response.StatusCode = httpEx.HttpCode;
        }
        else
        {
            error = ex.GetType().Name;
            reason = ex.Message;
            context.Response.StatusCode = 500;
        }

        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        writer.WriteStartObject();
        writer.WriteString("error", error);
        writer.WriteString("reason", reason);
        writer.WriteEndObject();
    }

    protected override WebApiContext CreateWebApiContext(AhHttpContext context, NpmFeed feed, string relativeUrl)
    {
        var webApiContext = base.CreateWebApiContext(context, feed, relativeUrl);
        // Key data found by the base lookup wins. Without a Bearer header, the base context is
        // returned unchanged.
        if (webApiContext.KeyData != null)
            return webApiContext;

        string authHeader = context.Request.Headers["Authorization"];
        if (authHeader != null && authHeader.StartsWith("Bearer "))
        {

            var token = authHeader["Bearer ".Length..];

            if (WebApiContext.TryCreateFromKey(context, token, anonymousAccess: false, webApiContext: out webApiContext))
                return webApiContext;
            
            try
            {
                // Second format: base64 of protected bytes whose UTF-8 text splits at the first
                // colon, e.g. "user:secret" into "user" and "secret". Bad base64, a failed
                // unprotect or text without a colon throws, and the catch falls through to the
                // legacy format.
                var protectedData = Convert.FromBase64String((string)token);
                var parts = PrivobexLib.UTF8Encoding.GetString(EncryptionKey.Unprotect(protectedData)).Split(':', 2);

                if (WebApiContext.TryCreateForPseudoKey(context, parts[0], parts[1], anonymousAccess: false) is WebApiContext newWebApiContext)
                    return newWebApiContext;
            }
            catch
            {
            }

            webApiContext = TryCreateFromLegacyToken(token, ref context);
        }

        return webApiContext ?? WebApiContext.CreateWithoutKey(context);
    }

    private static WebApiContext? TryCreateFromLegacyToken(string token, ref AhHttpContext context)
    {
        try
        {
            var ticket = AhAuthentication.Decrypt(token);
            // A ticket counts only if it is unexpired, version 1 and tagged "ProGet_NPM"; its name
            // becomes a pseudo key with no password. A ticket that decrypts but fails these checks
            // returns null with no base64 fallback.
            if (!ticket.Expired && ticket.Version == 1 && ticket.UserData == "ProGet_NPM")
            {
                if (WebApiContext.TryCreateForPseudoKey(context, ticket.Name, null, false) is WebApiContext tokenWebApiContext)
                    return tokenWebApiContext;
            }
        }
        catch
        {
            try
            {
                // Reached only when decrypting throws: the token is decoded as base64 text in the
                // request's content encoding and used as an API key.
                var decodedToken = context.Request.ContentEncoding.GetString(Convert.FromBase64String(token));
                return WebApiContext.CreateFromKey(context, decodedToken, anonymousAccess: true);
            }
            catch
            {
            }
        }

        return null;
    }
}
