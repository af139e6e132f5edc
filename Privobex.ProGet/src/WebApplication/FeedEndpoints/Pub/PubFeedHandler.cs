/*
 * Serves Dart pub feed requests by first checking read access to the feed and then offering the
 * request to each subhandler in turn. It stops at the first subhandler that claims the request,
 * and answers 404 when none does. Errors are rendered as JSON carrying a status name and the
 * exception message, with Bearer challenges added on 401 and 403. Callers are identified from the
 * key found by the base context or, failing that, from a Bearer token in the Authorization header.
 */
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pub;

internal sealed class PubFeedHandler : FeedHandler<PubFeed>
{
    public static readonly PubFeedHandler Instance = new();

    /// <summary>
    /// Subhandlers are tried from first to last, and the first that returns true ends the request,
    /// so a URL matched by two of them goes to the earlier one.
    /// </summary>
    private readonly EndpointSubhandler<PubFeed>[] subhandlers =
    [
        new PubRequestPublishHandler(),
        new PubPublishHandler(),
        new PubFinalizeUploadHandler(),
        new PubPackageListHandler(),
        new PubPackageInfoHandler(),
        new PubPackageDownloadHandler(),
        new PubPackageVersionInfoHandler()
    ];

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PubFeed feed, string relativeUrl)
    {
        // Read access is checked here for every pub URL before any subhandler runs; a subhandler
        // may add a stricter check, as the download handler does.
        apiContext.ValidatePrivileges(Privobex.Security.ProGetSecuredTask.ReadFeed, feed.FeedId);

        foreach (var subhandler in this.subhandlers)
        {
            if (await subhandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl))
                return;
        }

        throw new HttpException(404, "Endpoint not available at this url.");
    }

    public override void HandleError(AhHttpContext context, Exception ex)
    {
        context.Response.Clear();
        context.Response.ContentType = "application/json";

        string responseStatusClass;

        switch (context.Response.StatusCode)
        {
            case 401:
                // The token hint's base URL is the configured ProGet base URL coalesced with the
                // request's scheme and authority, with any trailing slash removed.
                var progetBaseurl = ValueHelpers.CoalesceString(ProGetConfig.Web.BaseUrl, context.Request.Url.GetLeftPart(UriPartial.Authority).TrimEnd('/'));

                responseStatusClass = "Unauthorized";
                context.Response.Headers["WWW-Authenticate"] = "Bearer realm=\"pub\", message=\"Obtain a token from " + progetBaseurl + "/users/api-key\"";

                break;
            case 403:
                responseStatusClass = "Forbidden";
                context.Response.Headers["WWW-Authenticate"] = "Bearer realm=\"pub\", message=\"Request permission from your ProGet administrator to perform this task\"";
                break;
            default:
                // Other statuses use the HttpStatusCode member name, so 404 becomes NotFound; a
                // code with no enum member prints as its digits.
                responseStatusClass = ((HttpStatusCode)context.Response.StatusCode).ToString();
                break;
        }

        // The code and message are written twice, once inside an "error" object and once at the
        // top level; disposing the writer flushes the JSON to the response.
        using var writer = new Utf8JsonWriter(context.Response.OutputStream, default);
        writer.WriteStartObject();
        writer.WriteStartObject("error");
        writer.WriteString("code", responseStatusClass);
        writer.WriteString("message", ex.Message);
        writer.WriteEndObject();
        writer.WriteString("code", responseStatusClass);
        writer.WriteString("message", ex.Message);
        writer.WriteEndObject();
    }

    protected override WebApiContext CreateWebApiContext(AhHttpContext context, PubFeed feed, string relativeUrl)
    {
        var webApiContext = base.CreateWebApiContext(context, feed, relativeUrl);

        // already discovered the user
        if (webApiContext.KeyData is not null)
            return webApiContext;

        var authHeader = context.Request.Headers["Authorization"];

        // discover the user from an `Authorization: Bearer <token>` header
        if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // The token is the text after the case-insensitive "Bearer " prefix, trimmed, so
            // "bearer abc " yields "abc".
            var token = authHeader["Bearer ".Length..].Trim();
            return WebApiContext.CreateFromKey(context, token, resolvePseudoKeys: true);
        }

        return WebApiContext.CreateWithoutKey(context);
    }
}
