/*
 * Writes an HTML page with the database importer's log inside a pre block. A meta refresh makes
 * the browser reload the page every five seconds. The log text is HTML-encoded, so any markup in
 * it is shown literally.
 */
using System.Text.Encodings.Web;
using Privobex.ProGet.Data;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

internal sealed class DatabaseImportStatusHandler : IHttpAsyncHandler
{
    public Task ProcessRequestAsync(AhHttpContext context)
    {
        context.Response.Output.WriteLine("""
            <!DOCTYPE html>
            <html>
                <head>
                    <meta http-equiv="refresh" content="5">
                </head>
                <body>
                    <pre>
            """);
        HtmlEncoder.Default.Encode(context.Response.Output, DatabaseImporter.GetLog());
        context.Response.Output.WriteLine("""
                    </pre>
                </body>
            </html>
            """);
        return Task.CompletedTask;
    }
}
