/*
 * Supplies the Maven feed property editor that chooses whether files outside the artifact naming
 * convention may be deployed. CreateFeed loads the Maven feed by FeedId, and BuildPropertyEditor
 * returns the form and an action that copies the checkbox into AllowNonStandardFiles on a
 * Maven2FeedConfig.
 */
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Web;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.Maven2Properties;

[ModalPage]
[PageTitle("Configure Nonstandard Files")]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
[CanonicalUrl("/administration/feeds/maven2/set-nonstandard-files")]
internal sealed class SetNonstandardFilesPage : SetFeedPropertyPageBase<Maven2Feed, Maven2FeedConfig>
{
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetNonstandardFilesPage>(
        SimplePageBase.Arg("FeedId", feedId)
    );

    protected override Maven2Feed CreateFeed() => Maven2Feed.GetMaven2Feed(this.FeedId);

    protected override (SimplePageControl, Action<Maven2FeedConfig>) BuildPropertyEditor(Maven2Feed feed)
    {
        var chkAllowNonStandardFiles = new AhCheckboxInput
        {
            LabelText = "Not blocked; deployment to feed is allowed (not recommended)",
            Checked = feed.FeedConfig.AllowNonStandardFiles ?? false
        };

        return (
            new SimplePageControl(
                InfoBox.Info("Maven artifacts use a naming convention of \"{ArtifactId}-{Version}.{Extension}\" (e.g. my-app-1.0.jar) to ensure that artifacts are easily identifiable. " +
                "ProGet can enforce these naming standards when deploying artifacts to this feed and block files that do not conform to the standard."),
                new SlimFormField("Nonstandard Files:", chkAllowNonStandardFiles)
            ),
            config => config.AllowNonStandardFiles = chkAllowNonStandardFiles.Checked ? true : null
        );
    }
}
