/*
 * Routes Composer feed requests through a fixed chain of subhandlers and supplies two helpers they
 * share. One is an If-Modified-Since check that the package handler calls before writing metadata.
 * The other is an error writer that turns a thrown exception into a JSON error body. A single
 * shared instance is exposed through Instance.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Composer;
using Privobex.Serialization;
using Privobex.Web;
using System.Text.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Composer
{
    internal sealed class ComposerFeedHandler : CanonicalFeedHandler<ComposerFeed>
    {
        public static readonly ComposerFeedHandler Instance = new();

        public override string FeedUrlPattern => "/composer/";

        private readonly EndpointSubhandler<ComposerFeed>[] subhandlers = [
            new ComposerPackageListHandler(),
            new ComposerSecurityHandler(),
            new ComposerPackageHandler()
                ];

        public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ComposerFeed feed, string relativeUrl)
        {
            // Subhandlers are tried in array order, and the first that reports the request handled
            // ends the search. Reordering the array changes which handler wins when their URL
            // patterns overlap.
            foreach (var handler in this.subhandlers)
            {
                var handled = await handler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
                if (handled)
                    return;
            }

            throw new HttpException(404, "Endpoint not available at this url.");
        }

        /// <summary>
        /// Returns true only when the request carries an If-Modified-Since header that parses in
        /// the fixed GMT format and is at or after modified. A missing header, or one that fails to
        /// parse and so becomes DateTime.MinValue, yields false, and the caller then sends the full
        /// response.
        /// </summary>
        public static bool CheckModified(AhHttpContext context, DateTime modified)
        {
            if (!context.Request.Headers.HasKeys() || context.Request.Headers["If-Modified-Since"] == null)
                return false;
            string modifiedSince = context.Request.Headers["If-Modified-Since"];
            DateTime date = DateTime.TryParseExact(modifiedSince, "ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeUniversal, out date) ? date : DateTime.MinValue;
            return date >= modified;
        }

        public override void HandleError(AhHttpContext context, Exception ex)
        {
            // HttpExceptions below 500, such as the 404s thrown by the subhandlers, are not
            // logged. Any other exception, or an HttpException with a 5xx code, is logged.
            if (ex is not HttpException)
                Logger.Log(Privobex.Diagnostics.MessageLevel.Error, ex.Message, null, ex.ToString(), ex);
            if (ex is HttpException ex2 && ex2.HttpCode >= 500)
                Logger.Log(Privobex.Diagnostics.MessageLevel.Error, ex.Message, null, ex.ToString(), ex);
            // Clearing drops anything a subhandler already wrote to the response, so the error
            // JSON does not land after a half-written body. Disposing the writer when the method
            // ends flushes it to the stream.
            context.Response.Clear();
            context.Response.ContentType = "application/json";
            using var json = new Utf8JsonWriter(context.Response.OutputStream);
            json.WriteStartObject();
            json.WriteString("status", "error");
            json.WriteString("message", ex.Message);
            json.WriteEndObject();
        }
    }
}
