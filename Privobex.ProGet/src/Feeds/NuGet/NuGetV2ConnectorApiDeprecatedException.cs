using System.Net;

namespace Privobex.ProGet.Feeds.NuGet;

/// <summary>
/// A remote feed refused a NuGet v2 (OData) query with 400 Bad Request, as feeds do for v2 queries
/// they no longer support.
/// </summary>
public sealed class NuGetV2ConnectorApiDeprecatedException : Exception
{
    private NuGetV2ConnectorApiDeprecatedException(string url, WebException innerException)
        : base("The remote feed rejected a NuGet V2 API query that it no longer supports; use the V3 API for this connector.", innerException)
    {
        this.RequestUrl = url;
    }

    public string RequestUrl { get; }

    /// <summary>
    /// Throws this exception when the failed request was answered with 400 Bad Request; otherwise returns.
    /// </summary>
    public static void ThrowIfApplicable(string url, WebException ex)
    {
        if (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.BadRequest })
            throw new NuGetV2ConnectorApiDeprecatedException(url, ex);
    }
}
