/*
 * Runs license activation from a modal dialog. The server renders a progress icon, a status
 * message and a Close button, then emits a document-ready call to the page's client script. That
 * call passes the script the URL of the Activate Ajax method, the URL of ManualActivationPage and
 * the IDs of the two status elements. Activate fetches an activation code, stores it and reports
 * success as a plain boolean.
 */
using System;
using System.Threading.Tasks;
using static Privobex.PrivobexLib.Util;
using Privobex.Licensing;
using Privobex.ProGet.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing;

[PageTitle("Activate ProGet")]
[SecuredTaskRequired(ProGetSecuredTask.ManageGlobalConfiguration)]
[LicenseNotRequired]
[ModalPage(MinimumWidth = 640, Height = 200)]
[CanonicalUrl("/administration/licensing/activate")]
internal sealed class AutoActivatePage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AutoActivatePage>();

    protected override void CreateChildControls()
    {
        // Both status controls get fixed IDs because those IDs are handed to the client script,
        // which finds the elements by them.
        var ctlStatusImg = new InfoBlock { ID = "ctlStatusImg", BlockType = InfoBlockType.WorkInProgress, Solid = false };
        var ctlStatusSpan = new Span("Activating ProGet...") { ID = "ctlStatusSpan" };

        this.MainContent.AhAdd(
            new P(ctlStatusImg, " ", ctlStatusSpan),
            new ActionButtonContainer(new CloseModalButtonLink { InnerText = "Close" })
        );

        this.HeadContent.Add(
            new RenderJQueryDocReadyDelegator(
                w =>
                {
                    // The emitted script reads like
                    // AutoActivatePage.Init({"submitUrl":…,"successUrl":…,"statusImgID":"ctlStatusImg","statusSpanID":"ctlStatusSpan"});
                    // and the JSON comes from the anonymous object below.
                    w.Write("AutoActivatePage.Init(");
                    JavaScript.WriteJson(
                        w,
                        new
                        {
                            submitUrl = Ajax.GetUrl(Activate),
                            successUrl = ManualActivationPage.BuildUrl(),
                            statusImgID = ctlStatusImg.ID,
                            statusSpanID = ctlStatusSpan.ID
                        }
                    );
                    w.Write(");");
                }
            )
        );
    }

    /// <summary>
    /// The Ajax entry point carries the same permission requirement as the page itself.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageGlobalConfiguration)]
    private static async Task<object> Activate()
    {
        // Any exception from fetching or storing the code becomes false, so the caller learns only
        // whether activation worked, not why it failed.
        try
        {
            var activationCode = await LicensingInformation.GetActivationCodeAsync();
            LicensingInformation.SetActivationCode(activationCode);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Adds the page's JavaScript resource, which holds the AutoActivatePage.Init function called
    /// at document ready.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource(this.GetJsClientResource());
}
