/*
 * A div that hosts a Knockout container whose entry point is FineUploaderControl.Init, followed by
 * an inner div used as the upload area. The script receives the endpoint, part size, the inner
 * div's ID and the IDs of the upload button and path controls. These are gathered in a lambda, so
 * they reflect the property values at the time the container calls it rather than at construction.
 */
using System.Collections.Generic;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls ;

internal sealed class FineUploader : Div
{
    public FineUploader()
    {
        var ctlUploadContainer = new Div() { IsIdRequired = true };
        var uploadContainer = new KnockoutContainer(typeof(FineUploader))
        {
            EntryPoint = "FineUploaderControl.Init",
            GetInputArguments = c => new
            {
                Endpoint,
                PartSize,
                Container = ctlUploadContainer.ID,
                UploadButton = this.UploadButtonId,
                PathControl = this.PathControlId
            }
        };
        this.Controls.AddRange(uploadContainer, ctlUploadContainer);
    }

    public string Endpoint { get; set; }
    public int? PartSize { get; set; }
    public string UploadButtonId { get; set; }
    public string PathControlId { get; set; }

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return ClientResources.fine_uploader.fine_uploader_js;
        yield return this.GetSideBySideJavaScriptResource();
        yield return this.GetSideBySideStyleSheetResource();
        // The dark-mode stylesheet is added on top of the regular one only when the user's dark
        // mode setting is on.
        if( UserConfig.DarkMode)
            yield return this.GetSideBySideDarkModeStyleSheetResource();
    }
}
