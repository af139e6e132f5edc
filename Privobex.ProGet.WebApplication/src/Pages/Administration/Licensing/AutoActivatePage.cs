/*
 * Shows a modal with a status icon and the text "Activating...", then emits a document-ready call
 * to the client-side AutoActivatePage.Init. That call receives the URL of the Activate Ajax
 * method, the manual activation page URL and the IDs of the two status elements. Activate fetches
 * an activation code and stores it, and reports success or failure only as a boolean.
 */
using Privobex.Licensing;
using Privobex.ProGet.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing;

[CanonicalUrl("/administration/licensing/activate")]
[LicenseNotRequired]
[ModalPage(MinimumWidth = 640, Height = 200)]
[PageTitle("Activate ProGet")]
[SecuredTaskRequired(ProGetSecuredTask.Administration_ManageLanguages)]
internal sealed class AutoActivatePage : ProGetSimplePage
{
    /// <summary>
    /// ChangeLicenseKeyPage redirects here after saving a new key.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AutoActivatePage>();

    protected override void CreateChildControls()
    {
        // The IDs are set explicitly so the values passed to the client script below match the
        // rendered elements.
        var ctlStatusImg = new InfoBlock { Solid = false, ID = "ctlStatusImg", BlockType = InfoBlockType.FormError };
        var ctlStatusSpan = new Span("Activating ProGet...") { ID = "ctlStatusSpan" };

        this.MainContent.Add(
            new P(ctlStatusImg, " ", ctlStatusSpan),
            new ActionButtonContainer(new CloseModalButtonLink { InnerText = "Close" })
        );

        // The Init function comes from the script resource added in AddSideBySideResources, so
        // that resource must stay included.
        this.HeadContent.Add(
            new RenderJQueryDocReadyDelegator(w =>
            {
                w.Write("AutoActivatePage.Init(");
                // The object is serialized to JSON, for example { activateUrl: ..., manualUrl:
                // ..., imgId: "ctlStatusImg", spanId: "ctlStatusSpan" }.
                PrivobexLib.Util.JavaScript.WriteJson(w, new { activateUrl = Ajax.GetUrl(Activate), manualUrl = ManualActivationPage.BuildUrl(), imgId = ctlStatusImg.ID, spanId = ctlStatusSpan.ID });
                w.Write(");");
            })
        );
    }

    /// <summary>
    /// The Ajax endpoint repeats the page's secured task because it can be requested directly,
    /// without loading the page.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.Administration_ManageLanguages)]
    private static async Task<object> Activate()
    {
        try
        {
            // The code is fetched first and stored only after a successful fetch, so a failed
            // fetch leaves the stored code unchanged.
            string activationCode = await LicensingInformation.GetActivationCodeAsync();
            LicensingInformation.SetActivationCode(activationCode);
            return true;
        }
        catch
        {
            // Any exception from either step becomes false, so the client gets no error details.
            return false;
        }
    }
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(
            new JavascriptResource("/pages/administration/licensing/autoactivatepage.cs.js")
        );
    }
}
