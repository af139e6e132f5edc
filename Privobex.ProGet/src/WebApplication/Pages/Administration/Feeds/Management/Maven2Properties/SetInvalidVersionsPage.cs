/*
 * Renders a modal editor for whether a Maven feed accepts artifacts whose version numbers don't
 * follow Maven's version specification. It gives the base page a feed loader and a single-checkbox
 * editor. The editor's delegate maps the checkbox onto AllowInvalidVersions.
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
    [PageTitle("Configure Invalid Versions")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedsManagement)]
    [CanonicalUrl("/administration/feeds/maven2/set-invalid-versions")]
    internal sealed class SetInvalidVersionsPage : SetFeedPropertyPageBase<Maven2Feed, Maven2FeedConfig>
    {
        /// <summary>
        /// URL builder that carries the feed ID as FeedId.
        /// </summary>
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetInvalidVersionsPage>(Arg(nameof(FeedId), feedId));

        protected override Maven2Feed CreateFeed() => Maven2Feed.GetMaven2Feed(this.FeedId);

        protected override (SimplePageControl Editor, Action<Maven2FeedConfig> ApplyProperties) BuildPropertyEditor(Maven2Feed feed)
        {
            // Checked means invalid versions are allowed, so a null setting shows as unchecked,
            // which keeps them blocked.
            var chkInvalidVersions = new AhCheckboxInput()
            {
                LabelText = "Not blocked; deployment to feed is allowed (not recommended)",
                Checked = feed.FeedConfig.AllowInvalidVersions ?? false
            };

            // Saving writes true when checked and null when cleared, never false. A feed that
            // never set the option therefore still holds null after a save with the box clear.
            return (
                new SimplePageControl(
                    InfoBox.Info("Invalid version numbers such as \"ZZZZ-NEW-NEW\" or \"ONE-THOUSAND\" cannot be compared in any meaningful manner. ProGet can enforce"
                    + " that Maven's version specifications are followed when deploying artifacts to this feed and block versions that do not conform to the standard."),
                    new SlimFormField("Invalid Versions:", chkInvalidVersions)
                ),
                config => config.AllowInvalidVersions = chkInvalidVersions.Checked ? true : null
            );
        }
    }
}
