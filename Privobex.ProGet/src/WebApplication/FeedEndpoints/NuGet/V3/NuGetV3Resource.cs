/*
 * Base type for NuGet V3 resources. Each handler passes its resource id, plus a comment and one or
 * more resource type names when the resource is listed, and implements ProcessRequestAsync to
 * serve requests under that id.
 */
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal abstract class NuGetV3Resource
{
    public string Id { get; }
    public string[] Types { get; }
    public string Comment { get; }
    public bool Listed { get; }

    public abstract Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl);

    protected NuGetV3Resource(string id, string comment, params string[] types)
    {
        this.Id = id;
        this.Types = types;
        this.Comment = comment;
        this.Listed = true;
    }

    /// <summary>
    /// Sets only Id and Listed, for resources that take no type names or comment.
    /// </summary>
    protected NuGetV3Resource(string id, bool listed)
    {
        this.Id = id;
        this.Listed = listed;
    }
}
