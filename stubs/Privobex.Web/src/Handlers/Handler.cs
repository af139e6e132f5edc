// Stand-in for the maker's web framework: handler factories that pick the handler for a request,
// and handler base classes.
using System.Runtime.ExceptionServices;
namespace Privobex.Web.Handlers;

/// <summary>
/// Chooses the handler for a request, or returns null when it does not serve the request.
/// </summary>
public abstract class Handler
{
    public virtual IHttpAsyncHandler? GetHttpHandler(GetHandlerParams args) => null;
}

/// <summary>
/// What a <see cref="Handler"/> decides from: the request context and its URL path.
/// </summary>
public sealed class GetHandlerParams
{
    private readonly string? url;

    public GetHandlerParams(AhHttpContext context, string? requestType, string? url, string? pathTranslated)
    {
        this.Context = context;
        this.RequestType = requestType;
        this.url = url;
        this.PathTranslated = pathTranslated;
    }

    public AhHttpContext Context { get; }
    public string? RequestType { get; }
    /// <summary>
    /// The request path, still URL-escaped (no query string).
    /// </summary>
    public string Url => this.url ?? this.Context.Request.Url.AbsolutePath;
    public string? PathTranslated { get; }
}

/// <summary>
/// A handler written as one synchronous method.
/// </summary>
public abstract class SimpleHandler : IHttpAsyncHandler
{
    protected abstract void ProcessRequest(AhHttpContext context);

    Task IHttpAsyncHandler.ProcessRequestAsync(AhHttpContext context)
    {
        this.ProcessRequest(context);
        return Task.CompletedTask;
    }
}

/// <summary>
/// A handler written as one asynchronous method.
/// </summary>
public abstract class SimpleAsyncHandler : IHttpAsyncHandler
{
    protected abstract Task ProcessRequestAsync(AhHttpContext context);
    /// <summary>
    /// Called with an exception ProcessRequestAsync threw; rethrows it to the module by default.
    /// </summary>
    protected virtual Task ProcessErrorAsync(AhHttpContext context, Exception ex)
    {
        ExceptionDispatchInfo.Throw(ex);
        return Task.CompletedTask;
    }

    async Task IHttpAsyncHandler.ProcessRequestAsync(AhHttpContext context)
    {
        try
        {
            await this.ProcessRequestAsync(context).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await this.ProcessErrorAsync(context, ex).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Redirects the request: 301 when permanent, otherwise 302; the request's query string is
/// appended when <c>copyQueryString</c> is set. A redirect serves nothing licensed, so it needs no
/// licence: the log-in redirect of a protected page is not turned into another licensing redirect.
/// </summary>
public sealed class RedirectHandler : Handler, IHttpAsyncHandler, Privobex.Licensing.ILicenseable
{
    private readonly string url;
    private readonly int statusCode;
    private readonly bool copyQueryString;

    public RedirectHandler(string url, bool permanent = false, bool copyQueryString = false)
        : this(url, permanent ? 301 : 302, copyQueryString)
    {
    }
    internal RedirectHandler(string url, int statusCode, bool copyQueryString)
    {
        this.url = url;
        this.statusCode = statusCode;
        this.copyQueryString = copyQueryString;
    }

    public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args) => this;
    bool Privobex.Licensing.ILicenseable.LicenseRequired => false;

    public Task ProcessRequestAsync(AhHttpContext context)
    {
        var target = this.url;
        var query = context.Request.NativeRequest.QueryString;
        if (this.copyQueryString && query.HasValue)
            target += (target.Contains('?') ? "&" + query.Value![1..] : query.Value);

        context.Response.Redirect(target);
        context.Response.StatusCode = this.statusCode;
        return Task.CompletedTask;
    }
}

/// <summary>
/// Errors of a handler marked with this are answered as plain text instead of an error page.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public sealed class WriteExceptionsAsTextAttribute : Attribute
{
}
