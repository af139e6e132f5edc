/*
 * Builds the notifier list page, narrowed by the optional FeedId and Type query arguments. The
 * notifier cache is invalidated before the notifiers are read. Each notifier is then classified
 * into a type string that feeds two things: the Type dropdown, which collects every type seen, and
 * the row filter, which keeps only the matching type. Both dropdowns sit in the banner and are
 * bound to a SimpleFilter over the content container. Row and button links open the edit, delete
 * and dispatch-result pages as modals.
 */
using System.Net.Mail;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;

[PageTitle("Notifiers & WebHooks"), CanonicalUrl("/administration/notifiers"), SecuredTaskRequired(ProGetSecuredTask.ManageNotifiers)]
internal sealed class ListNotifiersPage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Type { get; set; }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListNotifiersPage>();

    protected override void CreateChildControls()
    {
        NotifierMan.InvalidateCache();
        var notifiers = NotifierMan.GetNotifiers(this.FeedId, true).ToList();

        var feedIdControl = new Select(
            new Option("any", string.Empty),
            FeedCache.GetFeeds(false)
                .Where(f => UserContext.Current?.CanPerformTask((ScopedTask)new(ProGetSecuredTask.ManageFeedItems, f.Feed_Id)) ?? false)
                .OrderBy(f => f.Feed_Name)
                .Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()))
        );
        // SelectedValue is set before any type options exist; the options are appended inside the
        // loop below.
        var typeControl = new Select(new Option("All", ""))
        {
            SelectedValue = Type
        };
        var container = new ContentContainer();
        var table = new AhTable(
            new AhTableHeaderRow("Name", "Type", "Run on Feed", "Last Run", new AhTableHeaderCell()),
            []
        );

        foreach (var item in notifiers)
        {
            // When FeedId is null every notifier passes. Otherwise, notifiers bound to another
            // feed or to all feeds are skipped.
            if (this.FeedId != null && item.Feed_Id != this.FeedId)
                continue;

            // An unparseable configuration becomes null. Its row then shows an "Invalid" warning
            // whose tooltip is the parse error.
            var notifier = item.Notifier_Configuration.IsValid ? item.Notifier_Configuration.Value : null;
            Element descriptionDisplay = notifier != null
                ? new A(EditNotifierPage.BuildUrl(item.Notifier_Id), notifier.Description)
                { Class = item.Active_Indicator != YNIndicator.Yes ? "inactive" : null }.ToModalLink()
                : new InfoBlock(InfoBlockType.Warning, "Invalid") { Title = item.Notifier_Configuration.ErrorMessage };
            // The checks run in order, so email wins over a webhook template, and a template wins
            // over a custom URL. For example, a notifier with both EmailTo and WebhookUrl set is
            // listed as "Email".
            string type;
            if (notifier == null)
            {
                type = "error";
            }
            else if (!string.IsNullOrEmpty(notifier.EmailTo))
            {
                type = "Email";
            }
            else if (!string.IsNullOrEmpty(notifier.WebhookTemplate))
            {
                type = "Webhook (" + notifier.WebhookTemplate + ")";
            }
            else if (!string.IsNullOrEmpty(notifier.WebhookUrl))
            {
                type = "Webhook (custom)";
            }
            else
            {
                type = "unknown";
            }

            // Options are added before the Type filter is applied, so the dropdown lists every
            // type among the notifiers that passed the feed check, even those the current Type
            // hides. Each type value is added only once.
            if (!typeControl.Items.Any(o => o.Value == type))
            {
                typeControl.Items.Add(new Option(type, type));
            }

            if (string.IsNullOrEmpty(this.Type) || this.Type == type)
            {
                InfoBlock? lastDispatchDisplay;
                if (item.Last_Dispatch_Date == null)
                {
                    lastDispatchDisplay = InfoBlock.Info("never");
                }
                else
                {
                    // The tooltip holds the last run's details decoded as UTF-8, or an empty
                    // string when there are none.
                    lastDispatchDisplay = new InfoBlock(item.Last_Result_Code == "F" ? InfoBlockType.Warning : InfoBlockType.Information, WUtil.FormatUtcDateTime(item.Last_Dispatch_Date, DateTimeFormat.Full))
                    {
                        Title = PrivobexLib.UTF8Encoding.GetString(item.Last_Details_Bytes ?? [])
                    };
                }
                lastDispatchDisplay.Solid = false;

                // The precedence is: an advanced condition, shown as HTML; then a version, shown
                // with its package; then a package alone. For example, package "A" with version
                // "1.0" yields `Version "A 1.0"`.
                object? triggerType =  notifier == null ? null :
                        notifier.ConditionAdvanced != null ? new LiteralHtml(notifier.ConditionAdvanced, true) :
                        notifier.ConditionVersion != null ? $"Version \"{notifier.ConditionPackage} {notifier.ConditionVersion}\"" :
                        notifier.ConditionPackage != null ? $"Package \"{notifier.ConditionPackage}\"" :
                        null;

                object feedDisplay = item.Feed_Id == null ? new I("all feeds") : new FeedLink(item.Feed_Id.Value);
                if (triggerType != null)
                    feedDisplay = new SimplePageControl(feedDisplay, " (", triggerType!, ")");

                // A disabled notifier shows "None (Disabled)", replacing both the feed and the
                // trigger text built above.
                if (item.Active_Indicator == YNIndicator.No)
                    feedDisplay = new I("None (Disabled)");

                table.AddRow(
                    descriptionDisplay,
                    type,
                    feedDisplay,
                    new A(lastDispatchDisplay) { Href = ViewDispatchResultsPage.BuildUrl(item.Last_Dispatch_Id ?? 0) }.ToModalLink(),
                    new ActionButtonContainer(new SmallDeleteButton(DeleteNotifierPage.BuildUrl(item.Notifier_Id)) { UpdateOnClose = container })
                );
            }
        }

        // This tests the loaded list, not the rows added. A filter that hides every notifier
        // therefore leaves the table with neither rows nor this message.
        if (notifiers.Count == 0)
        {
            // ColumnSpan 5 covers the four titled columns plus the unlabelled action column.
            table.AddRow(new AhTableRow(new AhTableCell("There are no notifiers that match the specified criteria.") { ColumnSpan = 5 }));
        }

        container.Controls.Add(
            new ActionButtonContainer(
                new MultiButtonLink(
                    new A(EditNotifierPage.BuildUrl(null), "Create Notifier").ToModalLink(container),
                    new A(Variables.ListVariablesPage.BuildUrl(), "Variables & Expressions"),
                    new A(ListNotifierDispatchesPage.BuildUrl(), "Dispatch Logs")
                )
            ),
            new Div(table) { Class = "border-box" }
        );

        // The filter keys are the property names, so each dropdown's value maps back to the FeedId
        // or Type query argument.
        HeadContent.Add(new SimpleFilter(container) { { nameof(this.FeedId), feedIdControl }, { nameof(this.Type), typeControl } });

        AhControls.Add(
            MainContent,
            new Banner(
                new BannerSection([
                    new Breadcrumb()
                        .Add("Administration", AdministrationOverviewPage.BuildUrl()),
                    new H1("Notifiers & Webhooks")
                ]),
                new BannerSection("Feed:", feedIdControl),
                new BannerSection("Notifier type:", typeControl)
            ),
            container
        );
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/notifiers/listnotifierspage.cs.css"));
    }
}
