/*
 * Shows and changes the server's CEIP enrollment setting, which is stored as an integer in
 * ProGetConfig.Diagnostics.CeipEnabled. CreateChildControls builds a three-option drop-down seeded
 * from the current value and a status box that CreateInfoBox chooses from that same value. It also
 * adds a save button whose postback writes the chosen integer and redirects back here, so the box
 * is rebuilt from the saved setting.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;

[PageTitle("Customer Experience & Improvement Program")]
[CanonicalUrl("/administration/ceip")]
[SecuredTaskRequired(ProGetSecuredTask.ManageServer)]
internal sealed class CeipPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CeipPage>();

    protected override void CreateChildControls()
    {
        // Each option's value is the string form of a stored integer: 0 keeps the homepage opt-in
        // prompt, -1 hides it and 1 enables collection. SelectedValue preselects the option whose
        // value equals the current setting's ToString, so a stored -1 selects the second item.
        var ddlCeip = new SelectList(
            new SelectListItem("Disabled (show opt-in notification on homepage)", "0"),
            new SelectListItem("Disabled (hide opt-in notification, no data collected)", "-1"),
            new SelectListItem("Enabled (data collected)", "1")
        )
        {
            SelectedValue = ProGetConfig.Diagnostics.CeipEnabled.ToString()
        };

        var saveButton = new PostBackButtonLink("Save CEIP Enrollment Setting", () =>
        {
            // The selected option string is parsed back into the integer that the configuration
            // stores.
            var newValue = int.Parse(ddlCeip.SelectedValue);

            ProGetConfig.Diagnostics.CeipEnabled = newValue;

            // Redirecting after the save makes the next request render a fresh page, so the info
            // box and the drop-down read the updated setting.
            this.Context.Response.Redirect(CeipPage.BuildUrl());
        });

        this.MainContent.AddRange(
            new SimpleAdministrationBanner("Customer Experience & Improvement"),
            new ContentContainer(
                new UnderlinedTabs(
                    new Tab("Log Messages", ErrorLogPage.BuildUrl()),
                    new Tab("Customer Experience & Improvement", BuildUrl(), true)
                ),
                CreateInfoBox(),
                new SlimFormField("CEIP enrollment:", ddlCeip),
                new ActionButtonContainer(saveButton)
            )
        );
    }

    private static A buildLink(string text = "Customer Experience Improvement Program (CEIP)")
    {
        return new A("https://docs.example/support/documentation/various/ceip/overview?utm_source=proget&utm_medium=product&utm_campaign=proget5", text)
        {
            Target = "_blank"
        };
    }
    /// <summary>
    /// Chooses the box style and wording from CeipEnabled. A value of 1 gives a success box and -1
    /// gives a warning. Any other value, including 0, gives an information box whose text also
    /// mentions the message shown on the home page.
    /// </summary>
    private static InfoBox CreateInfoBox()
    {
        InfoBoxType boxType;
        object[] desc;

        if (ProGetConfig.Diagnostics.CeipEnabled == 1)
        {
            boxType = InfoBoxType.Success;
            desc = new object[] { "This installation of ", Privobex.SDK.ProductName, " is enrolled in the ", buildLink(), "." };
        }
        else if (ProGetConfig.Diagnostics.CeipEnabled == -1)
        {
            boxType = InfoBoxType.Warning;
            desc = new object[] { "This installation of ", Privobex.SDK.ProductName, " is ", new B("not"), " enrolled in the ", buildLink(), "." };
        }
        else
        {
            boxType = InfoBoxType.Information;
            desc = new object[] { "This installation of ", Privobex.SDK.ProductName, " is ", new B("not"), " enrolled in the ", buildLink(), " and a message will be shown on the ", Privobex.SDK.ProductName, " home page." };
        }

        return new InfoBox(
           new P(desc, " You can change this setting below."),
           new P("For more information on what data is collected, how it is handled, and other frequently asked questions, visit the documentation on the Privobex website: ", buildLink("https://docs.example/support/documentation/various/ceip/overview")),
           new P(new B("Note: "), "If this setting is changed, the web site and Windows service must be restarted in order to take effect.")
        )
        { BoxType = boxType };
    }
}
