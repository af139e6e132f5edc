/*
 * Handles the Cargo login path "me" by redirecting to the API key list page and returning true.
 * Any other path returns false, telling the caller this subhandler did not handle it.
 */
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;

internal sealed class CargoLoginHandler : EndpointSubhandler<CargoFeed>
{
    /// <inheritdoc/>
    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CargoFeed feed, string relativeUrl)
    {
        if (relativeUrl == "me")
        {
            context.Response.Redirect(ListApiKeysPage.BuildUrl());
            return Task.FromResult(true);
        }

        return Task.FromResult(false);
    }
}
