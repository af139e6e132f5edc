/*
 * Serves the Cargo registry endpoints of a feed by handing each request to a fixed chain of
 * subhandlers, and turns failures into Cargo-style JSON errors. The shared base handler calls
 * CreateWebApiContext to resolve the caller's key, and then ProcessRequestAsync.
 * ProcessRequestAsync tries login, web API, owners and index subhandlers in that order and stops
 * at the first that claims the URL. HandleError rewrites the response body as an errors array. On
 * 401 or 403 it adds a login hint header. CheckModified is a static helper for conditional GET
 * handling.
 */
using System.Net;
using System.Text.Json;
using System.Web;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;

internal sealed class CargoFeedHandler : CanonicalFeedHandler<CargoFeed>
{
    /// <summary>
    /// One shared instance serves every request, so the subhandler array below is read by many
    /// requests at once and must not hold per-request state.
    /// </summary>
    public static readonly CargoFeedHandler Instance = new();

    /// <summary>
    /// The order matters: each subhandler is asked in turn, so a URL that two of them would accept
    /// is served by the one listed first.
    /// </summary>
    private readonly EndpointSubhandler<CargoFeed>[] subhandlers =
    [
        new CargoLoginHandler(),
        new CargoWebApiHandler(),
        new CargoOwnersHandler(),
        new CargoIndexHandler()
    ];

    public override string FeedUrlPattern => "/cargo/";

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CargoFeed feed, string relativeUrl)
    {
        // A subhandler returns false to pass the URL on to the next one. If none returns true, the
        // loop falls through to the 404.
        foreach (var handler in this.subhandlers)
        {
            var success = await handler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
            if (success)
            {
                return;
            }
        }
        throw new HttpException(404, "Endpoint not available at this url.");
    }

    /// <summary>
    /// Returns true when the client's copy is current, meaning the If-Modified-Since time is equal
    /// to or later than modified. A missing header gives false, and so does a header the RFC 1123
    /// pattern cannot parse, because it becomes DateTime.MinValue.
    /// </summary>
    public static bool CheckModified(AhHttpContext context, DateTime modified)
    {
        if (context.Request.Headers.HasKeys() && context.Request.Headers["If-Modified-Since"] != null)
        {
            var ms = context.Request.Headers["If-Modified-Since"];

            DateTime ifModifiedSince = DateTime.TryParseExact(ms, "ddd, dd MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.AssumeUniversal, out var dt) ? dt : DateTime.MinValue;
            return ifModifiedSince >= modified;
        }

        return false;
    }

    public override void HandleError(AhHttpContext context, Exception ex)
    {
        // Anything already buffered is discarded so the body holds only the JSON error below. The
        // status code set earlier is what the 401/403 check reads.
        context.Response.Clear();
        context.Response.ContentType = "application/json";

        if (context.Response.StatusCode == 401 || context.Response.StatusCode == 403)
        {
            // A configured base URL wins. Otherwise the scheme, host and port of the request are
            // used, with no trailing slash, so the join below has exactly one slash.
            var baseUrl = AH.CoalesceString(SDK.BaseUrl, context.Request.Url.GetLeftPart(UriPartial.Authority).TrimEnd('/'));
            context.Response.Headers["www-authenticate"] = $"Cargo login_url=\"{baseUrl}/{ListApiKeysPage.BuildUrl()}\"";
        }

        // The body takes the form {"errors":[{"detail":message}]}, with the exception message as
        // the only detail.
        using var json = new Utf8JsonWriter(context.Response.OutputStream);
        json.WriteStartObject();
        json.WritePropertyName("errors");
        json.WriteStartArray();

        json.WriteStartObject();
        json.WritePropertyName("detail");
        json.WriteStringValue(ex.Message);
        json.WriteEndObject();

        json.WriteEndArray();
        json.WriteEndObject();
    }

    protected override WebApiContext CreateWebApiContext(AhHttpContext context, CargoFeed feed, string relativeUrl)
    {
        var apiContext = base.CreateWebApiContext(context, feed, relativeUrl);
        // A key already found by the base logic is kept, and the Authorization header is only
        // consulted when that found nothing.
        if (apiContext.KeyData != null)
        {
            return apiContext;
        }

        var header = (string)context.Request.Headers["Authorization"];
        if (!string.IsNullOrEmpty(header))
        {
            // The whole header value, trimmed, is used as the key, with no scheme prefix removed.
            // An empty or missing header falls through to an anonymous context instead.
            return WebApiContext.CreateFromKey(context, header.Trim(), true);
        }
        else
        {
            return WebApiContext.CreateWithoutKey(context);
        }
    }
}
