/*
 * Carries an npm-style error pair: NpmHandler.HandleError writes Error and Reason as separate JSON
 * fields, while the base message is reason, or error when reason is null.
 */
using System.Net;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmException : HttpException
{
    public NpmException(int statusCode, string error, string reason)
        : base(statusCode, reason ?? error)
    {
        this.Error = error;
        this.Reason = reason;
    }
    public NpmException(HttpStatusCode statusCode, string error, string reason)
        : this((int)statusCode, error, reason)
    {
    }
    /// <summary>
    /// Uses the enum name as Error, e.g. HttpStatusCode.Forbidden gives "Forbidden".
    /// </summary>
    public NpmException(HttpStatusCode statusCode, string reason)
        : this(statusCode, statusCode.ToString(), reason)
    {
    }

    public string Error { get; }
    public string Reason { get; }
}
