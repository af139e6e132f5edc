/*
 * Routes Cargo registry requests for a feed to a fixed chain of subhandlers and turns failures
 * into the JSON error body that Cargo clients expect. ProcessRequestAsync offers the relative URL
 * to each subhandler in array order and stops at the first one that reports it handled the
 * request. If none does, a 404 is thrown, and HandleError then writes it out. CreateWebApiContext
 * supplies the API context that subhandlers check privileges against, and CheckModified is a
 * shared helper for conditional GET handling.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;

internal sealed class CargoFeedHandler : CanonicalFeedHandler<CargoFeed>
{
    public static readonly CargoFeedHandler Instance = new();

    /// <summary>
    /// Order matters here: a subhandler earlier in the array takes any URL it claims before later
    /// ones see it.
    /// </summary>
    private readonly EndpointSubhandler<CargoFeed>[] subhandlers =
    [
        new CargoLoginHandler(),
        new CargoWebApiHandler(),
        new CargoOwnersHandler(),
        new CargoIndexHandler()
    ];

    public override string FeedUrlPattern => "/cargo/";

    public override async Task ProcessRequestAsync(
        AhHttpContext context, 
        WebApiContext apiContext,
        CargoFeed feed, 
        string relativeUrl)
    {
        foreach (var subhandler in subhandlers)
        {
            bool handled = await subhandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
            if (handled)
                return;
        }

        throw new HttpException(404, "Endpoint not available at this url.");
    }

    /// <summary>
    /// Returns true when the client's cached copy is current, meaning the If-Modified-Since date is
    /// at or after modified; a missing header gives false.
    /// </summary>
    public static bool CheckModified(AhHttpContext context, DateTime modified)
    {
        if (!context.Request.Headers.HasKeys() || context.Request.Headers["If-Modified-Since"] == null)
        {
            return false;
        }

        var str = context.Request.Headers["If-Modified-Since"]!;
        // The header is parsed as an HTTP date in GMT and read as UTC. A value that fails to parse
        // becomes DateTime.MinValue, so it compares as older than any real modified time and the
        // content counts as changed.
        DateTime dateTime = DateTime.TryParseExact(str, "ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture.DateTimeFormat, (DateTimeStyles.AssumeUniversal ), out DateTime result) ? result : DateTime.MinValue;
        return dateTime >= modified;
    }

    public override void HandleError(AhHttpContext context, Exception ex)
    {
        // Clearing first discards whatever the failed handler already buffered, so the body holds
        // only the error JSON.
        context.Response.Clear();
        context.Response.ContentType = "application/json";

        switch (context.Response.StatusCode)
        {
            case 401:
            case 403:
                // On auth failures Cargo needs a login URL. The configured base URL is preferred,
                // falling back to the request's scheme, host and port with any trailing slash
                // removed, so the join below yields a single slash.
                var baseUrl = AH.CoalesceString(SDK.BaseUrl, context.Request.Url.GetLeftPart(UriPartial.Authority).TrimEnd('/'));
                context.Response.Headers["www-authenticate"] = $"Cargo login_url=\"{baseUrl}/{ListApiKeysPage.BuildUrl()}\"";
                break;
        }

        using var writer = new Utf8JsonWriter(context.Response.OutputStream);

        // Produces {"errors":[{"detail":message}]}, carrying the exception message as the detail.
        writer.WriteStartObject();
        writer.WritePropertyName("errors");
        writer.WriteStartArray();
        writer.WriteStartObject();

        writer.WritePropertyName("detail");
        writer.WriteStringValue(ex.Message);

        writer.WriteEndObject();
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    protected override WebApiContext CreateWebApiContext(AhHttpContext context, CargoFeed feed, string relativeUrl)
    {
        // A key found by the base lookup takes precedence; the raw Authorization header is tried
        // only when that lookup finds none.
        var apiContext = base.CreateWebApiContext(context, feed, relativeUrl);
        if (apiContext.KeyData != null)
            return apiContext;

        string? authHeader = context.Request.Headers["Authorization"];
        if (!string.IsNullOrEmpty(authHeader))
        {
            // Cargo Token is here in the auth header; either way we'll always be providing
            // some API context for API browsing, even if there's no admin access (since most apis are publicly browsable)
            return WebApiContext.CreateFromKey(context, authHeader.Trim(), true);
        }

        // A request with no Authorization header still gets an anonymous context, so publicly
        // browsable endpoints keep working.
        return WebApiContext.CreateWithoutKey(context);
    }
}
