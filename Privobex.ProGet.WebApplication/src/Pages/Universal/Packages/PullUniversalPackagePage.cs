/*
 * Shows a modal form that pulls one universal package, identified by group, name and version, into
 * a feed from a remote feed or the feed's connectors. The feed loaded while the controls are built
 * is captured by the click handler and reused for the pull. The version is validated before any
 * pull starts. A bad version and a failed pull both appear in an initially hidden error box and
 * leave the modal open; only success closes it with true.
 */
using System;
using System.Linq;
using Privobex.Documentation;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.UPack;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages
{
    [CanonicalUrl("/universal-packages/add-package/pull")]
    [ModalPage(Height = 480, Width = 640)]
    [PageTitle("Pull Universal Package")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedFeedPull)]
    internal sealed class PullUniversalPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;
        [QueryStringArgument(IsOptional = true)]
        public string Group { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Name { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Version { get; set; }

        /// <summary>
        /// The optional arguments default to null, so a caller can link with only a feed id or
        /// pre-fill any of group, name and version.
        /// </summary>
        public static string BuildUrl(int feedId, string group = null, string name = null, string version = null) => HttpArgumentProvider.BuildUrl<PullUniversalPackagePage>(
            SimplePageBase.Arg(nameof(FeedId), feedId),
            SimplePageBase.Arg(nameof(Group), group),
            SimplePageBase.Arg(nameof(Name), name),
            SimplePageBase.Arg(nameof(Version), version)
        );

        protected override void CreateChildControls()
        {
            var feed = UniversalFeed.GetUniversalFeed(this.FeedId);

            // With no connectors, the remote feed field is required and has an empty placeholder.
            // Otherwise it may stay blank, and the connector URLs are offered as suggestions.
            var txtConnector = new AhTextInput
            {
                Placeholder = feed.Connectors.Any() ? "search all feed connectors" : "",
                AutoCompleteValues = feed.Connectors.Select(c => c.ConnectorUrl),
                Required = !feed.Connectors.Any()
            };
            // Group is the only package field not marked Required, so it may be submitted empty.
            // Like name and version, it is locked when the query string supplies it.
            var txtPackageGroup = new AhTextInput { Value = this.Group, Disabled = !string.IsNullOrEmpty(this.Group) };
            var txtPackageName = new AhTextInput { Value = this.Name, Disabled = !string.IsNullOrEmpty(this.Name), Required = true };
            var txtPackageVersion = new AhTextInput { Value = this.Version, Disabled = !string.IsNullOrEmpty(this.Version), Required = true };
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
            var okButtonLink = new PostBackButtonLink
            {
                InnerText = "Pull Package",
                ClickAsync = async () =>
                {
                    // TryParse reports a bad version by returning null instead of throwing. The
                    // version text is not trimmed before parsing.
                    var semVersion = UniversalPackageVersion.TryParse(txtPackageVersion.Value);
                    if (semVersion == null)
                    {
                        ctlError.Controls.Add(new LiteralHtml(txtPackageVersion.Value + " is not a valid semantic version.", true));
                        ctlError.Visible = true;
                        return;
                    }

                    try
                    {
                        // Group, name and the parsed version are passed as entered, while the
                        // connector value is trimmed. A blank connector is passed as an empty
                        // string.
                        await feed.PullPackageAsync(txtPackageGroup.Value, txtPackageName.Value, semVersion, txtConnector.Value.Trim());
                    }
                    catch (Exception ex)
                    {
                        ctlError.Controls.Add(new LiteralHtml("There was an error pulling the package: " + ex.Message, true));
                        ctlError.Visible = true;
                        return;
                    }

                    this.CloseModalWindow(true);
                }
            };
            this.MainContent.Add(
                ctlError,
                new SlimFormField("Feed:", feed.FeedName),
                new SlimFormField("Remote feed:", txtConnector),
                new SlimFormField("Package group:", txtPackageGroup),
                new SlimFormField("Package name:", txtPackageName),
                new SlimFormField("Package version:", txtPackageVersion),
                new ActionButtonContainer(
                    okButtonLink,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
