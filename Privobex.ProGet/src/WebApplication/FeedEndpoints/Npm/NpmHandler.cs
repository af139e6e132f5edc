/*
 * Entry point for an npm feed: it resolves the caller's identity, normalizes the URL, and lets the
 * authentication handler act first. It then requires FeedView and offers the request to each
 * subhandler in turn until one returns true, answering 404 if none does. Any exception is rendered
 * by HandleError as a JSON object with "error" and "reason" fields. CreateWebApiContext extends
 * the base identity lookup with several Bearer token formats, falling back to a context without a
 * key.
 */
using System.Text.Json;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

[AuthenticationNotRequired]
internal sealed class NpmHandler : FeedHandler<NpmFeed>
{
    /// <summary>
    /// Order matters: the first subhandler whose check returns true wins, so a request that several
    /// would accept is handled by the earliest in this list.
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
        new NpmAuditHandler(),
    ];

    private static readonly NpmAuthenticationHandler npmAuthenticationHandler = new NpmAuthenticationHandler();

    public static readonly NpmHandler Instance = new NpmHandler();

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        relativeUrl = relativeUrl.Replace("%2f", "/", StringComparison.OrdinalIgnoreCase); // fix old bug which double-encodes the `/` in maintainer urls

        // Runs before the FeedView check, so requests it handles need no view permission.
        var handled = await npmAuthenticationHandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
        if (handled)
            return;

        NpmFeedHandlerBase.ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.FeedView);

        foreach (var subhandler in Subhandlers)
        {
            handled = await subhandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
            if (handled)
                return;
        }

        // No subhandler claimed the request, and the body is left empty.
        context.Response.StatusCode = 404;
    }
    public override void HandleError(AhHttpContext context, Exception ex)
    {
        context.Response.BufferOutput = true;
        context.Response.ContentType = "application/json";

        string error, reason;
        switch (ex)
        {
            // This case must come before the HttpException case, since NpmException derives from
            // it and would otherwise lose its separate Error and Reason. Example:
            // NpmException(404, "Package not found.", "Package was not found.") yields status 404
            // and {"error":"Package not found.","reason":"Package was not found."}.
            case NpmException npmex:
                error = npmex.Error;
                reason = npmex.Reason;
                context.Response.StatusCode = npmex.HttpCode;
                break;

            case HttpException he:
                error = he.Message;
                reason = string.Empty;
                context.Response.StatusCode = he.HttpCode;
                break;

            // Any other exception becomes a 500 whose error field is the type name, e.g.
            // "InvalidOperationException", and whose reason is the message.
            default:
                error = ex.GetType().Name;
                reason = ex.Message;
                context.Response.StatusCode = 500;
                break;
        }

        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        writer.WriteStartObject();
        writer.WriteString("error", error);
        writer.WriteString("reason", reason);
        writer.WriteEndObject();
    }

    protected override WebApiContext CreateWebApiContext(AhHttpContext context, NpmFeed feed, string relativeUrl)
    {
        var apiContext = base.CreateWebApiContext(context, feed, relativeUrl);
        // A key already found by the base lookup wins over any Bearer header.
        if (apiContext.KeyData != null)
            return apiContext;

        var authorization = context.Request.Headers["Authorization"];
        if (authorization?.StartsWith("Bearer ") == true)
        {
            var token = authorization["Bearer ".Length..];

            // The token is tried first as a plain API key.
            if (WebApiContext.TryCreateFromKey(context, token, false, out apiContext))
                return apiContext;

            try
            {
                // Next the token is treated as a base64, protected, UTF-8 "user:password" pair
                // split at the first colon, so "u:p:q" gives user "u" and password "p:q". Bad
                // base64, a failed unprotect or a missing colon throws, and the empty catch
                // swallows it.
                var credentials = PrivobexLib.UTF8Encoding.GetString(EncryptionKey.Unprotect(Convert.FromBase64String(token))).Split(':', 2);
                apiContext = WebApiContext.TryCreateForPseudoKey(context, credentials[0], credentials[1], false);
                if (apiContext != null)
                    return apiContext;
            }
            catch
            {
            }

            // legacy token formats
            apiContext = TryDecryptLegacyAuthenticationTicket(token);
        }

        // With no Bearer header the base context is returned; if every token format failed, a
        // context without a key is created.
        return apiContext ?? WebApiContext.CreateWithoutKey(context);

        WebApiContext TryDecryptLegacyAuthenticationTicket(string token)
        {
            try
            {
                var ticket = AhAuthentication.Decrypt(token);
                // A ticket counts only if it is unexpired, is version 1 and carries the
                // "ProGet_NPM" user data. A ticket that decrypts but fails these checks returns
                // null without trying the key format below.
                if (!ticket.Expired && ticket.Version == 1 && ticket.UserData == "ProGet_NPM")
                {
                    var ticketContext = WebApiContext.TryCreateForPseudoKey(context, ticket.Name, null, false);
                    if (ticketContext != null)
                        return ticketContext;
                }
            }
            catch
            {
                // Reached only when Decrypt throws: the base64-decoded token, read in the
                // request's content encoding, is used as a key, and a failure there also yields
                // null.
                try
                {
                    // new token format stored in secured resources
                    return WebApiContext.CreateFromKey(context, context.Request.ContentEncoding.GetString(Convert.FromBase64String(token)), true);
                }
                catch
                {
                }
            }

            return null;
        }
    }
}
