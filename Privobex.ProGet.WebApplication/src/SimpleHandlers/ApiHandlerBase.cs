using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;
/// <summary>
/// Provides safe exception handling behavior when writing custom HTTP API endpoint handlers.
/// </summary>
internal abstract class ApiHandlerBase : IHttpAsyncHandler
{
    protected ApiHandlerBase()
    {
    }

    protected abstract Task ProcessRequestInternalAsync(AhHttpContext context);

    /// <summary>
    /// Derived handlers override this to return false when the error goes back to the client only
    /// and is not written to the server log.
    /// </summary>
    protected virtual bool LogExceptions => true;

    /// <summary>
    /// Sends the current request context to the appropriate handler for server-side processing and 
    /// handles exceptions gracefully by outputting the exception message to the client.
    /// </summary>
    /// <param name="context">Encapsulates all HTTP-specific information about the current request.</param>
    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        try
        {
            await this.ProcessRequestInternalAsync(context);
        }
        catch (HttpException ex)
        {
            WriteError(context, ex.HttpCode, ex.Message);
        }
        catch (Exception ex) when (ex is not ThreadAbortException)
        {
            // With a debug level above zero the client gets the full exception text, including the
            // stack trace; otherwise it gets only the message.
            var message = ProGetConfig.Web.DebugLevel > 0 ? ex.ToString() : ex.Message;

            WriteError(context, 500, message);

            if (this.LogExceptions)
                Logger.Log(MessageLevel.Error, "Unhandled exception processing " + context.Request.RawUrl, "Web", ex.ToString(), ex);
        }
    }

    private static void WriteError(AhHttpContext context, int statusCode, string message)
    {
        // Writing the error can fail too, for example after output is already sent, and that
        // failure is swallowed so the original exception is not hidden.
        try
        {
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(message);
        }
        catch
        {
        }
    }
}
