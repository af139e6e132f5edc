/*
 * Runs a derived handler's request work and turns any failure into a plain-text error response.
 * Subclasses implement ProcessRequestInternalAsync, and ProcessRequestAsync calls it inside a try
 * block. An HttpException keeps its own status code and message. Any other exception becomes a 500
 * and is logged unless LogExceptions is overridden to false. ThreadAbortException is left out of
 * the general catch, so it propagates.
 */
using Privobex.Diagnostics;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

internal abstract class ApiHandlerBase : IHttpAsyncHandler
{
    protected ApiHandlerBase()
    {
    }

    protected virtual bool LogExceptions => true;

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        try
        {
            await this.ProcessRequestInternalAsync(context).ConfigureAwait(false);
        }
        catch (HttpException ex)
        {
            WriteError(context, ex.HttpCode, ex.Message);
        }
        catch (Exception ex) when (ex is not ThreadAbortException)
        {
            WriteError(context, 500, ex.Message);

            if (this.LogExceptions)
                Logger.Log(MessageLevel.Error, "Unhandled exception processing " + context.Request.RawUrl, "Web", ex.ToString(), ex);
        }
    }

    private static void WriteError(AhHttpContext context, int statusCode, string message)
    {
        // Clearing first discards any partial output the handler already wrote. Errors raised
        // while writing the error are swallowed, so they cannot throw out of the caller's catch
        // block.
        try
        {
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(message);
        }
        catch
        {
            // Ignore failure to report errors (eg response already being sent)
        }
    }

    protected abstract Task ProcessRequestInternalAsync(AhHttpContext context);
}
