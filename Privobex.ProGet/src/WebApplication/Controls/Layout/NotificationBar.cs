using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Violations;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls.Layout
{
    /// <summary>
    /// Warnings above the page content for users who may configure ProGet: recorded licensing
    /// violations, and NuGet feeds whose connectors refused deprecated OData (V2) queries. Each
    /// check runs once and its result stays in the application cache until the Clear method for it
    /// is called (or an hour has passed).
    /// </summary>
    internal sealed class NotificationBar : ISimpleControl
    {
        private const string LicenseViolationKey = "NotificationBar.LicenseViolation";
        private const string V2DeprecatedQueriesUsedKey = "NotificationBar.V2DeprecatedQueriesUsed";

        public static void ClearLicenseViolationNotification(AhHttpContext context) => context?.Cache.Remove(LicenseViolationKey);
        public static void ClearV2DeprecatedQueriesUsedWarning(AhHttpContext context) => context?.Cache.Remove(V2DeprecatedQueriesUsedKey);

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            var context = AhHttpContext.Current;
            if (context is null || !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet))
                return;

            var hasViolations = GetCached(context, LicenseViolationKey, () => DB.ProGetLicensingViolations_GetViolations(null, 1).Any());
            var v2FeedId = GetCached(context, V2DeprecatedQueriesUsedKey, () => FeedCache.GetFeeds(false)
                .FirstOrDefault(f => f.FeedConfiguration is NuGetFeedConfig { V2DeprecatedQueriesUsed: true, HideV2DeprecatedQueriesUsedMessage: false })?.Feed_Id ?? 0);

            if (!hasViolations && v2FeedId == 0)
                return;

            ((ISimpleControl)new Div(
                new Div(new A(ViolationsListPage.BuildUrl(), "Licensing violations were recorded. Review them...")) { Class = "notification-bar error", Visible = hasViolations },
                new Div(new A(ManageFeedPropertiesPage.BuildUrl(v2FeedId), "A NuGet connector refused deprecated OData (V2) queries. Learn more...")) { Class = "notification-bar warning", Visible = v2FeedId != 0 }
            )).WriteHtml(writer);
        }

        private static T GetCached<T>(AhHttpContext context, string key, System.Func<T> getValue)
        {
            if (context.Cache[key] is T cached)
                return cached;

            var value = getValue();
            context.Cache.Add(key, value, System.DateTime.UtcNow.AddHours(1));
            return value;
        }
    }
}
