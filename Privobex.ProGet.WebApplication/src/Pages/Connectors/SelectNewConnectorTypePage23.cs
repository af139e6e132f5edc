/*
 * Shows a modal list of feed types from which the user picks the type of a new connector. By
 * default it lists seven fixed types, and a button reloads the page with ShowAll set to list every
 * feed type except Debian, Asset and RPM, sorted by name. Each list entry links to
 * EditConnectorPage23 for that type's domain name.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [Privobex.Web.PageFree.PageTitle("Select Connector Type")]
    [Privobex.Web.PageFree.CanonicalUrl("/connectors/select")]
    [Privobex.Web.PageFree.ModalPage(Height = 515)]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageConnectors)]
    internal sealed class SelectNewConnectorTypePage23 : ProGetSimplePageBase
    {
        /// <summary>
        /// Optional, so a URL without it shows the short fixed list.
        /// </summary>
        [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public bool ShowAll { get; set; }

        /// <summary>
        /// Leaving showAll null still adds the argument through Arg; CreateChildControls then shows
        /// the short list.
        /// </summary>
        public static string BuildUrl(bool? showAll = null)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<SelectNewConnectorTypePage23>(
                Arg(nameof(ShowAll), showAll)
            );
        }

        protected override void CreateChildControls()
        {
            // The full list is built from FeedTypes names; each name is converted to a
            // ProGetFeedType and then to a list item.
            var feedTypes = this.ShowAll
              ? FeedTypes.GetValues()
                .Where(v => v != "Debian" && v != "Asset" && v != "RPM")
                .OrderBy(v => v)
                .Select(v => CreateFeedTypeListItem(FeedTypes.ToFeedType(v).Value))
                .ToArray()
              : new[]
              {
                  CreateFeedTypeListItem(ProGetFeedType.NuGet),
                  CreateFeedTypeListItem(ProGetFeedType.Npm),
                  CreateFeedTypeListItem(ProGetFeedType.Maven),
                  CreateFeedTypeListItem(ProGetFeedType.PyPI),
                  CreateFeedTypeListItem(ProGetFeedType.Universal),
                  CreateFeedTypeListItem(ProGetFeedType.Docker),
                  CreateFeedTypeListItem(ProGetFeedType.Vsix),
              };

            this.MainContent.Add(
                new CuteInfoBox(
                    "Let's Create a Connector",
                    "First, select the feed type for the connector you would like to configure.  This will give you specific options and features specific to the connector type you are creating.  After that, you will configure your connector.",
                    "create-connection.svg"
                ),

                new PickList2(feedTypes),
                new Privobex.Web.Controls.SimpleHtml.P("This is a preview of ProGet 2023's connector creation UI. You can ", new Privobex.Web.Controls.SimpleHtml.A(CreateOrEditConnectorPage.BuildUrl(null, null, null, false), "use the old page"), " if you'd prefer.") { Class = "preview-feature" },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new Web.Controls.ButtonLinks.ButtonLink(BuildUrl(true), "Other Connector Types")
                        {
                            Visible = !this.ShowAll,
                            Color = Web.Controls.ButtonLinks.ButtonColor.Gray3
                        }
                    ),
                    new Web.Controls.ButtonLinks.CloseModalButtonLink()
                )
            );
        }
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/connectors/selectnewconnectortypepage23.cs.css"));
        }


        /// <summary>
        /// Looks up the display info for the feed type and builds an entry whose label is the type
        /// name plus "Connector", with the type's icon. Throws ArgumentOutOfRangeException when
        /// FeedTypeInfo has no entry for the type.
        /// </summary>
        internal static PickListItem2 CreateFeedTypeListItem(ProGetFeedType feedType)
        {
            var feedTypeInfo = FeedTypeInfo.GetFeedTypes().FirstOrDefault(f => f.Type == feedType);
            if (feedTypeInfo == null)
                throw new ArgumentOutOfRangeException($"{feedType} is an invalid FeedType for this page.");

            return new PickListItem2(
                EditConnectorPage23.BuildUrl(feedTypeInfo.DomainTypeName),
                FeedTypes.GetName(feedTypeInfo.DomainTypeName) + " Connector",
                null,
                feedTypeInfo.IconUrl
            );
        }
    }
}
