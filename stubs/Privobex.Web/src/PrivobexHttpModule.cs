// Stand-in for the maker's web framework: the module that runs every request through its pipeline
// steps (begin, handler mapping, authentication, authorization, handler, error, end).
using System.Reflection;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.Web;

/// <summary>
/// What the web host runs requests through.
/// </summary>
public interface IAhWebModule
{
    /// <summary>
    /// The most requests served at once; null for no limit. Read for every request.
    /// </summary>
    int? MaximumConcurrentRequests { get; }

    Task ProcessRequestAsync(HttpContext context);
}

/// <summary>
/// Runs a request through these steps, each of which a derived module may override:
/// BeginRequestAsync; handler mapping (unless a handler was set already) through the page map its
/// [GeneratedPageFreeHandler] static method returns; AuthenticateRequestAsync;
/// AuthorizeRequestAsync; PostMapRequestHandlerAsync; the handler; and EndRequestAsync, which always
/// runs. An exception stops the steps and goes to ErrorAsync as Context.Error; an error that ErrorAsync
/// leaves uncleared (and did not redirect) is answered as plain text (with the HttpException's code,
/// else 500). A redirect
/// or Response.End() skips the remaining steps up to EndRequestAsync.
/// </summary>
public abstract class PrivobexHttpModule : IAhWebModule
{
    private readonly Lazy<Handler?> pageMap;

    protected PrivobexHttpModule()
    {
        this.pageMap = new Lazy<Handler?>(this.CreatePageMap);
    }

    public virtual int? MaximumConcurrentRequests => null;
    protected virtual bool IntegratedAuthenticationEnabled => false;

    protected virtual Task BeginRequestAsync(AhHttpApplication app) => Task.CompletedTask;
    protected virtual Task AuthenticateRequestAsync(AhHttpApplication app) => Task.CompletedTask;
    protected virtual Task AuthorizeRequestAsync(AhHttpApplication app) => Task.CompletedTask;
    protected virtual Task PostMapRequestHandlerAsync(AhHttpApplication app) => Task.CompletedTask;
    protected virtual Task EndRequestAsync(AhHttpApplication app) => Task.CompletedTask;
    protected virtual Task ErrorAsync(AhHttpApplication app) => Task.CompletedTask;

    /// <summary>
    /// The user name to use for the Windows logon user name given; null for none.
    /// </summary>
    protected virtual string? GetIntegratedAuthenticationUserName(AhHttpApplication app, string? logonUser) => logonUser;

    public async Task ProcessRequestAsync(HttpContext nativeContext)
    {
        var context = new AhHttpContext(nativeContext);
        var app = context.ApplicationInstance;
        AhHttpContext.Current = context;
        try
        {
            try
            {
                await this.BeginRequestAsync(app).ConfigureAwait(false);
                if (!context.Response.IsEnded && context.Handler == null)
                    context.Handler = this.pageMap.Value?.GetHttpHandler(new GetHandlerParams(context, context.Request.HttpMethod, context.Request.Url.AbsolutePath, null));
                if (!context.Response.IsEnded)
                    await this.AuthenticateRequestAsync(app).ConfigureAwait(false);
                if (!context.Response.IsEnded)
                    await this.AuthorizeRequestAsync(app).ConfigureAwait(false);
                if (!context.Response.IsEnded)
                    await this.PostMapRequestHandlerAsync(app).ConfigureAwait(false);

                if (!context.Response.IsEnded)
                {
                    if (context.Handler == null)
                        throw new HttpException(404, "There is no page or resource at the URL you requested: " + context.Request.Path);

                    await context.Handler.ProcessRequestAsync(context).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                context.Error = ex;
                try
                {
                    await this.ErrorAsync(app).ConfigureAwait(false);
                }
                catch (Exception errorEx)
                {
                    context.Error = errorEx;
                }

                if (context.Error != null && !context.Response.IsEnded)
                    WriteUnhandledError(context, context.Error);
            }
            finally
            {
                await this.EndRequestAsync(app).ConfigureAwait(false);
            }

            await context.Response.CompleteAsync().ConfigureAwait(false);
        }
        finally
        {
            AhHttpContext.Current = null;
        }
    }

    /// <summary>
    /// A principal for the named user, authenticated by the web application itself.
    /// </summary>
    protected static IPrincipal MakePrincipal(string userName) => new GenericPrincipal(new GenericIdentity(userName, "Privobex"), []);

    /// <summary>
    /// Sets Context.User from the forms authentication cookie; false when the request carries no
    /// valid, unexpired ticket. A ticket past half its lifetime is renewed.
    /// </summary>
    protected static bool AttemptFormsAuthentication(AhHttpContext context)
    {
        var ticket = AhAuthentication.GetTicket(context);
        if (ticket == null || ticket.Expired)
            return false;

        context.User = MakePrincipal(ticket.Name);
        if (DateTime.UtcNow > ticket.IssueDate.ToUniversalTime() + (ticket.Expiration - ticket.IssueDate) / 2)
            AhAuthentication.SetAuthCookie(ticket.Name, ticket.IsPersistent);

        return true;
    }

    /// <summary>
    /// True when errors of <paramref name="handler"/> are answered as plain text: its type (or the
    /// method it delegates to, or that method's type) carries [WriteExceptionsAsText].
    /// </summary>
    protected static bool ShouldWriteExceptionAsText(IHttpAsyncHandler? handler)
    {
        if (handler == null)
            return false;

        return handler.GetType().IsDefined(typeof(WriteExceptionsAsTextAttribute), true)
            || (handler is IDelegatingHttpHandler d && (d.Method?.IsDefined(typeof(WriteExceptionsAsTextAttribute), true) == true || d.Method?.DeclaringType?.IsDefined(typeof(WriteExceptionsAsTextAttribute), true) == true));
    }

    /// <summary>
    /// Answers with the exception's message as plain text, with the HttpException's code or 500.
    /// </summary>
    protected static void WriteTextException(AhHttpResponse response, Exception ex)
    {
        response.StatusCode = ex is HttpException httpEx ? httpEx.HttpCode : 500;
        response.ContentType = "text/plain";
        response.Write(ex.Message);
    }

    private static void WriteUnhandledError(AhHttpContext context, Exception ex)
    {
        if (context.Response.HeadersWritten)
            return;

        context.Response.Clear();
        WriteTextException(context.Response, ex);
    }

    private Handler? CreatePageMap()
    {
        for (var type = this.GetType(); type != null; type = type.BaseType)
        {
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.IsDefined(typeof(GeneratedPageFreeHandlerAttribute)) && method.GetParameters().Length == 0)
                    return (Handler?)method.Invoke(null, null);
            }
        }

        return null;
    }
}
