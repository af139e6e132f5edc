/*
 * Builds a policy editor view with four tables: vulnerability rules, license rules, other package
 * rules, and exceptions, for one policy or for all policies that apply to a feed. Policies are
 * walked in sequence and every row is inserted at the top, so the last policy's rows appear first.
 * When a later policy sets a rule that was already set earlier, the earlier row gets the
 * "overriden" CSS class. Only the first policy adds default rows for rules it leaves unset. After
 * each policy's rows are added, addEditButton attaches one edit cell with a rowspan covering them,
 * and when no feed is given the Scope column is hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Policies
{
    /// <summary>
    /// Renders as a div holding the rule and exception tables; the exception delete links call back
    /// into DeleteException.
    /// </summary>
    internal sealed class PoliciesEditor : Div
    {
        /// <summary>
        /// Shows a single policy with no feed id, so the editor treats the view as global and hides
        /// the Scope column.
        /// </summary>
        public PoliciesEditor(PolicyMan.Policy policy) : this(policies: [policy])
        {
        }
        /// <summary>
        /// Shows every policy PolicyMan returns for the feed, keeps the Scope column visible, and
        /// passes the feed id into every edit and add link.
        /// </summary>
        public PoliciesEditor(FeedId feedId) : this(PolicyMan.GetFeedPolicies(feedId), feedId)
        {
        }

        private PoliciesEditor(IEnumerable<PolicyMan.Policy> policies, FeedId? feedId = null)
        {
            // Global here only means no feed id was supplied, and it only decides whether Scope
            // columns are hidden.
            bool global = feedId == null;

            var tblVulnRules = new AhTable(new AhTableHeaderRow("Scope", "Assessment", "Rule", ""));
            // fallbackVulnRow tracks the latest Unassessed row and ruleRows maps an assessment
            // type id to the latest row for that type, so a later policy can mark the earlier one
            // overridden.
            AhTableRow? fallbackVulnRow = null;
            var ruleRows = new Dictionary<int, AhTableRow>();
            {
                // True only while the first policy is processed: that policy gets a row for every
                // rule, with defaults where it sets none, while later policies add only the rules
                // they set explicitly.
                bool showDefaults = true;
                foreach (var policy in policies)
                {
                    if (policy.OtherRules.UnassessedVulnerability != null)
                    {
                        // Inserting at index 0 puts newer policies above older ones, so Rows[0] is
                        // always the row just added.
                        tblVulnRules.Body.Rows.Insert(
                            0,
                            new AhTableRow(new PolicyNameDisplay(policy), new I("Unassessed"), CreateRuleCell(policy.OtherRules.UnassessedVulnerability.Value))
                        );
                        // An explicit Unassessed rule from a later policy supersedes the row shown
                        // before it, whether that row was explicit or the first policy's default.
                        if (fallbackVulnRow != null)
                            fallbackVulnRow.Classes.Add("overriden");
                        fallbackVulnRow = tblVulnRules.Body.Rows[0];
                    }
                    else if (showDefaults)
                    {
                        // Default for an unset Unassessed rule is Allowed, marked as a default.
                        tblVulnRules.Body.Rows.Insert(
                            0,
                            new AhTableRow(new PolicyNameDisplay(policy), new I("Unassessed"), CreateRuleCell(PolicyRule.Allowed, isDefault: true))
                        );
                        fallbackVulnRow = tblVulnRules.Body.Rows[0];
                    }

                    // Yields one candidate per assessment type from the database: the policy's
                    // explicit rule if it has one, otherwise the rule implied by the type's
                    // severity code ("E" gives Blocked, "W" gives RequiresEscalation, anything
                    // else Allowed). Types without an explicit rule are filtered out unless this
                    // is the first policy. The query is lazy, so the database call and row
                    // creation happen in the foreach below.
                    var rules = from assType in DB.AssessmentTypes_GetAssessmentTypes()
                                let implicitRule = assType.Severity_Code switch { "E" => PolicyRule.Blocked, "W" => PolicyRule.RequiresEscalation, _ => PolicyRule.Allowed }
                                let policyRule = (from r in policy.AssessmentTypeRules where r.AssessmentType.AssessmentType_Id == assType.AssessmentType_Id select (PolicyRule?)r.Rule).FirstOrDefault()
                                where policyRule.HasValue || showDefaults
                                let assRule = policyRule ?? implicitRule
                                select new { assType, assRule, policyCell = new AhTableRow(new PolicyNameDisplay(policy), $"\"{assType.AssessmentType_Name}\"", CreateRuleCell(assRule, isDefault: !policyRule.HasValue)) };
                    foreach (var rule in rules)
                    {
                        tblVulnRules.Body.Rows.Insert(0, rule.policyCell);
                        // If an earlier policy already showed a row for this assessment type, that
                        // row is marked overridden before the map is pointed at the new one.
                        if (ruleRows.TryGetValue(rule.assType.AssessmentType_Id, out var overriden))
                            overriden.Classes.Add("overriden");
                        ruleRows[rule.assType.AssessmentType_Id] = tblVulnRules.Body.Rows[0];
                    }

                    // Must run after all of this policy's rows are inserted, because it counts
                    // them from the top of the table.
                    addEditButton(
                        tblVulnRules.Body.Rows,
                        new A(EditVulnerabilityRulePage.BuildUrl(policy.Id, feedId), "edit") { Class = "edit-link" }.ToModalLink(tblVulnRules)
                    );
                    // From here on, only explicit rules produce rows.
                    showDefaults = false;
                }

                if (global)
                    hideScope(tblVulnRules);
            }

            var tblLicRules = new AhTable(new AhTableHeaderRow("Scope", "License type", "Rule", ""));
            {
                // Latest rows for the two fallback license conditions, used to mark them
                // overridden when a later policy sets them again.
                AhTableRow? fallbackAnyRow = null, fallbackUndetectedRow = null;
                // Maps a license id to the code control shown for it most recently, so overrides
                // are detected per license even though one row can list several licenses.
                var licenseRows = new Dictionary<int, Element>();
                {
                    bool showDefaults = true;
                    foreach (var policy in policies)
                    {
                        if (policy.OtherRules.UnspecifiedLicense is not null)
                        {
                            tblLicRules.Body.Rows.Insert(
                                0,
                                new AhTableRow(new PolicyNameDisplay(policy), new I("Any other detected type"), CreateRuleCell(policy.OtherRules.UnspecifiedLicense.Value))
                            );
                            if (fallbackAnyRow != null)
                                fallbackAnyRow.Classes.Add("overriden");
                            fallbackAnyRow = tblLicRules.Body.Rows[0];
                        }
                        else if (showDefaults)
                        {
                            // Default for licenses of any other detected type is Allowed.
                            tblLicRules.Body.Rows.Insert(
                                0,
                                new AhTableRow(new PolicyNameDisplay(policy), new I("Any other detected type"), CreateRuleCell(PolicyRule.Allowed, isDefault: true))
                            );
                            fallbackAnyRow = tblLicRules.Body.Rows[0];
                        }

                        if (policy.OtherRules.UndectableLicense != null)
                        {
                            tblLicRules.Body.Rows.Insert(
                                0,
                                new AhTableRow(new PolicyNameDisplay(policy), new I("Undetected"), CreateRuleCell(policy.OtherRules.UndectableLicense.Value))
                            );
                            if (fallbackUndetectedRow != null)
                                fallbackUndetectedRow.Classes.Add("overriden");
                            fallbackUndetectedRow = tblLicRules.Body.Rows[0];
                        }
                        else if (showDefaults)
                        {
                            // Default for undetected licenses is RequiresEscalation.
                            tblLicRules.Body.Rows.Insert(
                                0,
                                new AhTableRow(new PolicyNameDisplay(policy), new I("Undetected"), CreateRuleCell(PolicyRule.RequiresEscalation, isDefault: true))
                            );
                            fallbackUndetectedRow = tblLicRules.Body.Rows[0];
                        }

                        // License rules are grouped by rule value, giving one row per distinct
                        // rule whose cell lists the license codes, with the ", " separator hidden
                        // before the first code. For example, codes X and Y set to Blocked and Z
                        // set to Allowed yield a Blocked row showing "X, Y" and an Allowed row
                        // showing "Z".
                        var rules = policy.LicenseRules.GroupBy(licRule => licRule.Rule).Select(licRuleGroup => new
                        {
                            licRuleGroup,
                            licCodeCtrls = licRuleGroup.Select(r => new KeyValuePair<int, Element>(r.License.Id, new Span(r.License.Code))).ToList()
                        })
                        .Select(a => new
                        {
                            a.licRuleGroup,
                            a.licCodeCtrls,
                            licCodesCell = new AhTableCell(a.licCodeCtrls.Select((c, i) => new SimplePageControl(new LiteralHtml(", ") { Visible = i > 0 }, c.Value)))
                        })
                        .Select(a => new
                        {
                            a.licCodeCtrls,
                            row = new AhTableRow(new PolicyNameDisplay(policy), a.licCodesCell, CreateRuleCell(a.licRuleGroup.Key))
                        });
                        foreach (var let in rules)
                        {
                            var licCodeCtrls = let.licCodeCtrls;
                            var policyRow = let.row;

                            tblLicRules.Body.Rows.Insert(0, policyRow);

                            AhTableRow? overridenRow = null;
                            // When a license in this row already appeared for an earlier policy,
                            // the row holding that earlier control is reached by walking three
                            // parent levels up from it. Only the last such row found in this loop
                            // is kept and marked.
                            foreach (var (licId, ctrl) in licCodeCtrls)
                            {
                                if (licenseRows.TryGetValue(licId, out var prevCtrl))
                                    overridenRow = (AhTableRow)((SimplePageControl)prevCtrl).Parent!.Parent!.Parent!;
                                // The map is updated after the check so that later policies
                                // compare against this policy's control.
                                licenseRows[licId] = ctrl;
                            }

                            if (overridenRow != null)
                                overridenRow.Classes.Add("overriden");
                        }

                        addEditButton(
                            tblLicRules.Body.Rows,
                            new A(EditLicenseRulePage.BuildUrl(policy.Id, feedId), "edit") { Class = "edit-link" }.ToModalLink(tblLicRules)
                        );
                        showDefaults = false;
                    }

                    if (global)
                        hideScope(tblLicRules);
                }
            }

            var tblOtherRules = new AhTable(new AhTableHeaderRow("Scope", "Condition", "Rule", ""));
            {
                // Latest rows for the Deprecated, Unlisted and Latest Patch conditions, used to
                // mark them overridden when a later policy sets them again.
                AhTableRow? fallbackDeprecatedRow = null;
                AhTableRow? fallbackUnlistedRow = null;
                AhTableRow? fallbackLatestPatchRow = null;

                bool showDefaults = true;
                foreach (var policy in policies)
                {
                    if (policy.OtherRules.Deprecated is not null)
                    {
                        tblOtherRules.Body.Rows.Insert(
                            0,
                            new AhTableRow(new PolicyNameDisplay(policy), new I("Package is Deprecated"), CreateRuleCell(policy.OtherRules.Deprecated.Value))
                        );
                        if (fallbackDeprecatedRow != null)
                            fallbackDeprecatedRow.Classes.Add("overriden");
                        fallbackDeprecatedRow = tblOtherRules.Body.Rows[0];
                    }
                    else if (showDefaults)
                    {
                        // Default for deprecated packages is RequiresEscalation.
                        tblOtherRules.Body.Rows.Insert(
                            0,
                            new AhTableRow(new PolicyNameDisplay(policy), new I("Package is Deprecated"), CreateRuleCell(PolicyRule.RequiresEscalation, isDefault: true))
                        );
                        fallbackDeprecatedRow = tblOtherRules.Body.Rows[0];
                    }

                    if (policy.OtherRules.Unlisted is not null)
                    {
                        tblOtherRules.Body.Rows.Insert(
                            0,
                            new AhTableRow(new PolicyNameDisplay(policy), new I("Package is Unlisted"), CreateRuleCell(policy.OtherRules.Unlisted.Value))
                        );
                        if (fallbackUnlistedRow != null)
                            fallbackUnlistedRow.Classes.Add("overriden");
                        fallbackUnlistedRow = tblOtherRules.Body.Rows[0];
                    }
                    else if (showDefaults)
                    {
                        // Default for unlisted packages is RequiresEscalation.
                        tblOtherRules.Body.Rows.Insert(
                            0,
                            new AhTableRow(new PolicyNameDisplay(policy), new I("Package is Unlisted"), CreateRuleCell(PolicyRule.RequiresEscalation, isDefault: true))
                        );
                        fallbackUnlistedRow = tblOtherRules.Body.Rows[0];
                    }

                    if (policy.OtherRules.LatestPatch is not null)
                    {
                        tblOtherRules.Body.Rows.Insert(
                            0,
                            new AhTableRow(new PolicyNameDisplay(policy), new I("Latest Patch Version"), CreateRuleCell(policy.OtherRules.LatestPatch.Value))
                        );
                        if (fallbackLatestPatchRow != null)
                            fallbackLatestPatchRow.Classes.Add("overriden");
                        fallbackLatestPatchRow = tblOtherRules.Body.Rows[0];
                    }
                    else if (showDefaults)
                    {
                        // Default for the latest patch version condition is Allowed.
                        tblOtherRules.Body.Rows.Insert(
                            0,
                            new AhTableRow(new PolicyNameDisplay(policy), new I("Latest Patch Version"), CreateRuleCell(PolicyRule.Allowed, isDefault: true))
                        );
                        fallbackLatestPatchRow = tblOtherRules.Body.Rows[0];
                    }

                    // Adds an edit link covering the condition rows this policy just added.
                    addEditButton(
                        tblOtherRules.Body.Rows,
                        new A(EditOtherRulesPage.BuildUrl(policy.Id, feedId), "edit").ToModalLink(tblOtherRules)
                    );

                    showDefaults = false;
                }

                if (global)
                    hideScope(tblOtherRules);
            }

            var tblExceptions = new AhTable(new AhTableHeaderRow("Scope", "Package", "Exception", ""));
            {
                // Limit on counted exceptions: 3 outside the Enterprise edition, and int.MaxValue
                // there, which acts as no limit.
                var max = LicensingInformation.IsEnterpriseEdition ? int.MaxValue : 3;

                    // Adds rows for exceptions that loaded without error, across all policies.
                    // Package name and version filter are joined with a space and trimmed, so an
                    // empty filter leaves no stray space. The delete/edit cell is visible for
                    // non-global policies, and for global ones only when the current user can
                    // perform the PolicyExceptions task.
                    tblExceptions.Body.Rows.AddRange(
                        from policy in policies
                        from expInfo in policy.Exceptions
                        where expInfo.LoadError == null
                        let exemptionTxt = expInfo.Exemptions.ToString()
                        let exemptionCell = getExemptionCell(expInfo, exemptionTxt)
                        select new AhTableRow(
                            new PolicyNameDisplay(policy),
                            $"{expInfo.PackageNameFilter} {expInfo.VersionFilter}".Trim(),
                            exemptionCell,
                            new AhTableCell(
                                new Div(
                                    new ActionHyperLink(ActionHandlerDirective.Create<int>(DeleteException, expInfo.Id), "delete") { ConfirmationMessage = "Are you sure you want to delete this exception?", UpdateOnClose = tblExceptions },
                                    " | ",
                                    new A(CreateOrEditExceptionPage.BuildUrl(feedId, policies.Select(i => i.Id), expInfo), "edit").ToModalLink(tblExceptions)
                                ) { Visible = !policy.IsGlobal() || policy.IsGlobal() && UserContext.Current.CanPerformTask(ProGetSecuredTask.PolicyExceptions) }
                            )
                        ));

                    // Exceptions that failed to load are listed after the valid ones. Their error
                    // block spans the Package and Exception columns and only a delete link is
                    // offered.
                    tblExceptions.Body.Rows.AddRange(
                        from policy in policies
                        from expInfo in policy.Exceptions select new { policy, expInfo } into a
                        where a.expInfo.LoadError != null
                        select new AhTableRow(
                            new PolicyNameDisplay(a.policy),
                            new AhTableCell(new InfoBlock(InfoBlockType.Error, "Invalid Data") { Title = a.expInfo.LoadError }) { ColumnSpan = 2 },
                            new AhTableCell(
                                new ActionHyperLink(ActionHandlerDirective.Create<int>(DeleteException, a.expInfo.Id), "delete") { ConfirmationMessage = "Are you sure you want to delete this exception?", UpdateOnClose = tblExceptions }
                            )
                        )
                    );

                // max is shared by every call, so it counts valid exceptions across all policies
                // in the order the query enumerates them. With a limit of 3, the calls leave max
                // at 2, 1 and 0, and the fourth call makes it -1, so that exception is shown as
                // Ignored. Otherwise an expired exception gets a warning with its expiry time, one
                // with no exemption flags gets an error, and the rest return plain text.
                object getExemptionCell(PolicyException exp, string exemptionTxt)
                {
                    if (--max < 0)
                        return new InfoBlock("Ignored") { Solid = false, Title = "ProGet Basic only supports three exceptions per policy", BlockType = InfoBlockType.Error };

                    if (exp.ExpirationDate < DateTime.UtcNow)
                        return new InfoBlock(exemptionTxt) { Solid = false, Title = "Expired on " + WUtil.FormatUtcDateTime(exp.ExpirationDate, DateTimeFormat.Full), BlockType = InfoBlockType.Warning };

                    if (exp.Exemptions == default)
                        return new InfoBlock(exemptionTxt) { Solid = false, Title = "Invalid (does not except from anything)", BlockType = InfoBlockType.Error };

                    return exemptionTxt;
                }
            }
            // Global view hides the Scope column of the exceptions table as well.
            if (global)
                hideScope(tblExceptions);

            // Lays out the four tables in two rows of two columns. The exceptions panel also has
            // an add link and an info box that appears only when no exception rows, valid or
            // invalid, were added.
            Controls.Add(
                new TwoColumnContainer(
                    new TitledContainer("Vulnerabilities Rules", tblVulnRules),
                    new TitledContainer("License Rules", tblLicRules)
                ),
                new TwoColumnContainer(
                    new TitledContainer("Other Rules", tblOtherRules),
                    new TitledContainer(
                        new TitledContainerHeading("Exceptions", new A(CreateOrEditExceptionPage.BuildUrl(feedId, policies.Select(p => p.Id), null), "add exception").ToModalLink()),
                        tblExceptions,
                        new InfoBox(
                            InfoBoxType.Information,
                            new P("No package exclusions have been specified to bypass this polcy's rule groups (License, Deprecation, Unlisted) during package compliance analysis.")
                        )
                        {
                            Visible = tblExceptions.Body.Rows.Count <= 0
                        }
                    )
                )
            );

            // Adds one edit cell to the top row, spanning the rows this policy just added. Rows
            // are counted from the top until one whose last cell already has a rowspan, which is
            // the previous policy's edit cell. For example, if policy A added 3 rows and policy B
            // then added 2 above them, B's count is 2 and its cell gets rowspan 2. With no new
            // rows, no link is added.
            void addEditButton(IList<AhTableRow> rows, A link)
            {
                int ruleCount = rows.TakeWhile(r => !r.Cells.Last().Attributes.ContainsKey("rowspan")).Count();
                if (ruleCount == 0)
                    return;

                var cell = new AhTableCell(link!);
                cell.Attributes.Add("rowspan", ruleCount.ToString());

                rows[0].Controls.Add(cell);
            }

            // Hides the first cell of every header and body row, which is the Scope column.
            void hideScope(AhTable tbl)
            {
                foreach (var row in tbl.Head.Rows.Concat(tbl.Body.Rows))
                    row.Cells[0].Visible = false;
            }
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Adds the policies-editor CSS class just before the div is written.
            this.Classes.Add("policies-editor");
            base.WriteHtml(writer);
        }

        /// <summary>
        /// Ajax endpoint behind the delete links: removes the exception by id, then calls
        /// PolicyMan.InvalidateCache.
        /// </summary>
        [AjaxMethod]
        private static void DeleteException(int exceptionId)
        {
            DB.Policies_DeleteException(exceptionId);
            PolicyMan.InvalidateCache();
        }

        /// <summary>
        /// Builds a rule cell. Allowed, RequiresEscalation and Blocked map to success, warning and
        /// error blocks, and any other value maps to an information block. The block is labeled
        /// with the name from Domains.PolicyRules, and default rules get a " (default)" suffix.
        /// </summary>
        internal static object CreateRuleCell(PolicyRule rule, bool isDefault = false)
        {
            return new AhTableCell(
                new InfoBlock(rule switch { PolicyRule.Allowed => InfoBlockType.Success, PolicyRule.RequiresEscalation => InfoBlockType.Warning, PolicyRule.Blocked => InfoBlockType.Error, _ => InfoBlockType.Information }, Domains.PolicyRules.GetName(rule))
                {
                    Solid = false
                },
                isDefault ? " (default)" : ""
            );
        }
    }
}
