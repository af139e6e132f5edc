/*
 * Renders a modal editor for one Maven feed option: whether a release version set by users or the
 * Maven client overrides the one ProGet works out from the feed. The page gives the base class a
 * way to load the feed by its ID. It also gives an editor plus a delegate that writes the checkbox
 * state back into a Maven2FeedConfig.
 */
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.Maven2Properties
{
    [ModalPage]
    [PageTitle("Configure Client-Managed Versions")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedsManagement)]
    [CanonicalUrl("/administration/feeds/maven2/set-client-managed-versions")]
    internal sealed class SetClientManagedVersionsPage : SetFeedPropertyPageBase<Maven2Feed, Maven2FeedConfig>
    {
        /// <summary>
        /// Builds this page's URL with the feed ID passed as its FeedId argument.
        /// </summary>
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetClientManagedVersionsPage>(Arg(nameof(FeedId), feedId));

        protected override Maven2Feed CreateFeed() => Maven2Feed.GetMaven2Feed(this.FeedId);

        /// <summary>
        /// The returned delegate reads the checkbox's Checked value when it is invoked, not when
        /// the editor is built.
        /// </summary>
        protected override (SimplePageControl Editor, Action<Maven2FeedConfig> ApplyProperties) BuildPropertyEditor(Maven2Feed feed)
        {
            // A stored null counts as unchecked, so a feed whose config never set the option opens
            // with the box cleared.
            var chkUseClientManagedReleaseVersion = new AhCheckboxInput()
            {
                LabelText = "Allow Users and Maven client to set latest release version (not recommended)",
                Checked = feed.FeedConfig.UseClientManagedReleaseVersion ?? false
            };

            // Clearing the box stores null rather than false, which removes the setting. On the
            // next load, the ?? false above turns that null back into unchecked.
            return (
                new SimplePageControl(
                    InfoBox.Info("The Maven client uses a field called \"release\" to determine the latest release version (i.e. non-SNAPSHOT version) of an artifact."
                    + "ProGet can automatically determine this version, but some legacy Maven workflows will override or manually set this to a different version. "
                    + "If you enable this setting, then ProGet will always use whatever value is set by the user or Maven client, instead of the latest release in ProGet."),
                    new SlimFormField("Release version:", chkUseClientManagedReleaseVersion)
                ),
                config => config.UseClientManagedReleaseVersion = chkUseClientManagedReleaseVersion.Checked ? true : null
            );
        }
    }
}
