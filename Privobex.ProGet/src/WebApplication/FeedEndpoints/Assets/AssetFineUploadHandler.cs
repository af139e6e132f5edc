/*
 * Accepts uploads from the Fine Uploader browser widget under the fine-uploader path. It builds
 * the target asset path from the URL folder and the qqfilename value, hands the request to the
 * inherited HandleHttpMethod, and always answers with a Fine Uploader JSON object. Any exception
 * is caught, logged and reported as success false, including privilege and HTTP errors, so it
 * never reaches the status-code handling in AssetFeedHandler.
 */
using System;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Serialization;
using Newtonsoft.Json;
using Privobex.Diagnostics;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets
{
    internal class AssetFineUploadHandler : AssetContentHandler
    {
        protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("fine-uploader/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "fine-uploader", StringComparison.OrdinalIgnoreCase))
                return false;

            var url = Uri.UnescapeDataString(relativeUrl.Substring("fine-uploader".Length).Trim('/'));

            // this url is for Fine Upload: http://docs.fineuploader.com/server/13-java.html

            try
            {
                var fileName = context.Request.QueryString["qqfilename"];
                if (string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(context.Request.Form["qqfilename"]))
                    fileName = context.Request.Form["qqfilename"];

                if ((fileName?.Length ?? 0) > 200)
                    throw new InvalidOperationException("File name exceeds a maximum length of 200 characters.");

                // Slashes and backslashes are trimmed from the folder part, and it is made
                // canonical before the file name is appended with '/' as separator.
                url = PathEx.Combine('/', PathEx.MakeCanonical(url.Trim([.. "/\\"]), '/'), fileName);

                await HandleHttpMethod(context, apiContext, feed, url, true);
            }
            catch (Exception ex)
            {
                var fileName = string.Empty;
                // The name is read again inside its own try with an empty catch, so a failure to
                // read the query or form cannot replace the exception being reported.
                try
                {
                    fileName = context?.Request?.QueryString["qqfilename"];
                    if (string.IsNullOrWhiteSpace(fileName))
                        fileName = context?.Request?.Form["qqfilename"];
                }
                catch { }

                Logger.Log(MessageLevel.Error, $"Failed to upload {fileName ?? string.Empty}: {ex.Message}", "Asset Upload", ex.ToString(), exception: ex);

                WriteJSON(
                    context,
                    new FineUploaderResponse
                    {
                        success = false,
                        error = ex.Message
                    });

                // Returning true even on failure keeps later subhandlers from handling the URL.
                // The HTTP status is not set here, so the failure is conveyed only by success and
                // error in the body.
                return true;
            }

            WriteJSON(
                context,
                new FineUploaderResponse
                {
                    success = true
                });

            return true;
        }

        private static void WriteJSON(AhHttpContext context, FineUploaderResponse r)
        {
            // CloseOutput false lets disposing the writer flush without closing the response's
            // output writer.
            using (var writer = new JsonTextWriter(context.Response.Output) { CloseOutput = false })
            {
                var serializer = JsonSerializer.CreateDefault();
                serializer.Serialize(writer, r);
            }
        }

        [Serializable]
        private sealed class FineUploaderResponse
        {
            /// <summary>
            /// success is always written, even as false, while the other members are omitted at
            /// their defaults, so a successful reply is just {"success":true}. preventRetry, reset
            /// and newUuid are never set here and so never appear.
            /// </summary>
            [JsonPropertyAttribute(DefaultValueHandling = DefaultValueHandling.Include)]
            public bool success { get; set; } = true;

            [JsonPropertyAttribute(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string error { get; set; }

            [JsonPropertyAttribute(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool preventRetry { get; set; }

            [JsonPropertyAttribute(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool reset { get; set; }

            [JsonPropertyAttribute(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string newUuid { get; set; }
        }
    }
}
