/*
 * Provides a browser upload widget and the server-side handler base that it posts to. The control
 * places a Knockout container and an empty upload div, and the container passes the endpoint,
 * element IDs and options to the AhFileUploader.Init script. On the server, the handler base reads
 * the uploader's query arguments and awaits the subclass's ProcessUploadAsync. It writes the
 * resulting FineUploaderResponse as JSON, and when an exception is thrown it logs the error and
 * returns a failure response carrying the exception message.
 */
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib
{
    public sealed class AhFileUploader : Div
    {
        public AhFileUploader()
        {
            // This div needs an ID because that ID is sent to the script as uploadContainerId.
            var ctlUploadContainer = new Div { IsIdRequired = true };

            // GetInputArguments is a lambda, so it reads Endpoint, UploadButton and the other
            // properties when it is invoked, not at construction. Values assigned after the
            // constructor are therefore picked up. isPostback is true only when UploadButton is a
            // PostBackButtonLink, and actionType is chosen from UseSynchronousUpload.
            var koContainer = new KnockoutContainer(typeof(AhFileUploader))
            {
                EntryPoint = "AhFileUploader.Init",
                GetInputArguments = c =>
                    new
                    {
                        this.Endpoint,
                        uploadContainerId = ctlUploadContainer.ID,
                        uploadButtonId = this.UploadButton.ID,
                        uploadParameters = this.UploadParameters,
                        actionType = this.UseSynchronousUpload ? 1 : 3,
                        isPostback = this.UploadButton is Privobex.Web.Controls.ButtonLinks.PostBackButtonLink,
                        hideUploadButton = this.HideUploadButton
                    }
            };

            AhControls.Add(this.Controls, koContainer, ctlUploadContainer);
        }

        public string Endpoint { get; set; } = null!;
        /// <summary>
        /// Endpoint and UploadButton must be assigned before the arguments are built, because the
        /// lambda reads UploadButton.ID and would throw on null.
        /// </summary>
        public A UploadButton { get; set; } = null!;
        public bool UseSynchronousUpload { get; set; }
        public object? UploadParameters { get; set; }
        public bool HideUploadButton { get; set; }
        protected override IEnumerable<ClientResources.ClientResource> GetClientResources()
        {
            yield return Privobex.ProGet.WebApplication.Resources.ClientResources.fine_uploader.fine_uploader_js;
            yield return this.GetSideBySideJavaScriptResource();
            yield return this.GetSideBySideStyleSheetResource();
            // The dark-mode stylesheet is added on top of the regular one only when the user has
            // dark mode enabled.
            if (UserConfig.DarkMode)
            {
                yield return this.GetSideBySideDarkModeStyleSheetResource();
            }
        }

        public abstract class AhUploadHandlerBase : SimpleAsyncHandler
        {
            [QueryStringArgument(IsOptional = true)]
            public string? qqfilename { get; set; }
            [QueryStringArgument(IsOptional = true)]
            public string? qqpath { get; set; }
            /// <summary>
            /// Unlike the two fields above, UploadComplete is not marked optional.
            /// </summary>
            [QueryStringArgument]
            public bool UploadComplete { get; set; }

            /// <summary>
            /// If an exception occurs while processing the upload, a detailed error message should be populated in the exception's Message property
            /// and the response should be returned. The exception will be logged to error log with a short message.
            /// </summary>
            protected abstract Task<FineUploaderResponse> ProcessUploadAsync(AhHttpContext context);

            protected override async Task ProcessRequestAsync(AhHttpContext context)
            {
                try
                {
                    // Only this call is inside the try block. If the first WriteJsonResponse
                    // throws, the catch block writes a second, failure response.
                    var response = await this.ProcessUploadAsync(context);

                    WriteJsonResponse(response);
                }
                catch (Exception ex)
                {
                    // A missing file name becomes an empty string, so the message reads, for
                    // example, "Failed to upload : " followed by the exception message. The full
                    // exception text goes into the log details.
                    Logger.Log(MessageLevel.Error, "Failed to upload " + (this.qqfilename ?? string.Empty) + ": " + ex.Message, "File Upload", ex.ToString(), ex);

                    // Failures still produce a JSON body with success false and the exception
                    // message as error, in the same shape as a normal result.
                    WriteJsonResponse(
                        new FineUploaderResponse
                        {
                            success = false,
                            error = ex.Message
                        });
                }

                void WriteJsonResponse(FineUploaderResponse r)
                {
                    // CloseOutput is false so that disposing the JSON writer leaves the response
                    // output stream open.
                    using var sw = new JsonTextWriter(context.Response.Output) { CloseOutput = false };
                    var serializer = JsonSerializer.CreateDefault();
                    serializer.Serialize(sw, r);
                }
            }

            [Serializable]
            protected sealed class FineUploaderResponse
            {
                /// <summary>
                /// success is always serialized, while the other fields are omitted when they hold
                /// their default values. A fresh instance therefore serializes as {"success":true}.
                /// </summary>
                [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
                public bool success { get; set; } = true;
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
    }
}
