/*
 * Shows the administration page that lists every system variable, global and feed-scoped, in a
 * table sorted by name. It has links to edit, delete and add variables, and to edit them all as
 * JSON. The table is built once in the CanonicalVariables constructor, and each modal link or
 * delete button names the table in UpdateOnClose. Deletion goes through an AJAX method that checks
 * permission again for the variable's own scope before removing it. The page requires the global
 * administration task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.Documentation;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Variables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Variables
{
    [CanonicalUrl("/administration/variables")]
    [PageTitle("System Variables")]
    [SecuredTaskRequired(ProGetSecuredTask.GlobalAdmin)]
    internal sealed class SystemVariablesOverviewPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SystemVariablesOverviewPage>();

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new SimpleAdministrationBanner("System Variables"),
                new ContentContainer(
                    new CanonicalVariables()
                )
            );

            this.IncludeClientResource(Privobex.Web.ClientResources.PrivobexLibWebCR.inedojq_actionhyperlink);
        }

        private sealed class CanonicalVariables : SimpleHtml.Div
        {
            public CanonicalVariables()
            {
                var table = new StyledTable(new StyledTableHeaderRow("Name", "Value", "Scope", ""))
                {
                    ID = "ctlVariables"
                };

                // This stays false when the query returns no rows. In that case a single
                // placeholder row spanning the four header columns is added instead.
                bool anyVariables = false;

                foreach (var v in DB.Context.Default.Variables_GetVariables().OrderBy(v => v.Variable_Name))
                {
                    anyVariables = true;
                    // Each row holds the prefixed name linking to the single-variable editor, then
                    // the value decoded as UTF-8 text, or "(hidden)" when Sensitive_Indicator is
                    // true. It then holds the scope and a delete button bound to this row's
                    // Variable_Id.
                    table.Rows.Add(
                        new StyledTableRow(
                            new ModalHyperLink
                            {
                                Href = CreateOrEditVariablePage.BuildUrl(v.Variable_Id),
                                InnerText = PrefixedVariableName(v),
                                UpdateOnClose = table
                            },
                            !(bool)v.Sensitive_Indicator ? PrivobexLib.UTF8Encoding.GetString(v.Variable_Value) : (object)new SimpleHtml.I("(hidden)"),
                            new InlineButtonContainer(ExpandScopes(v)) { Small = true },
                            new ActionButtonContainer(
                                new Controls.SmallDeleteActionButton(
                                    ActionHandlerDirective.Create<int>(DeleteVariable, v.Variable_Id),
                                    "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?"
                                )
                                {
                                    UpdateOnClose = table
                                }
                            )
                        )
                    );
                }

                if (!anyVariables)
                {
                    table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no variables to display.") { ColumnSpan = 4 }));
                }

                this.Controls.Add(
                    table,
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new OpenModalButtonLink
                            {
                                Href = EditJsonVariablesPage.BuildUrl(),
                                InnerText = "Edit as JSON",
                                UpdateOnClose = table,
                                Class = "button solid grey"
                            }
                        ),
                        new OpenModalButtonLink
                        {
                            Href = CreateOrEditVariablePage.BuildUrl(),
                            InnerText = "Add Variable",
                            UpdateOnClose = table
                        }
                    )
                );
            }

            private static string PrefixedVariableName(Data.Tables.Variables v) => v.ValueType_Code switch
            {
                "S" => "$" + v.Variable_Name,
                "V" => "@" + v.Variable_Name,
                "M" => "%" + v.Variable_Name,
                _ => "?" + v.Variable_Name
            };

            /// <summary>
            /// Called through ActionHandlerDirective with the row's id. An id that no longer exists
            /// returns without error, so a second delete of the same row does nothing.
            /// </summary>
            [AjaxMethod]
            [ForceManualTaskValidation]
            private static void DeleteVariable(int id)
            {
                var variable = DB.Variables_GetVariable(id);
                if (variable == null)
                    return;

                // Permission is checked against the stored variable's Feed_Id, so a feed-scoped
                // variable needs manage rights on that feed. The delete runs only if this check
                // returns normally.
                ProGet.Variables.VariableSecurity.ValidateManagePermissions(variable.Feed_Id);
                DB.Variables_DeleteVariable(id);
            }

            private static IEnumerable<object> ExpandScopes(Data.Tables.Variables v)
            {
                // A feed-scoped variable shows a FeedLink for its feed. A variable with no Feed_Id
                // shows the text Global.
                if (v.Feed_Id is int f)
                {
                    var fi = DB.Feeds_GetFeed(f);
                    yield return new FeedLink(fi, null);
                }
                else
                    yield return new SimpleHtml.Span("Global");
            }
        }
    }
}
