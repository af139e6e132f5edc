/*
 * Wraps a failed request's exception, reusing its message and recording the requested URL.
 */
namespace Privobex.ProGet.Feeds.NuGet;

public sealed class NuGetConnectorException : Exception
{
    public NuGetConnectorException(string url, Exception innerException)
        : base(innerException.Message, innerException)
    {
        this.RequestUrl = url;
    }

    public string RequestUrl { get; }
}
