/*
 * Combines the feed handler contract with async HTTP handling and a feed URL pattern.
 */
using System.Web;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints
{
    internal interface ICanonicalFeedHandler : IHttpAsyncHandler, IFeedHandler
    {
        string FeedUrlPattern { get; }
    }
}
