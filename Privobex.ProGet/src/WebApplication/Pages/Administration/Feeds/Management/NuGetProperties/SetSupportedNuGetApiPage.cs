/*
 * Renders a modal to turn the NuGet v2 and v3 server APIs on or off for one feed. The checkboxes
 * start from the feed's current enabled state. The Save postback rejects a choice with both boxes
 * off. Otherwise it reloads the feed, maps the boxes onto its config and stores that config as
 * serialized XML. A feed that cannot be loaded closes the modal immediately.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties
{
    [PageTitle("Change Supported API")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.FeedsManagement)]
    [CanonicalUrl("/administration/feeds/nuget/set-api-support")]
    internal sealed class SetSupportedNuGetApiPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Explicit interface member exposing FeedId as a nullable value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetSupportedNuGetApiPage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // A null result closes the modal instead of building the form.
            using var nugetfeed = NuGetFeed.GetNuGetFeed(this.FeedId)!;
            if (nugetfeed is null)
            {
                this.CloseModalWindow(true);
                return;
            }
            // Starting states come from the feed's ApiV2Enabled and ApiV3Enabled properties, while
            // Save writes UseApiV3 and DisableApiV2 on its config.
            var chkApiV2 = new AhCheckboxInput("v2")
            {
                Checked = nugetfeed.ApiV2Enabled
            };
            var chkApiV3 = new AhCheckboxInput("v3")
            {
                Checked = nugetfeed.ApiV3Enabled 
            };

            // Hidden until Save finds both APIs unchecked.
            var error = new InfoBox(InfoBoxType.Warning, new P("You must have at least one API enabled."))
            {
                Visible = false
            };

            var btnSave = new PostBackButtonLink("Save", Save);

            this.MainContent.Add(
                InfoBox.Info(
                    [
                        new P(
                            "The ", new A("https://docs.microsoft.com/en-us/nuget/api/overview", "NuGet Server API")
                            {
                                Target = "_blank"
                            }, " is available in two versions: v3, which is the current and most widely supported version, and v2, which is largely considered deprecated because of its poor scalability."
                        ),
                        new P("In nearly all cases, you should have the v3 API enabled. When using this feed with older/unofficial NuGet clients, you may need to have the v2 API enabled as well."),
                    ]
                ),
                error,
                new SlimFormField(
                    "Supported APIs:",
                    new Div(chkApiV2),
                    new Div(chkApiV3)
                ),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
            // Ends page construction; the local Save below runs only when the button posts back.
            return;

            void Save()
            {
                // With both boxes clear, nothing is stored and the modal stays open showing the
                // warning.
                if (!chkApiV2.Checked && !chkApiV3.Checked)
                {
                    error.Visible = true;
                    return;
                }

                // Loads its own feed instance rather than reusing the outer one, which the outer
                // using declaration disposes at the end of CreateChildControls.
                using var nugetfeed = NuGetFeed.GetNuGetFeed(this.FeedId)!;
                nugetfeed.FeedConfig.UseApiV3 = chkApiV3.Checked;
                // The v2 flag is stored inverted. For example, v2 checked and v3 cleared gives
                // UseApiV3 false and DisableApiV2 false.
                nugetfeed.FeedConfig.DisableApiV2 = !chkApiV2.Checked;
                DB.Feeds_SetFeedProperty(
                    feedId: this.FeedId,
                    feedConfig: Persistence.SerializeToPersistedObjectXml(nugetfeed.FeedConfig)
                );
                // Closes the modal only after the config has been written.
                this.CloseModalWindow(false);
                return;
            }
        }
    }
}
