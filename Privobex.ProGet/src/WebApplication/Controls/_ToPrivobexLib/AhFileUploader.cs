/*
 * Wraps a client-side file uploader. The control renders a knockout container and an upload target
 * div, and passes the endpoint, element IDs and options to the AhFileUploader.Init script, with
 * the Fine Uploader script and side-by-side styles as resources. The nested AhUploadHandlerBase is
 * the server side: a derived handler does the upload work in ProcessUploadAsync, and the base
 * writes the JSON reply and turns any exception into a logged failure response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using static Privobex.ProGet.WebApplication.Resources.ClientResources;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib
{
    public sealed class AhFileUploader : Div
    {
        public AhFileUploader()
        {
            var ctlUploadContainer = new Div { IsIdRequired = true };

            // The argument lambda reads the properties only when it is invoked, not here, so
            // values assigned after construction are used. UploadButton must be non-null by then,
            // because its ID is read unconditionally. UseSynchronousUpload selects method code 1
            // over 3, and a postback on completion is requested only when the button is a
            // PostBackButtonLink.
            var knockout = new KnockoutContainer(typeof(AhFileUploader))
            {
                EntryPoint = "AhFileUploader.Init",
                GetInputArguments = _ => new
                {
                    uploadEndpoint = this.Endpoint,
                    uploadContainerId = ctlUploadContainer.ID,
                    uploadButtonId = this.UploadButton.ID,
                    extraUploadParams = this.UploadParameters,
                    uploadMethod = this.UseSynchronousUpload ? 1 : 3,
                    postbackOnUploadComplete = this.UploadButton is PostBackButtonLink,
                    restoreUploadButtonOnUploadComplete = this.HideUploadButton
                }
            };

            AhControls.Add(
                this.Controls,
                knockout,
                ctlUploadContainer
            );
        }

        public string Endpoint { get; set; }
        public A UploadButton { get; set; }
        public bool UseSynchronousUpload { get; set; }
        public object UploadParameters { get; set; }
        public bool HideUploadButton { get; set; }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return fine_uploader.fine_uploader_js;

            yield return this.GetSideBySideJavaScriptResource();
            yield return this.GetSideBySideStyleSheetResource();
            // The dark-mode stylesheet is added only while the current user's dark mode setting is
            // on.
            if (UserConfig.DarkMode)
                yield return this.GetSideBySideDarkModeStyleSheetResource();
        }

        public abstract class AhUploadHandlerBase : SimpleAsyncHandler
        {
            [QueryStringArgument(IsOptional = true)]
            public string qqfilename { get; set; }
            [QueryStringArgument(IsOptional = true)]
            public string qqpath { get; set; }
            [QueryStringArgument]
            public bool UploadComplete { get; set; }

            /// <summary>
            /// Whatever ProcessUploadAsync returns is serialized as the reply. On an exception, the
            /// error is logged with the file name (empty when qqfilename is absent), and the client
            /// receives success false with the exception message.
            /// </summary>
            protected override async Task ProcessRequestAsync(AhHttpContext context)
            {
                try
                {
                    var response = await this.ProcessUploadAsync(context);
                    Write(context, response);
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Error, $"Failed to upload {qqfilename ?? string.Empty}: {ex.Message}", "File Upload", ex.ToString(), ex);
                    Write(context, new FineUploaderResponse { success = false, error = ex.Message });
                }
            }
            protected abstract Task<FineUploaderResponse> ProcessUploadAsync(AhHttpContext context);

            private static void Write(AhHttpContext context, FineUploaderResponse r)
            {
                // CloseOutput false keeps the response output writer open after the JSON writer is
                // disposed.
                using (var writer = new JsonTextWriter(context.Response.Output) { CloseOutput = false })
                {
                    JsonSerializer.CreateDefault().Serialize(writer, r);
                }
            }

            [Serializable]
            protected sealed class FineUploaderResponse
            {
                [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
                public bool success { get; set; } = true;

                [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
                public string error { get; set; }
                [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
                public bool preventRetry { get; set; }
                [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
                public bool reset { get; set; }
                [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
                public string newUuid { get; set; }
            }
        }
    }
}
