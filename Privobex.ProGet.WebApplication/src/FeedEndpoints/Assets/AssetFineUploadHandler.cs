/*
 * Handles upload requests under "fine-uploader". It builds the target asset path from the URL
 * remainder plus the client's "qqfilename" value, then passes it to the inherited HandleHttpMethod
 * with folder creation enabled. Once the URL has matched, the method always returns true. Success
 * is reported as a JSON body with success true. Any exception is logged and reported as success
 * false with the exception message.
 */
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets;

/// <summary>
/// Implements the endpoints necessary for Fine Uploader.
/// </summary>
internal class AssetFineUploadHandler : AssetContentHandler
{
    protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("fine-uploader/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "fine-uploader", StringComparison.OrdinalIgnoreCase))
            return false;

        // For example, "fine-uploader/docs%20v1/" becomes "docs v1", and a bare "fine-uploader"
        // becomes an empty path.
        var path = Uri.UnescapeDataString(relativeUrl.Substring("fine-uploader".Length).Trim('/'));

        try
        {
            // see: https://fineuploader.com/legacy/integration-customizations/server-side#ie
            var fileName = context.Request.QueryString["qqfilename"];
            // The form value is read only when the query string gives no usable name.
            if (string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(context.Request.Form["qqfilename"]))
            {
                fileName = context.Request.Form["qqfilename"];
            }
            // Leading and trailing slashes and backslashes are trimmed, the folder path is
            // canonicalized with '/', and the file name is appended as the last segment.
            path = PathEx.Combine('/', PathEx.MakeCanonical(path.Trim(['/', '\\']), '/'), fileName)!;

            await HandleHttpMethod(context, apiContext, feed, path, createFolders: true);
        }
        catch (Exception ex)
        {
            // The file name is read again here because fileName is declared inside the try block
            // and is out of scope in the catch.
            string? originalFileName = string.Empty;
            // A failure while reading the request again must not hide the original exception, so
            // this lookup has its own guard.
            try
            {
                originalFileName = context?.Request?.QueryString["qqfilename"];
                if (string.IsNullOrWhiteSpace(originalFileName))
                {
                    originalFileName = context?.Request?.Form["qqfilename"];
                }
            }
            catch
            {
                // Ignore any exceptions while getting the original file name
            }
            Logger.Log(MessageLevel.Error, $"Failed to upload {originalFileName ?? string.Empty}: " + ex.Message, "Asset Upload", ex.ToString(), ex);

            // The error goes back in the JSON body, and returning true marks the request as
            // handled so no other handler runs.
            WriteResponse(context!, new FineUploaderResponse { success = false, error = ex.Message });
            return true;
        }

        WriteResponse(context, new FineUploaderResponse { success = true });
        return true;
    }

    private static void WriteResponse(AhHttpContext context, FineUploaderResponse r)
    {
        // CloseOutput is false, so disposing the JSON writer flushes it but leaves the response's
        // own writer open.
        using var json = new JsonTextWriter(context.Response.Output) { CloseOutput = false };
        JsonSerializer.CreateDefault().Serialize(json, r);
    }

    [Serializable]
    private sealed class FineUploaderResponse
    {
        /// <summary>
        /// Include forces "success" to be written even when it is false, the bool default. A
        /// failure therefore serializes as {"success":false,"error":"..."} and a success as
        /// {"success":true}.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool success { get; set; } = true;
        /// <summary>
        /// Ignore leaves out the remaining fields whenever they hold null or false.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? error { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool preventRetry { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool reset { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? newUuid { get; set; }
    }
}
