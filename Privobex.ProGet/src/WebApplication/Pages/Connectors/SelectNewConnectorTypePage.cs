/*
 * Shows a modal page where the user picks the feed type for a new connector, and each choice links
 * to the connector editor for that type. By default it offers a fixed list of seven common types.
 * The ShowAll query argument switches to every feed type except Asset, sorted by name. The "Other
 * Connector Types" button points back to this same page with ShowAll set to true, and it is hidden
 * once the full list is showing.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;
namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Select Connector Type")]
    [CanonicalUrl("/connectors/select")]
    [ModalPage(Height = 515)]
    [SecuredTaskRequired(ProGetSecuredTask.CreateEditConnectors)]
    internal sealed class SelectNewConnectorTypePage : ProGetSimplePage
    {
        /// <summary>
        /// Optional query-string argument; when it is absent it stays false, so the short list is
        /// shown.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool ShowAll { get; set; }

        public static string BuildUrl(bool? showAll = null)
        {
            return HttpArgumentProvider.BuildUrl<SelectNewConnectorTypePage>(SimplePageBase.Arg(nameof(ShowAll), showAll));
        }

        protected override void CreateChildControls()
        {
            // The full list removes "Asset" by its string name, then sorts by name before
            // converting. ToFeedType(v).Value assumes every remaining name maps to a FeedType.
            var pickListItems = this.ShowAll
                ? FeedTypes.GetValues().Where(v => v != "Asset").OrderBy(v => v).Select(v => GetPickListItem(FeedTypes.ToFeedType(v).Value)).ToArray()
                : [
                    GetPickListItem(FeedType.NuGet),
                    GetPickListItem(FeedType.Docker),
                    GetPickListItem(FeedType.Universal),
                    GetPickListItem(FeedType.Npm),
                    GetPickListItem(FeedType.Maven2),
                    GetPickListItem(FeedType.Pypi),
                    GetPickListItem(FeedType.Conda)
                ];

            this.MainContent.Add(
                new CuteInfoBox(
                    "Let's Create a Connector",
                    "First, select the feed type for the connector you would like to configure. \nThis will give you specific options and features specific to the connector type you are creating. \nAfter that, you will configure your connector.",
                    "create-connection.svg"
                ),
                new PickList2(pickListItems),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BuildUrl(showAll: true), "Other Connector Types") { Visible = !ShowAll, Color = ButtonColor.Blue }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/connectors/selectnewconnectortypepage.cs.css"));

            base.AddSideBySideResources();
        }

        /// <summary>
        /// Also used outside this page, which is why it is internal static.
        /// </summary>
        internal static PickListItem2 GetPickListItem(FeedType feedType)
        {
            var feedTypeInfo = FeedTypeInfo.Infos[feedType];

            // Both the editor URL and the label come from DomainTypeName, with the label being its
            // display name followed by " Connector".
            return new PickListItem2(
                EditConnectorPage.BuildUrl(feedTypeInfo.DomainTypeName),
                FeedTypes.GetName(feedTypeInfo.DomainTypeName) + " Connector",
                null,
                feedTypeInfo.IconUrl
            );
        }
    }
}
