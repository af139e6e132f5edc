/*
 * Renders the webhooks tab for one feed: two information boxes, a table of hooks bound to this
 * feed, a table of system-level hooks, and a table of variables reachable from the feed's scope.
 * All data is loaded through one database context in AddContentControlsAsync. Hooks are split by
 * Feed_Id, and the row builders turn each list into rows, or into a single placeholder row when
 * the list is empty. Variable deletion goes through an Ajax action that checks manage permissions
 * for the variable's own feed before deleting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Variables;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;
using Privobex.ProGet.WebApplication.Pages.Administration.Webhooks;
using Privobex.ProGet.WebApplication.Pages.Variables;
using Privobex.ProGet.WebApplication.Controls;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage
{
    [SecuredTaskRequired(ProGetSecuredTask.GlobalConfig)]
    [CanonicalUrl("/feed/manage/webhooks")]
    internal sealed class ManageFeedWebhooksPage : ManageFeedPageBase
    {
        public static string BuildUrl(FeedId feedId)
        {
            return HttpArgumentProvider.BuildUrl<ManageFeedWebhooksPage>(SimplePageBase.Arg("FeedId", feedId));
        }

        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = "Webhooks for " + this.Feed.FeedName;

            using (var db = new DB.Context())
            {
                var allHooks = await db.Webhooks_GetWebhooksAsync().ConfigureAwait(false);
                // These are variables accessible from this feed's scope, not only the ones it
                // owns. Rows with System scope are shown without edit or delete links.
                var configVariables = await db.Variables_GetVariablesAccessibleFromScopeAsync(this.FeedId, null, true).ConfigureAwait(false);


                var functions = ExtensionsManager.GetComponentsByBaseClass<VariableFunction>();
                var allHooks_StepByStep = await db.Webhooks_GetWebhooksAsync().ConfigureAwait(false);

                // Hooks whose Feed_Id equals this feed form the feed list, and hooks with a null
                // Feed_Id form the system list. For example, on feed 5, hooks with ids 5, null and
                // 7 yield [5] and [null], and the hook for feed 7 appears in neither list.
                var feedHooks = allHooks_StepByStep.Where(wh => wh.Feed_Id == this.FeedId).ToList();
                var systemHooks = allHooks_StepByStep.Where(wh => wh.Feed_Id == null).ToList();

                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Information,
                        new P{ PrivobexDocsLink.Webhooks("Webhooks", null), " are not available ProGet free.  Configured webhooks are currently running in a dry-run mode."}
                    )
                    {
                        // The dry-run notice appears only when at least one hook exists in either
                        // list and the licensing check is true.
                        Visible = (feedHooks.Count > 0 || systemHooks.Count > 0) && LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                    }
                );

                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Plain,
                        new P{"Webhooks let you connect ProGet with other services to notify users, trigger automated workflows, or audit certain events. See the ", PrivobexDocsLink.Webhooks("Webhooks", null), " documentation for more information."},
                        new ActionButtonContainer(
                            new ButtonLink(ListWebhooksPage.BuildUrl(), "Manage Global WebHooks"),
                            new ButtonLink(SystemVariablesOverviewPage.BuildUrl(), "Manage Global Variables")
                        )
                    )
                    {
                        // The introduction appears only when both lists are empty.
                        Visible = feedHooks.Count <= 0 && systemHooks.Count <= 0
                    }
                );

                content.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading("Feed-level Webhooks", new ModalHyperLink(CreateOrUpdateWebhookPage.BuildUrl(feedId: this.FeedId), "create")
                        {
                            UpdateOnClose = content
                        }),
                        new StyledTable(
                            new StyledTableHeaderRow("Name", "Condition", new StyledTableHeaderCell()),
                            BuildWebHookRows(feedHooks, content)
                        )
                        {
                            Class = "hooks"
                        }
                    )
                );

                content.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading("System-level (Shared) Webhooks", new A(ListWebhooksPage.BuildUrl(), "manage")),
                        new StyledTable(
                            new StyledTableHeaderRow("Name", "Condition", new StyledTableHeaderCell()),
                            BuildWebHookRows(systemHooks, content, true)
                        )
                        {
                            Class = "hooks"
                        }
                    )
                );

                content.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading("Variables", new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(this.FeedId), "create")
                        {
                            RefreshOnClose = true
                        }),
                        new StyledTable(
                            new StyledTableHeaderRow("Name", "Type", "Value", ""),
                            BuildVariablesRows(configVariables)
                        )
                        {
                            Class = "properties"
                        }
                    )
                );
            }
        }

        /// <summary>
        /// Rows are sorted by name, and each name is prefixed with "$". Sensitive values show
        /// "(hidden)" instead of their unprocessed value. An empty list yields one row spanning all
        /// four columns.
        /// </summary>
        private static IEnumerable<StyledTableRow> BuildVariablesRows(IList<Privobex.ProGet.Data.Tables.Variables> configVariables)
        {
            if (configVariables.Any())
            {
                return from v in configVariables
                        .OrderBy(v => v.Variable_Name)
                        let property = new ProGetVariable(v)
                        select new StyledTableRow(
                            "$" + v.Variable_Name,
                            new I(property.Scope + " variable"),
                            property.Sensitive ? new I("(hidden)") : (ISimpleControl)new Span(property.UnprocessedValue),
                            property.Scope == ProGetVariableScope.System ?
                            new StyledTableCell() :
                            new StyledTableCell(
                                new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(v.Variable_Id), "edit")
                                {
                                    RefreshOnClose = true,
                                    Class = "icon edit"
                                },
                                new ActionHyperLink(ActionHandlerDirective.CreateAsync<int>(DeleteVariableAsync, v.Variable_Id), "delete")
                                {
                                    Class = "icon delete",
                                    RefreshOnClose = true
                                }
                            )
                        );
            }

            return new[] { new StyledTableRow(new StyledTableCell("This feed has no variables configured.") { ColumnSpan = 4 }) };
        }

        /// <summary>
        /// The link text joins the hook name, a newline, the method and the target URL. A null
        /// Active_Indicator counts as active, and only an explicit false adds the "inactive" class.
        /// An empty condition reads "always run". An empty list yields one row spanning three
        /// columns.
        /// </summary>
        private static IEnumerable<StyledTableRow> BuildWebHookRows(IEnumerable<Webhooks_Extended> hooks, ContentContainer content, bool isSystemHook = false)
        {
            if (hooks.Any())
            {
                return from h in hooks
                       select new StyledTableRow(
                           new A(CreateOrUpdateWebhookPage.BuildUrl(webhookId: h.Webhook_Id), h.Webhook_Name + Environment.NewLine + h.Method_Name + " " + h.Target_Url) { Class = h.Active_Indicator ?? true ? null : "inactive" }.ToModalLink(),
                           !string.IsNullOrEmpty(h.Condition_Text) ? new LiteralHtml(h.Condition_Text, true) : (ISimpleControl)new I("always run"),
                           new ActionButtonContainer(
                               new SmallDeleteButton(DeleteWebhookPage.BuildUrl(h.Webhook_Id)) { UpdateOnClose = content, Visible = !isSystemHook }
                           )
                       );
            }

            return new[] { new StyledTableRow(new StyledTableCell("There are no webhooks configured.") { ColumnSpan = 3 }) };
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task DeleteVariableAsync(int variableId)
        {
            var variable = await DB.Variables_GetVariableAsync(variableId).ConfigureAwait(false);
            if (variable == null)
                return;

            VariableSecurity.ValidateManagePermissions(variable.Feed_Id);

            await DB.Variables_DeleteVariableAsync(variableId).ConfigureAwait(false);
        }

        protected override void AddSideBySideResources()
        {
            // Adds the page's own stylesheet to the side-by-side layout.
            this.IncludeClientResource(new StylesheetResource("/pages/feeds/manage/managefeedwebhookspage.cs.css"));
        }
    }
}
