/*
 * Answers Cargo crate-owner requests of the form api/v1/crates/{name}/owners with an empty 204 for
 * any HTTP method. No owner data is read or stored. Any other path returns false, so the request
 * is left unhandled here.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;

internal sealed partial class CargoOwnersHandler : EndpointSubhandler<CargoFeed>
{
    /// <inheritdoc/>
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CargoFeed feed, string relativeUrl)
    {
        var match = OwnersRegex().Match(relativeUrl);
        if (match.Success)
        {
            context.Response.StatusCode = 204;
            // For non-GET requests the body is read to its end and discarded, so the request is
            // fully consumed before the empty reply.
            if (context.Request.HttpMethod != "GET")
                await context.Request.InputStream.CopyToAsync(Stream.Null);
            return true;
        }

        return false;
    }

    [GeneratedRegex(@"^api/v1/crates/(?<1>[^/]+)/owners$", RegexOptions.ExplicitCapture)]
    private static partial Regex OwnersRegex();
}
