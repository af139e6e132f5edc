/*
 * Renders the notifier list with feed and type filters. Notifiers are reloaded after clearing the
 * cache, optionally limited to FeedId. For each notifier, the page derives a display type, a
 * condition summary and a last-run badge. Each type is added to the type drop-down as it is met,
 * before the Type filter drops non-matching rows. Both drop-downs feed a SimpleFilter over the
 * content container, which the create and delete links also target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Administration.Notifiers.Variables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.ClientResources;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;

[PageTitle("Notifiers & WebHooks")]
[CanonicalUrl("/administration/notifiers")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
internal sealed class ListNotifiersPage : ProGetSimplePage
{
    /// <summary>
    /// FeedId and Type are read from the query string; null or empty means that filter is not
    /// applied.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Type { get; set; }

    public static string BuildUrl() => BuildUrl<ListNotifiersPage>();

    protected override void CreateChildControls()
    {
        // The cache is cleared first so the list reflects the stored notifiers rather than a
        // cached copy.
        NotifierMan.InvalidateCache();
        var notifiers = NotifierMan.GetNotifiers(this.FeedId).ToList();

        var ddlFeed = new Select(
            new Option("any", string.Empty),
            FeedCache.GetFeeds(false)
                .Where(f => UserContext.Current?.CanPerformTask(new ScopedTask(ProGetSecuredTask.ManageNotifiers, f.Feed_Id)) == true)
                .OrderBy(f => f.Feed_Name)
                .Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()))
        );

        var ddlType = new Select(new Option("All", "")) { SelectedValue = this.Type };

        var cc = new ContentContainer();
        var notifiersTable = new AhTable(new AhTableHeaderRow("Name", "Type", "Run on Feed", "Last Run", new AhTableHeaderCell()));

        foreach (var notifier in notifiers)
        {
            // When a FeedId is given, notifiers with a different feed are skipped, including those
            // with a null (all feeds) Feed_Id.
            if (this.FeedId != null && notifier.Feed_Id != this.FeedId) continue;

            var config = notifier.Notifier_Configuration.IsValid ? notifier.Notifier_Configuration.Value : null;

            var idRender = config != null
                ? new A(EditNotifierPage.BuildUrl(notifier.Notifier_Id), config.Description) { Class = notifier.Active_Indicator ? null : "inactive" }.ToModalLink()
                : (Element)new InfoBlock(InfoBlockType.Error, "Invalid") { Title = notifier.Notifier_Configuration.ErrorMessage };

            // Type precedence is email, then webhook template, then custom URL. For example, a
            // configuration with both EmailTo and WebhookUrl shows "Email". An invalid
            // configuration shows "error".
            var type = config == null
                ? "error"
                : (!string.IsNullOrEmpty(config.EmailTo)
                    ? "Email"
                    : (!string.IsNullOrEmpty(config.WebhookTemplate)
                        ? ("Webhook (" + config.WebhookTemplate + ")")
                        : (!string.IsNullOrEmpty(config.WebhookUrl)
                            ? "Webhook (custom)"
                            : "unknown")));

            // Options are added before the Type filter is checked, so the drop-down lists every
            // type found among the feed-filtered notifiers, not only the ones shown.
            if (!ddlType.Items.Any(o => o.Value == type))
            {
                ddlType.Items.Add(new Option(type, type));
            }

            if (!string.IsNullOrEmpty(this.Type) && this.Type != type) continue;

            // A notifier that has never run shows "never". Otherwise the date badge is coloured by
            // result code "F", and its hover title is the last details text decoded from UTF-8.
            InfoBlock lastRun = notifier.Last_Dispatch_Date == null ? InfoBlock.Info("never") : new InfoBlock(notifier.Last_Result_Code == "F" ? InfoBlockType.Error : InfoBlockType.Success, WUtil.FormatUtcDateTime(notifier.Last_Dispatch_Date, DateTimeFormat.Full)) { Title = UTF8Encoding.GetString(notifier.Last_Details_Bytes ?? []) };
            lastRun.Solid = false;

            // The condition summary prefers the advanced expression, then package with version,
            // then package alone. For example, package "Foo" with version "1.0" gives Version "Foo
            // 1.0".
            object? cond = config == null
                ? null
                : (config.ConditionAdvanced != null
                    ? config.ConditionAdvanced
                    : (config.ConditionVersion != null
                        ? $"Version \"{config.ConditionPackage} {config.ConditionVersion}\""
                        : (config.ConditionPackage != null
                            ? $"Package \"{config.ConditionPackage}\""
                            : null)));

            object feed = notifier.Feed_Id == null ? new I("all feeds") : new FeedLink(notifier.Feed_Id.Value);
            if (cond != null) feed = new SimplePageControl(feed, " (", cond, ")");

            // A disabled notifier replaces the whole feed cell, condition summary included.
            if (notifier.Active_Indicator == false)
            {
                feed = new I("None (Disabled)");
            }

            notifiersTable.AddRow(
                idRender,
                type,
                feed,
                new A(lastRun)
                {
                    Href = ViewDispatchResultsPage.BuildUrl(notifier.Last_Dispatch_Id!.GetValueOrDefault())
                }.ToModalLink(),
                new ActionButtonContainer(
                    new SmallDeleteButton(DeleteNotifierPage.BuildUrl(notifier.Notifier_Id)) { UpdateOnClose = cc }
                )
            );
        }

        // The count is taken before the feed and type filters, so the message appears only when no
        // notifiers were loaded at all.
        if (notifiers.Count == 0)
        {
            notifiersTable.AddRow(new AhTableRow(
                new AhTableCell("There are no notifiers that match the specified criteria.")
                {
                    ColumnSpan = 5
                }
            ));
        }

        cc.Controls.Add(
            new ActionButtonContainer(
                new MultiButtonLink(
                    new A(EditNotifierPage.BuildUrl(), "Create Notifier").ToModalLink(cc),
                    new A(ListVariablesPage.BuildUrl(), "Variables & Expressions"),
                    new A(ListNotifierDispatchesPage.BuildUrl(), "Dispatch Logs")
                )
            ),
            notifiersTable
        );

        // The filter keys match the FeedId and Type query argument names, so choosing a value maps
        // back onto those properties.
        this.HeadContent.Add(
            new SimpleFilter(cc)
            {
                { "FeedId", ddlFeed },
                { "Type", ddlType }
            }
        );

        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() }
                    },
                    new H1("Notifiers & Webhooks")
                ),
                new BannerSection("Feed:", ddlFeed),
                new BannerSection("Notifier type:", ddlType)
            ),
            cc
        );
    }

    protected override void AddSideBySideResources()
    {
        // Adds the stylesheet specific to this page.
        this.IncludeClientResource(new StylesheetResource("/pages/administration/notifiers/listnotifierspage.cs.css"));
    }
}
