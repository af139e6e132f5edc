/*
 * Shows a modal JSON editor for the system variables of one scope: a single feed when FeedId is
 * given, or global when it is absent. On Save, the editor's differences from the stored variables
 * are written as creates, updates and deletes inside one transaction. The modal closes with true
 * only after the commit. Any exception appears in an initially hidden error box and leaves the
 * modal open. Access is checked through IPrivilegesValidator against the same FeedId instead of a
 * fixed secured task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls.Variables;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using ProGetData = Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Variables
{
    [CanonicalUrl("/variables/edit-json")]
    [ModalPage(Width = 720, Height = 600)]
    [PageTitle("System Variables")]
    internal sealed class EditJsonVariablesPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<EditJsonVariablesPage>(SimplePageBase.Arg(nameof(FeedId), feedId));

        /// <summary>
        /// Null means global scope. The same value goes to the editor, to every variable write and
        /// to the permission check, so all three agree on scope.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        protected override void CreateChildControls()
        {
            var ctlEditor = new JsonVariableEditor { FeedId = this.FeedId };
            var ctlError = new InfoBox { Visible = false, BoxType = InfoBoxType.Error };

            var okButtonLink = new PostBackButtonLink(
                "Save",
                () =>
                {
                    try
                    {
                        // Added entries are keyed by name and carry new values. Updated entries
                        // are keyed by the existing row, whose id, type code and evaluate flag are
                        // kept while the value and sensitivity come from the editor. Deleted
                        // entries are existing rows.
                        var diff = ctlEditor.GetVariableDifferences();

                        using (var context = new ProGetData.DB.Context())
                        {
                            // Adds, updates and deletes run in that order within one transaction.
                            // CommitTransaction is reached only when each call has returned
                            // without throwing.
                            context.BeginTransaction();

                            foreach (var added in diff.Added)
                            {
                                // New variables pass no id and have evaluateVariables set to
                                // false. Values are stored as the UTF-8 bytes of the editor text.
                                context.Variables_CreateOrUpdateVariable(
                                    name: added.Key,
                                    valueType: added.Value.TypeCode,
                                    value: PrivobexLib.UTF8Encoding.GetBytes(added.Value.Value),
                                    feedId: this.FeedId,
                                    isSensitive: added.Value.Sensitive,
                                    evaluateVariables: false,
                                    variableId: null
                                );
                            }

                            foreach (var updated in diff.Updated)
                            {
                                context.Variables_CreateOrUpdateVariable(
                                    name: updated.Key.Variable_Name,
                                    valueType: updated.Key.ValueType_Code,
                                    value: PrivobexLib.UTF8Encoding.GetBytes(updated.Value.Value),
                                    feedId: this.FeedId,
                                    isSensitive: updated.Value.Sensitive,
                                    evaluateVariables: updated.Key.EvaluateVariables_Indicator,
                                    variableId: updated.Key.Variable_Id
                                );
                            }

                            foreach (var deleted in diff.Deleted)
                            {
                                context.Variables_DeleteVariable(deleted.Variable_Id);
                            }

                            context.CommitTransaction();
                        }

                        this.CloseModalWindow(true);
                    }
                    catch (Exception ex)
                    {
                        // The message is appended as a paragraph inside the error box, and the
                        // modal stays open for another attempt.
                        ctlError.Visible = true;
                        ctlError.Controls.Add(new SimpleHtml.P("There was an error saving the variables JSON: " + ex.Message));
                    }
                }
            );

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Scope:", string.Join(", ", EnumerateScopeNames())),
                new SlimFormField("Variable JSON:", ctlEditor)
                {
                    HelpText = JsonVariableEditor.HelpText
                },
                new ActionButtonContainer(
                    okButtonLink,
                    new CloseModalButtonLink()
                )
            );
        }
        private IEnumerable<string> EnumerateScopeNames()
        {
            // Yields exactly one name, so the Scope field reads either "Global" or "Feed: " plus
            // the feed's name. For example, FeedId 7 for a feed named internal-pypi gives "Feed:
            // internal-pypi".
            if (this.FeedId is int f)
                yield return "Feed: " + DB.Feeds_GetFeed(f).Feed_Name;
            else
                yield return "Global";
        }

        void IPrivilegesValidator.ValidatePrivileges() => ProGet.Variables.VariableSecurity.ValidateManagePermissions(this.FeedId);
    }
}
