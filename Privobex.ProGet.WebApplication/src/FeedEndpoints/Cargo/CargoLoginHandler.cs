/*
 * Handles the Cargo login path "me" by redirecting to the API keys list page. Every other relative
 * URL is reported as unhandled by returning false.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;

internal sealed class CargoLoginHandler : EndpointSubhandler<CargoFeed>
{
    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CargoFeed feed, string relativeUrl)
    {
        // Only the exact, case-sensitive string "me" matches. Both results come back as
        // already-completed tasks.
        if (relativeUrl == "me")
        {
            context.Response.Redirect(ListApiKeysPage.BuildUrl());
            return Task.FromResult(true);
        }

        return Task.FromResult(false);
    }
}
