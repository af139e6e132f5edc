/*
 * Supplies the Maven feed property editor that decides whether the release version given to Maven
 * clients is the one set by users or the client, instead of the one ProGet computes. Through
 * SetFeedPropertyPageBase it provides CreateFeed, which loads the Maven feed by FeedId, and
 * BuildPropertyEditor, which returns the form together with an action that copies the checkbox
 * state into a Maven2FeedConfig.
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
[PageTitle("Configure Client-Managed Versions")]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
[CanonicalUrl("/administration/feeds/maven2/set-client-managed-versions")]
internal sealed class SetClientManagedVersionsPage : SetFeedPropertyPageBase<Maven2Feed, Maven2FeedConfig>
{
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetClientManagedVersionsPage>(
        SimplePageBase.Arg("FeedId", feedId)
    );

    protected override Maven2Feed CreateFeed() => Maven2Feed.GetMaven2Feed(this.FeedId);

    protected override (SimplePageControl, Action<Maven2FeedConfig>) BuildPropertyEditor(Maven2Feed feed)
    {
        var chkUseClientManagedReleaseVersion = new AhCheckboxInput
        {
            LabelText = "Allow Users and Maven client to set latest release version (not recommended)",
            Checked = feed.FeedConfig.UseClientManagedReleaseVersion ?? false
        };

        return (
            new SimplePageControl(
                InfoBox.Info("The Maven client uses a field called \"release\" to determine the latest release version (i.e. non-SNAPSHOT version) of an artifact." +
                "ProGet can automatically determine this version, but some legacy Maven workflows will override or manually set this to a different version. " +
                "If you enable this setting, then ProGet will always use whatever value is set by the user or Maven client, instead of the latest release in ProGet."),
                new SlimFormField("Release version:", chkUseClientManagedReleaseVersion)
            ),
            config => config.UseClientManagedReleaseVersion = chkUseClientManagedReleaseVersion.Checked ? true : null
        );
    }
}
