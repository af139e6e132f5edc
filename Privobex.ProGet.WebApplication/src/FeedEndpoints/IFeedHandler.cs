/*
 * Defines what a feed handler must do: process a request against an already resolved feed and the
 * URL relative to it, and turn an exception into an error response.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints
{
    internal interface IFeedHandler
    {
        Task ProcessRequestAsync(AhHttpContext context, Feed feed, string relativeUrl);
        void HandleError(AhHttpContext context, Exception ex);
    }
}
