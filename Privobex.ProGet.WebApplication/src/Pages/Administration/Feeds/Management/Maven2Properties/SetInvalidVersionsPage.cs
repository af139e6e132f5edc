/*
 * Supplies the Maven feed property editor that chooses whether deployments with nonconforming
 * version numbers are allowed or blocked. CreateFeed loads the Maven feed by FeedId, and
 * BuildPropertyEditor returns the explanatory form plus an action that writes the checkbox state
 * into a Maven2FeedConfig.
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
[PageTitle("Configure Invalid Versions")]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
[CanonicalUrl("/administration/feeds/maven2/set-invalid-versions")]
internal sealed class SetInvalidVersionsPage : SetFeedPropertyPageBase<Maven2Feed, Maven2FeedConfig>
{
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetInvalidVersionsPage>(
        SimplePageBase.Arg("FeedId", feedId)
    );

    protected override Maven2Feed CreateFeed() => Maven2Feed.GetMaven2Feed(this.FeedId);

    protected override (SimplePageControl, Action<Maven2FeedConfig>) BuildPropertyEditor(Maven2Feed feed)
    {
        var chkInvalidVersions = new AhCheckboxInput
        {
            LabelText = "Not blocked; deployment to feed is allowed (not recommended)",
            Checked = feed.FeedConfig.AllowInvalidVersions ?? false
        };

        return (
            new SimplePageControl(
                InfoBox.Info("Invalid version numbers such as \"ZZZZ-NEW-NEW\" or \"ONE-THOUSAND\" cannot be compared in any meaningful manner. " +
                "ProGet can enforce that Maven's version specifications are followed when deploying artifacts to this feed and block versions that do not conform to the standard."),
                new SlimFormField("Invalid Versions:", chkInvalidVersions)
            ),
            config => config.AllowInvalidVersions = chkInvalidVersions.Checked ? true : null
        );
    }
}
