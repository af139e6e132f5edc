/*
 * HTTP handler contract that also exposes a settable feed id, package name and version.
 */
using System.Web;

namespace Privobex.ProGet.WebApplication.Pages
{
    internal interface IFeedHandler : IHttpHandler
    {
        FeedId FeedId { get; set; }
        string PackageName { get; set; }
        string PackageVersion { get; set; }
    }
}
