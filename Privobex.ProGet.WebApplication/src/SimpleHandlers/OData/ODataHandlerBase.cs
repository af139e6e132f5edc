/*
 * Shared entry point for the /nuget/ OData handlers. ProcessRequest checks the license, matches
 * the decoded request path against the subclass's UrlExpression, turns the feed named by group 1
 * into a PackageContext, and checks that the caller may view that feed. Only then does it call
 * ProcessRequestInternal. Failures along the way become plain-text error responses whose status
 * code depends on the exception type. Subclasses write results through WriteQueryResults, which
 * streams straight to the response or, when the feed has OData adapters, first runs the output
 * through each adapter in turn.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.OData;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility;
using Privobex.ProGet.Extensibility.Adapters.Feeds;
using Privobex.ProGet.Data.Domains;
using Privobex.NuGet.Packages;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.OData
{
    internal abstract class ODataHandlerBase : IHttpHandler
    {
        /// <summary>
        /// Group number every subclass regex must use for the feed name; subclasses name their feed
        /// group with this constant so that group 1 is always the feed.
        /// </summary>
        protected const int Index_FeedName = 1;

        protected abstract Regex UrlExpression { get; }

        protected abstract void ProcessRequestInternal(HttpContext context, Match match, string feedName, PackageContext packageContext);

        /// <summary>
        /// Instances keep no per-request fields, and the regexes are static, so ASP.NET may reuse
        /// one handler across requests.
        /// </summary>
        bool IHttpHandler.IsReusable
        {
            get { return true; }
        }
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            try
            {
                // The license is checked before anything else, so an invalid license yields 503
                // even for unknown feeds or malformed URLs.
                if (!WUtil.Licensing.IsLicenseValid())
                {
                    WriteError(context, 503, "The license key is invalid.");
                    return;
                }

                var url = HttpUtility.UrlDecode(context.Request.Url.AbsolutePath);
                // A path that does not match throws ArgumentException, which the catch block below
                // turns into a 400.
                var match = this.UrlExpression.Match(url);
                if (!match.Success)
                    throw new ArgumentException(string.Format("{0}: Invalid request URL. ({1} did not match {2})", this.GetType().Name, url, this.UrlExpression));

                var feedName = HttpUtility.UrlDecode(match.Groups[Index_FeedName].Value);
                var packageContext = PackageContext.GetFeedPackageContext(feedName);

                // On a 401 the response also carries a Basic WWW-Authenticate challenge naming the
                // feed, for example realm="ProGet Feed Main", which prompts clients to resend with
                // credentials.
                if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, packageContext.FeedId))
                {
                    WriteError(context, 401, string.Format("You are not authorized to view this feed because the user {0} does not have the Feeds_ViewFeed privilege.", WebUserContext.UserInfo.UserName));
                    context.Response.AddHeader("WWW-Authenticate", string.Format("Basic realm=\"ProGet Feed {0}\"", feedName));
                    return;
                }

                this.ProcessRequestInternal(context, match, feedName, packageContext);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Rethrown untouched so that thread aborts, such as those raised by Response.End,
                // are not turned into an error response by the general handler below.
                throw;
            }
            catch (Exception ex)
            {
                // For an AggregateException only its InnerException, the first inner exception,
                // decides the status code and the message.
                var innerEx = ex;
                var aex = ex as AggregateException;
                if (aex != null)
                    innerEx = aex.InnerException;

                // SystemQueryNotSupportedExceptionException maps to 501, any ArgumentException
                // (including the URL mismatch above) maps to 400, and anything else stays 500.
                int responseCode = 500;
                if (innerEx is SystemQueryNotSupportedExceptionException)
                    responseCode = 501;
                else if (innerEx is ArgumentException)
                    responseCode = 400;

                WriteError(context, responseCode, innerEx.Message);

                if (WebAppConfig.DebugLevel > 0)
                    context.Response.AppendHeader("X-PG-Stacktrace", innerEx.StackTrace);

                context.Response.Clear();
                context.Response.StatusCode = responseCode;
                context.Response.StatusDescription = innerEx.Message;
                context.Response.ContentType = "text/plain";
                context.Response.Output.Write(innerEx.Message);
            }
        }

        /// <summary>
        /// Sends formatted query output to the response. query is a formatter method such as
        /// WriteQuery or WriteSearch that writes packageResults to a TextWriter; feedId selects
        /// which adapters apply.
        /// </summary>
        protected static void WriteQueryResults(
            Action<NuGet.Packages.ISequenceSubset<ProGetFeedPackage>, TextWriter, string, string, InlineCountMode> query,
            HttpContext context,
            NuGet.Packages.ISequenceSubset<ProGetFeedPackage> packageResults,
            int feedId,
            string baseUrl,
            string feedName,
            InlineCountMode inlineCount
            )
        {
            // Only adapters of type OData are applied here; other adapter types configured on the
            // feed are ignored.
            var feedAdapters = StoredProcs.FeedAdapters_GetFeedAdapters(feedId).Execute()
                .Where(a => a.FeedAdapterType_Code == FeedAdapterTypes.OData);

            if (!feedAdapters.Any())
            {
                // there are no OData adapters, so pipe directly to the response
                context.Response.BufferOutput = false;
                query(packageResults, context.Response.Output, baseUrl, feedName, inlineCount);

                return;
            }

            // adapters are present, so we'll have to pipe to a memory stream first
            var contentStream = new MemoryStream();
            // With adapters, the whole result is held in memory as UTF-8 first, because each
            // adapter reads through a TextReader over the previous step's output.
            var writer = new StreamWriter(contentStream, System.Text.Encoding.UTF8);
            query(packageResults, writer, baseUrl, feedName, inlineCount);
            // The flush is needed before rewinding; without it, characters still buffered in the
            // writer would be missing from the stream the first adapter reads.
            writer.Flush();

            contentStream.Position = 0;
            var reader = new StreamReader(contentStream, System.Text.Encoding.UTF8);

            // Adapters form a chain in the order their rows are returned. Each Adapt reads the
            // current reader, its result is copied into a fresh UTF-8 memory stream, and that
            // stream's reader becomes the input of the next adapter or of the final copy. With two
            // adapters A and B, the client receives B(A(output)).
            foreach (var feedAdapterRow in feedAdapters)
            {
                // Each adapter's settings are stored as persisted-object XML in
                // FeedAdapter_Configuration and are rebuilt here on every request.
                var odataAdapter = (ODataAdapterBase)Persistence.DeserializeFromPersistedObjectXml(feedAdapterRow.FeedAdapter_Configuration);
                using (var result = odataAdapter.Adapt(reader))
                {
                    var newContentStream = new MemoryStream();
                    var newWriter = new StreamWriter(newContentStream, System.Text.Encoding.UTF8);
                    // Copy flushes newWriter, so the new stream holds the full adapted text before
                    // it is rewound.
                    Copy(result, newWriter);

                    newContentStream.Position = 0;
                    reader = new StreamReader(newContentStream, System.Text.Encoding.UTF8);
                }
            }

            // pipe the combined stream to the response
            Copy(
                reader,
                context.Response.Output
                );
        }

        /// <summary>
        /// Moves the reader into the writer in blocks of 4096 characters until ReadBlock returns 0,
        /// then flushes; an empty reader writes nothing but still flushes.
        /// </summary>
        private static void Copy(TextReader reader, TextWriter writer)
        {
            var buffer = new char[1024 * 4];

            int read = reader.ReadBlock(buffer, 0, buffer.Length);
            while (read > 0)
            {
                writer.Write(buffer, 0, read);

                read = reader.ReadBlock(buffer, 0, buffer.Length);
            }

            writer.Flush();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WriteError(HttpContext context, int statusCode, string message)
        {
            // Clear discards any output already buffered, so the error text becomes the whole
            // body; the message is also sent as the HTTP status description.
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = message;
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(message);
        }
    }
}
