// Stand-in for the maker's web framework: base of the HTTP API handlers.
namespace Privobex.Web.Handlers.Api;

/// <summary>
/// An API handler: its errors are answered as plain text with the HttpException's status code
/// (see <see cref="WriteExceptionsAsTextAttribute"/>), never as an error page.
/// </summary>
[WriteExceptionsAsText]
public abstract class StandardApiHandler : IHttpAsyncHandler
{
    /// <summary>
    /// Throws an HttpException with status 405 unless the request's method is one of
    /// <paramref name="methods"/>.
    /// </summary>
    public static void EnsureMethod(AhHttpContext context, params string[] methods)
    {
        if (!methods.Contains(context.Request.HttpMethod, StringComparer.OrdinalIgnoreCase))
            throw new HttpException(405, "Only " + string.Join(" or ", methods) + " is supported for this URL.");
    }

    protected abstract Task ProcessRequestInternalAsync(AhHttpContext context);

    public Task ProcessRequestAsync(AhHttpContext context) => this.ProcessRequestInternalAsync(context);
}
