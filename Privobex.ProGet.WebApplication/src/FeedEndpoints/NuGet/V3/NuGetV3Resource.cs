/*
 * Base for the NuGet V3 resource handlers. Each carries its relative id, type strings, comment and
 * a listed flag, and handles requests under that id through ProcessRequestAsync.
 */
using Privobex.Web;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal abstract class NuGetV3Resource
{
    protected NuGetV3Resource(string id, string comment, params string[] types)
    {
        this.Id = id;
        this.Types = types;
        this.Comment = comment;
        this.Listed = true;
    }
    /// <summary>
    /// This constructor leaves Types and Comment null.
    /// </summary>
    protected NuGetV3Resource(string id, bool listed)
    {
        this.Id = id;
        this.Listed = listed;
    }


    public string Id { get; }
    public string[] Types { get; }
    public string Comment { get; }
    public bool Listed { get; }

    public abstract Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl);
}
