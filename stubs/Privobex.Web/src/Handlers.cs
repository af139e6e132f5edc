// Stand-in for the maker's web framework: the handler interfaces a request is served through.
using System.Reflection;
using System.Text.RegularExpressions;

namespace Privobex.Web;

/// <summary>
/// A handler that serves a request synchronously; the pipeline runs it as an
/// <see cref="IHttpAsyncHandler"/>.
/// </summary>
public interface IHttpHandler : IHttpAsyncHandler
{
    void ProcessRequest(AhHttpContext context);
}

/// <summary>
/// A handler that serves a request; every handler the pipeline runs is one of these. An
/// <see cref="IHttpHandler"/> that writes only ProcessRequest is served through it.
/// </summary>
public interface IHttpAsyncHandler
{
    Task ProcessRequestAsync(AhHttpContext context)
    {
        if (this is not IHttpHandler handler)
            throw new NotSupportedException(this.GetType().FullName + " does not process requests.");

        handler.ProcessRequest(context);
        return Task.CompletedTask;
    }
}

/// <summary>
/// A handler that serves the request by calling a method of another type.
/// </summary>
public interface IDelegatingHttpHandler
{
    MethodInfo Method { get; }
}

/// <summary>
/// Marks handlers that serve static resources (scripts, styles, images).
/// </summary>
public interface IHttpResourceHandler
{
}

/// <summary>
/// A handler routed by the regular expression its type returns from <see cref="UrlRegex"/> (or,
/// when the type has none, the pattern of its CanonicalRegexUrl attribute); it is created from the
/// match of the request path.
/// </summary>
public interface IPageFreeRegexHandler
{
    static virtual Regex? UrlRegex() => null;
    static abstract IHttpAsyncHandler Create(Match match);
}
