/*
 * Builds a modal page where the user picks a feed type for a new connector, with each choice
 * linking to the connector editor for that type. By default it offers a fixed set of seven types
 * plus a button that reloads the page with ShowAll on. With ShowAll, it lists every domain feed
 * type name except "Asset", sorted by name, and hides that button. GetPickListItem turns each type
 * into a pick-list item and throws for a type it cannot find.
 */
using System;
using System.Linq;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Select Connector Type")]
    [CanonicalUrl("/connectors/select")]
    [ModalPage(Height = 515)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageGlobalFeeds)]
    internal sealed class SelectNewConnectorTypePage : ProGetSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public bool ShowAll { get; set; }

        /// <summary>
        /// The "Other Connector Types" button calls this with true to get the URL of the full list.
        /// </summary>
        public static string BuildUrl(bool? showAll = null) => HttpArgumentProvider.BuildUrl<SelectNewConnectorTypePage>(Arg("ShowAll", showAll));

        protected override void CreateChildControls()
        {
            // In the full list, sorting happens on the domain name strings before they are
            // converted, so the order follows the names, not the enum values.
            var picks = ShowAll
                ? Data.Domains.FeedTypes.GetValues().Where(v => v != "Asset").OrderBy(v => v).Select(v => GetPickListItem(Data.Domains.FeedTypes.ToFeedType(v).Value)).ToArray()
                : new[] { GetPickListItem(FeedType.ApiRepository), GetPickListItem(FeedType.Container), GetPickListItem(FeedType.ReleaseRepository), GetPickListItem(FeedType.NuGet), GetPickListItem(FeedType.Maven), GetPickListItem(FeedType.Npm), GetPickListItem(FeedType.RubyGems) };

            this.MainContent.Add(
                new CuteInfoBox("Let's Create a Connector", "First, select the feed type for the connector you would like to configure. \nThis will give you specific options and features specific to the connector type you are creating. \nAfter that, you will configure your connector.", "create-connection.svg"),
                new PickList2(picks),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BuildUrl(true), "Other Connector Types")
                        {
                            Visible = !this.ShowAll,
                            Color = ButtonColor.Secondary
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
        protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/connectors/selectnewconnectortypepage.cs.css"));

        internal static PickListItem2 GetPickListItem(FeedType feedType)
        {
            // Every type listed above needs an entry in FeedTypeInfo; a missing one throws here
            // and stops the whole page from rendering.
            var c = FeedTypeInfo.GetFeedTypes().FirstOrDefault(f => f.Type == feedType) ?? throw new ArgumentOutOfRangeException($"{feedType} is an invalid FeedType for this page.");
            // The link carries the type's DomainTypeName to the editor, and the label is the
            // domain's display name followed by " Connector".
            return new PickListItem2(EditConnectorPage.BuildUrl(c.DomainTypeName), Data.Domains.FeedTypes.GetName(c.DomainTypeName) + " Connector", iconUrl: c.IconUrl);
        }
    }
}
