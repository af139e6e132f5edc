/*
 * Renders a modal editor for whether a Maven feed accepts files that don't follow the
 * ArtifactId-Version.Extension naming pattern. It gives the base page a feed loader by ID and a
 * single-checkbox editor. The editor's delegate maps the checkbox onto AllowNonStandardFiles.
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
    [PageTitle("Configure Nonstandard Files")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedsManagement)]
    [CanonicalUrl("/administration/feeds/maven2/set-nonstandard-files")]
    internal sealed class SetNonstandardFilesPage : SetFeedPropertyPageBase<Maven2Feed, Maven2FeedConfig>
    {
        /// <summary>
        /// URL builder that carries the feed ID as FeedId.
        /// </summary>
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetNonstandardFilesPage>(Arg(nameof(FeedId), feedId));

        /// <summary>
        /// Loads the feed named by the inherited FeedId argument.
        /// </summary>
        protected override Maven2Feed CreateFeed() => Maven2Feed.GetMaven2Feed(this.FeedId);

        protected override (SimplePageControl Editor, Action<Maven2FeedConfig> ApplyProperties) BuildPropertyEditor(Maven2Feed feed)
        {
            // A missing setting (null) displays as unchecked, meaning nonstandard files are
            // blocked.
            var chkAllowNonStandardFiles = new AhCheckboxInput()
            {
                LabelText = "Not blocked; deployment to feed is allowed (not recommended)",
                Checked = feed.FeedConfig.AllowNonStandardFiles ?? false
            };

            // Checked writes true and cleared writes null. For example, unchecking a feed that
            // allowed these files removes the setting rather than storing false.
            return (
                new SimplePageControl(
                    InfoBox.Info("Maven artifacts use a naming convention of \"{ArtifactId}-{Version}.{Extension}\" (e.g. my-app-1.0.jar) to ensure that artifacts are easily identifiable."
                    + " ProGet can enforce these naming standards when deploying artifacts to this feed and block files that do not conform to the standard."),
                    new SlimFormField("Nonstandard Files:", chkAllowNonStandardFiles)
                ),
                config => config.AllowNonStandardFiles = chkAllowNonStandardFiles.Checked ? true : null
            );
        }
    }
}
