/*
 * Carries an npm-style error: a status code plus separate Error and Reason texts, which
 * NpmHandler.HandleError writes as the JSON "error" and "reason" fields. Reason, or Error when
 * reason is null, becomes the base message.
 */
using System.Net;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmException : HttpException
{
    public NpmException(int statusCode, string error, string reason) : base(statusCode, reason ?? error)
    {
        this.Error = error;
        this.Reason = reason;
    }
    public NpmException(HttpStatusCode statusCode, string error, string reason) : this((int)statusCode, error, reason)
    {
    }
    /// <summary>
    /// The error text is the status name, e.g. HttpStatusCode.Forbidden gives "Forbidden".
    /// </summary>
    public NpmException(HttpStatusCode statusCode, string reason) : this(statusCode, statusCode.ToString(), reason)
    {
    }

    public string Error { get; }
    public string Reason { get; }
}
