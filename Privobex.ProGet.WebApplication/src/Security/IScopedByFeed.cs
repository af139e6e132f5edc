/*
 * Exposes an optional feed id, which may be null, for feed-scoped types.
 */
using System.Web;

namespace Privobex.ProGet.WebApplication.Security
{
    internal interface IScopedByFeed
    {
        int? FeedId { get; }
    }
}
