/*
 * Answers Cargo owner requests for any crate with an empty 204 response. It neither reads nor
 * changes any owner data, and returns false for other URLs.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;

internal sealed partial class CargoOwnersHandler : EndpointSubhandler<CargoFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CargoFeed feed, string relativeUrl)
    {
        var ownersMatch = OwnersRegex().Match(relativeUrl);
        if (ownersMatch.Success)
        {
            context.Response.StatusCode = 204;

            // For any method other than GET, the request body is read to its end and discarded
            // into Stream.Null.
            if (context.Request.HttpMethod != "GET")
                await context.Request.InputStream.CopyToAsync(Stream.Null);

            return true;
        }

        return false;
    }

    /// <summary>
    /// For example, "api/v1/crates/serde/owners" matches, whatever the HTTP method.
    /// </summary>
    [GeneratedRegex("^api/v1/crates/(?<1>[^/]+)/owners$", RegexOptions.ExplicitCapture)]
    private static partial Regex OwnersRegex();
}
