/*
 * Builds the read-only policy summary shown for either one policy or every policy that applies to
 * a feed. The constructor walks the same policy sequence once per section (vulnerabilities,
 * licenses, other rules, exceptions, risk profile), treating each later policy as overriding the
 * ones before it. Each new row is inserted at the top of its table, so later policies appear above
 * earlier ones. When a later policy restates a rule, the earlier row gets an "overriden" CSS
 * class. AddEditButton then adds one rowspanned edit link per policy, and the Scope column is
 * hidden when no feed is given.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using static Privobex.ProGet.Policies.PolicyMan;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Security.Scoring.RiskProfiling;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

internal sealed partial class PoliciesEditor : Div
{
    /// <summary>
    /// Shows a single policy with no feed context, so every table later hides its Scope column.
    /// </summary>
    public PoliciesEditor(Policy policy)
        : this([policy], null)
    {
    }
    /// <summary>
    /// Shows all policies that apply to the feed; the feed id is also passed into the edit and
    /// exception page URLs.
    /// </summary>
    public PoliciesEditor(FeedId feedId)
        : this(PolicyMan.GetFeedPolicies(feedId), feedId)
    { }
    /// <summary>
    /// Requires at least one policy, because First() is called on the sequence further down and
    /// throws on an empty one.
    /// </summary>
    private PoliciesEditor(IEnumerable<Policy> policies, FeedId? feedId = null)
    {
        // The empty fourth header column sits above the rowspanned edit cell that AddEditButton
        // adds for each policy.
        var tblVulnerabilities = new AhTable(new AhTableHeaderRow("Scope", "Assessment", "Rule", "") { });
        // Holds the row currently in effect for the "Unassessed" rule, so a later policy that sets
        // its own value can mark it as overridden.
        AhTableRow? overridenRow = null;
        // Keyed by assessment type id; each value is the most recent row shown for that type, used
        // to mark it overridden when a later policy sets the same type.
        Dictionary<int, AhTableRow> overridenVulnRowsByAssessmentTypeId = [];

        // True only during the first pass of each section loop, so implicit default rows are
        // listed once, under the first policy, and never repeated for later ones.
        var showDefaults = true;
        foreach (var policy in policies)
        {
            if (policy.OtherRules.UnassessedVulnerability != null)
            {
                // Inserting at index 0 puts the newest policy's rows on top; Rows[0] then refers
                // to the row just added.
                tblVulnerabilities.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Unassessed"),
                    GetRuleCell(policy.OtherRules.UnassessedVulnerability.Value)
                ));

                overridenRow?.Classes.Add("overriden");
                overridenRow = tblVulnerabilities.Body.Rows[0];
            }
            else if (showDefaults)
            {
                // When the first policy sets no value, a "(default)" Noncompliant row is shown. No
                // earlier row exists yet to mark as overridden.
                tblVulnerabilities.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Unassessed"),
                    GetRuleCell(PolicyRule.Noncompliant, true)
                ));

                overridenRow = tblVulnerabilities.Body.Rows[0];
            }

            // Pairs each assessment type with an implicit rule taken from its severity code, then
            // looks up the policy's explicit rule for that type. Types without an explicit rule
            // are kept only on the first pass. For example, an "M" type the policy leaves unset
            // shows "Warn (default)" under the first policy, and no row at all under later ones.
            foreach (var (assType, row) in DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(false)
                .Select(assType => (assType, implicitRule: assType.Severity_Code switch
                {
                    "N" => PolicyRule.Compliant,
                    "L" => PolicyRule.Compliant,
                    "M" => PolicyRule.Warn,
                    "H" => PolicyRule.Noncompliant,
                    "C" => PolicyRule.Noncompliant,
                    _ => PolicyRule.Compliant// for custom assessments
                }))
                .Select(a => (assTypeInfo: a, policyRule: policy.AssessmentTypeRules.Where(r => r.AssessmentType.AssessmentType_Id == a.assType.AssessmentType_Id).Select(r => (PolicyRule?)r.Rule).FirstOrDefault()))
                .Where(a => a.policyRule != null || showDefaults)
                .Select(a => (ruleInfo: a, assRule: a.policyRule ?? a.assTypeInfo.implicitRule))
                .Select(a => (a.ruleInfo.assTypeInfo.assType, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    $"\"{a.ruleInfo.assTypeInfo.assType.AssessmentType_Name}\"",
                    GetRuleCell(a.assRule, a.ruleInfo.policyRule == null)
                )))
            )
            {
                // If an earlier policy already had a row for this assessment type, that row is
                // greyed as overridden and this row becomes the current one.
                tblVulnerabilities.Body.Rows.Insert(0, row);
                if (overridenVulnRowsByAssessmentTypeId.TryGetValue(assType.AssessmentType_Id, out var prevRow))
                    prevRow.Classes.Add("overriden");

                overridenVulnRowsByAssessmentTypeId[assType.AssessmentType_Id] = tblVulnerabilities.Body.Rows[0];
            }

            // Called once per policy, after that policy's rows are inserted, so the link spans
            // exactly the rows just added.
            AddEditButton(tblVulnerabilities.Body.Rows, new A(EditVulnerabilityRulePage.BuildUrl(policy.Id, feedId), "edit") { Class = "edit-link" }.ToModalLink(tblVulnerabilities));

            showDefaults = false;
        }
        // Only the single-policy constructor leaves feedId null, so Scope is hidden when just one
        // policy is shown.
        if (!(feedId != null))
            HideScope(tblVulnerabilities);


        // The license section follows the vulnerability pattern, with two fixed rows ("Any other
        // detected type" and "Undetected") and one row per rule value listing license codes.
        var tblLicenses = new AhTable(new AhTableHeaderRow("Scope", "License type", "Rule", "") { });
        overridenRow = null;
        AhTableRow? undetectableOverrideRow = null;
        // Maps each license id to the Span showing its code in the most recent row. The row itself
        // is found again later by walking up from that span.
        Dictionary<int, Element> overridenLicCodesById = [];
        showDefaults = true;
        foreach (var policy in policies)
        {
            if (policy.OtherRules.UnspecifiedLicense != null)
            {
                tblLicenses.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Any other detected type"),
                    GetRuleCell(policy.OtherRules.UnspecifiedLicense.Value)
                ));
                overridenRow?.Classes.Add("overriden");
                overridenRow = tblLicenses.Body.Rows[0];
            }
            else if (showDefaults)
            {
                // Built-in defaults shown once, under the first policy: Compliant for unlisted
                // detected types, Warn for undetected licenses.
                tblLicenses.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Any other detected type"),
                    GetRuleCell(PolicyRule.Compliant, true)
                ));
                overridenRow = tblLicenses.Body.Rows[0];
            }

            // "Undetected" has its own tracker, separate from "Any other detected type", so
            // overriding one never marks the other.
            if (policy.OtherRules.UndectableLicense != null)
            {
                tblLicenses.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Undetected"),
                    GetRuleCell(policy.OtherRules.UndectableLicense.Value)
                ));
                undetectableOverrideRow?.Classes.Add("overriden");
                undetectableOverrideRow = tblLicenses.Body.Rows[0];
            }
            else if (showDefaults)
            {
                tblLicenses.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Undetected"),
                    GetRuleCell(PolicyRule.Warn, true)
                ));
                undetectableOverrideRow = tblLicenses.Body.Rows[0];
            }

            // Groups the policy's license rules by rule value, giving one row per value with its
            // codes comma-separated. The ", " separator is hidden before the first code. For
            // example, rules MIT→Compliant, GPL→Noncompliant and BSD→Compliant give two rows:
            // "MIT, BSD" and "GPL".
            foreach (var (licCodeCtrls, row) in policy.LicenseRules
                .GroupBy(licRule => licRule.Rule)
                .Select(licRuleGroup => new { licRuleGroup, licCodeCtrls = licRuleGroup.Select(r => new KeyValuePair<int, Element>(r.License.Id, new Span(r.License.Code))).ToList() })
                .Select(a => new { a, licCodesCell = new AhTableCell(a.licCodeCtrls.Select((c, i) => new SimplePageControl(new LiteralHtml(", ", false) { Visible = i > 0 }, c.Value))) })
                .Select(a => (a.a.licCodeCtrls, row: new AhTableRow(new PolicyNameDisplay(policy), a.licCodesCell, GetRuleCell(a.a.licRuleGroup.Key))))
            )
            {
                tblLicenses.Body.Rows.Insert(0, row);
                AhTableRow? overlapRow = null;
                // When a license code was already shown by an earlier policy, the row holding it
                // is remembered. The map then points at this policy's span for that id.
                foreach (var (licId, licCodeCtrl) in licCodeCtrls)
                {
                    // Walks up span → separator wrapper → table cell → row, matching how
                    // licCodesCell is built above.
                    if (overridenLicCodesById.TryGetValue(licId, out var prevLicCode))
                        overlapRow = (AhTableRow)prevLicCode.Parent!.Parent!.Parent!;

                    overridenLicCodesById[licId] = licCodeCtrl;
                }
                // Only one earlier row is marked per new row: the one holding the last matched
                // code.
                overlapRow?.Classes.Add("overriden");
            }


            AddEditButton(tblLicenses.Body.Rows, new A(EditLicenseRulePage.BuildUrl(policy.Id, feedId), "edit") { Class = "edit-link" }.ToModalLink(tblLicenses));
            showDefaults = false;
        }
        if (!(feedId != null))
            HideScope(tblLicenses);


        // The "Other Rules" section keeps a separate override tracker for each of its five
        // conditions. Here overridenRow is reused for the aged-package condition.
        var tblOther = new AhTable(new AhTableHeaderRow("Scope", "Condition", "Rule", "") { });
        overridenRow = null;
        AhTableRow? recentlyPublishedOverrideRow = null;
        AhTableRow? deprecatedOverrideRow = null;
        AhTableRow? unlistedOverrideRow = null;
        AhTableRow? latestPatchOverrideRow = null;
        showDefaults = true;
        foreach (var policy in policies)
        {
            if (policy.OtherRules.Aged != null)
            {
                // The label shows the policy's own year threshold, or 3 when none is set; the
                // recently-published row below does the same with 30 days.
                tblOther.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I($"Aged package ({policy.OtherRules.AgedYears ?? 3} years)"),
                    GetRuleCell(policy.OtherRules.Aged.Value)
                ));
                overridenRow?.Classes.Add("overriden");
                overridenRow = tblOther.Body.Rows[0];
            }
            else if (showDefaults)
            {
                tblOther.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I($"Aged package ({policy.OtherRules.AgedYears ?? 3} years)"),
                    GetRuleCell(PolicyRule.Compliant, true)
                ));
                overridenRow = tblOther.Body.Rows[0];
            }

            if (policy.OtherRules.RecentlyPublished != null)
            {
                tblOther.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I($"Recently published ({policy.OtherRules.RecentlyPublishedDays ?? 30} days)"),
                    GetRuleCell(policy.OtherRules.RecentlyPublished.Value)
                ));
                recentlyPublishedOverrideRow?.Classes.Add("overriden");
                recentlyPublishedOverrideRow = tblOther.Body.Rows[0];
            }
            else if (showDefaults)
            {
                tblOther.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I($"Recently published ({policy.OtherRules.RecentlyPublishedDays ?? 30} days)"),
                    GetRuleCell(PolicyRule.Compliant, true)
                ));
                recentlyPublishedOverrideRow = tblOther.Body.Rows[0];
            }

            if (policy.OtherRules.Deprecated != null)
            {
                tblOther.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Package is Deprecated"),
                    GetRuleCell(policy.OtherRules.Deprecated.Value)
                ));
                deprecatedOverrideRow?.Classes.Add("overriden");
                deprecatedOverrideRow = tblOther.Body.Rows[0];
            }
            else if (showDefaults)
            {
                tblOther.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Package is Deprecated"),
                    GetRuleCell(PolicyRule.Warn, true)
                ));
                deprecatedOverrideRow = tblOther.Body.Rows[0];
            }

            if (policy.OtherRules.Unlisted != null)
            {
                tblOther.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Package is Unlisted"),
                    GetRuleCell(policy.OtherRules.Unlisted.Value)
                ));
                unlistedOverrideRow?.Classes.Add("overriden");
                unlistedOverrideRow = tblOther.Body.Rows[0];
            }
            else if (showDefaults)
            {
                tblOther.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Package is Unlisted"),
                    GetRuleCell(PolicyRule.Warn, true)
                ));
                unlistedOverrideRow = tblOther.Body.Rows[0];
            }

            if (policy.OtherRules.LatestPatch != null)
            {
                tblOther.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Latest Patch Version"),
                    GetRuleCell(policy.OtherRules.LatestPatch.Value)
                ));
                latestPatchOverrideRow?.Classes.Add("overriden");
                latestPatchOverrideRow = tblOther.Body.Rows[0];
            }
            else if (showDefaults)
            {
                tblOther.Body.Rows.Insert(0, new AhTableRow(
                    new PolicyNameDisplay(policy),
                    new I("Latest Patch Version"),
                    GetRuleCell(PolicyRule.Compliant, true)
                ));
                latestPatchOverrideRow = tblOther.Body.Rows[0];
            }

            // Unlike the other two edit links, this one has no "edit-link" class.
            AddEditButton(tblOther.Body.Rows, new A(EditOtherRulesPage.BuildUrl(policy.Id, feedId), "edit").ToModalLink(tblOther));

            showDefaults = false;
        }
        if (!(feedId != null))
            HideScope(tblOther);


        var tblExceptions = new AhTable(new AhTableHeaderRow("Scope", "Package", "Exception", "") { });
        // Outside the enterprise edition only three valid exceptions are honoured. The counter is
        // shared across every policy in the query, not reset per policy.
        var limit = LicensingInformation.IsEnterpriseEdition ? int.MaxValue : 3;
        tblExceptions.Body.Rows.AddRange(
            from policy in policies
            from expInfo in policy.Exceptions
            where expInfo.LoadError == null
            let exemptionTxt = expInfo.Exemptions.ToString()
            let exemptionCell = --limit >= 0
                ? (expInfo.ExpirationDate < DateTime.UtcNow
                    ? new InfoBlock(exemptionTxt) { Solid = false, Title = "Expired on " + WUtil.FormatUtcDateTime(expInfo.ExpirationDate, DateTimeFormat.Full), BlockType = InfoBlockType.Warning }
                    : expInfo.Exemptions != 0
                        ? (object)exemptionTxt
                        : new InfoBlock(exemptionTxt) { Solid = false, Title = "Invalid (does not except from anything)", BlockType = InfoBlockType.Error })
                : new InfoBlock("Ignored") { Solid = false, Title = "ProGet Basic only supports three exceptions per policy", BlockType = InfoBlockType.Error }
            select new AhTableRow(
                new PolicyNameDisplay(policy),
                (expInfo.PackageNameFilter + " " + expInfo.VersionFilter).Trim(),
                exemptionCell,
                new AhTableCell(
                    new Div(
                        new ActionHyperLink(ActionHandlerDirective.Create(DeleteException, expInfo.Id), "delete")
                        {
                            ConfirmationMessage = "Are you sure you want to delete this exception?",
                            UpdateOnClose = tblExceptions
                        },
                        " | ",
                        new A(CreateOrEditExceptionPage.BuildUrl(feedId, policies.Select(i => i.Id), expInfo), "edit").ToModalLink(tblExceptions)
                    )
                    { Visible = !policy.IsGlobal() || (policy.IsGlobal() && UserContext.Current.CanPerformTask(ProGetSecuredTask.CreateEditGlobalPolicyRule)) }
                )
            )
        );
        // Exceptions whose data failed to load are added after all valid ones. They span the
        // Package and Exception columns and offer only delete, with the load error as the tooltip.
        tblExceptions.Body.Rows.AddRange(
            from policy in policies
            from expInfo in policy.Exceptions
            where expInfo.LoadError != null
            select new AhTableRow(
                new PolicyNameDisplay(policy),
                new AhTableCell(new InfoBlock(InfoBlockType.Error, "Invalid Data") { Title = expInfo.LoadError }) { ColumnSpan = 2 },
                new AhTableCell(new ActionHyperLink(ActionHandlerDirective.Create(DeleteException, expInfo.Id), "delete")
                {
                    ConfirmationMessage = "Are you sure you want to delete this exception?",
                    UpdateOnClose = tblExceptions
                })
            )
        );
        if (feedId == null)
            HideScope(tblExceptions);


        var tblRiskProfile = new Div();
        var riskContainer = new TitledContainer(new TitledContainerHeading("Organizational / Operational Risk Profile", tblRiskProfile));
        riskContainer.Controls.Add(new P("ProGet will apply the following risk profile to tailor Package Vulnerability Remediation Scale (PVRS) categorization."));
        var riskPanels = new Div { Class = "risk-profile" };
        riskContainer.Controls.Add(riskPanels);
        // Starting values used for any risk dimension that no policy sets.
        var exposure = NetworkExposure.Private;
        var access = AccessInterface.Interactive;
        var outage = RiskLevel.Medium;
        var breach = RiskLevel.Medium;
        var tamper = RiskLevel.Medium;

        // The risk profile edit link targets the last policy that sets any risk value, or the
        // first policy when none does.
        var id = policies.First().Id;

        // Each dimension is resolved on its own: a later policy's non-null value replaces the
        // running value. So a feed policy that sets only Outage=High still inherits Network from
        // an earlier global policy.
        foreach (var policy in policies)
        {
            if (!policy.RiskProfile.AllNull)
                id = policy.Id;
            exposure = policy.RiskProfile.Network ?? exposure;
            access = policy.RiskProfile.Access ?? access;
            outage = policy.RiskProfile.Outage ?? outage;
            breach = policy.RiskProfile.Breach ?? breach;
            tamper = policy.RiskProfile.Tamper ?? tamper;
        }
        tblRiskProfile.Controls.Add(new A(EditRiskProfilePage.BuildUrl(id, feedId), "edit").ToModalLink(riskContainer));

        // Each image name is the enum value's name plus ".svg"; for example,
        // NetworkExposure.Private loads "/resources/images/pvrs/Private.svg".
        riskPanels.Controls.Add(
            GetBlock("Network Exposure", $"{exposure}.svg", exposure.ToString(), GetExposureDescription(exposure)),
            GetBlock("Access Interface", $"{access}.svg", access.ToString(), GetAccessDescription(access)),
            GetBlock("Service Outage", $"{outage}.svg", outage.ToString(), GetDescription(outage)),
            GetBlock("Data Breach", $"{breach}.svg", breach.ToString(), GetDescription(breach)),
            GetBlock("Data Tampering", $"{tamper}.svg", tamper.ToString(), GetDescription(tamper))
        );

        // Free, edge-node and invalid licenses get the stronger note; every other non-enterprise
        // edition gets the Basic note; enterprise gets none.
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            riskContainer.Controls.Add(new P(new I("Note that ProGet Free edition will not consider a tailored risk profile when evaluating vulnerabilities. ")));
        else if (!LicensingInformation.IsEnterpriseEdition)
            riskContainer.Controls.Add(new P(new I("Note that ProGet Basic edition will only consider the global risk profile when evaluating vulnerabilities. ")));

        // For Docker feeds only the risk profile container stays visible; the rule and exception
        // containers are hidden.
        var isDocker = string.Equals(FeedCache.GetFeed(feedId.GetValueOrDefault())?.FeedType_Name, "Docker", StringComparison.OrdinalIgnoreCase);

        // Only Public counts as internet-facing; every other exposure value gets the inaccessible
        // wording.
        static string GetExposureDescription(NetworkExposure exposure) => exposure switch
        {
            NetworkExposure.Public => "accessible from the public internet",
            _ => "inaccessible from the public internet"
        };
        static string GetAccessDescription(AccessInterface access) => access switch
        {
            AccessInterface.Interactive => "primarily web-based applications",
            _ => "CLI, desktop apps, etc..."
        };
        // Any level other than Medium or High, including Low, is described as having no real
        // impact.
        static string GetDescription(RiskLevel level) => level switch
        {
            RiskLevel.Medium => "operations would be impacted",
            RiskLevel.High => "regulatory concerns",
            _ => "no real impact",
        };
        static Div GetBlock(string risk, string otter, string value, string description)
        {
            return new Div(
                new Span(new B(EnumSplitRegex().Replace(risk, " $1").Trim())),
                new Img("/resources/images/pvrs/" + otter),
                new Span(new B(value), " - ", description)
            )
            {
                Class = "border-box",
                Style = "box-shadow: none;"
            };
        }

        const string noPathFilters = "No package exclusions have been specified to bypass this polcy's rule groups (License, Deprecation, Unlisted) during package compliance analysis.";

        // The notice appears only when both exception queries added no rows, valid or invalid.
        var noFilters = new InfoBox(InfoBoxType.Information, new P(noPathFilters)) { Visible = tblExceptions.Body.Rows.Count <= 0 };

        Controls.Add(
            riskContainer,
            new TwoColumnContainer(
                new TitledContainer("Vulnerabilities Rules", tblVulnerabilities),
                new TitledContainer("License Rules", tblLicenses)
            ) { Visible = !isDocker },
            new TwoColumnContainer(
                new TitledContainer("Other Rules", tblOther),
                new TitledContainer(new TitledContainerHeading("Exceptions", new A(CreateOrEditExceptionPage.BuildUrl(feedId, policies.Select(p => p.Id), null), "add exception").ToModalLink()), tblExceptions, noFilters)
            ) { Visible = !isDocker }
        );
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        // The CSS class is added at render time rather than in the constructor, just before the
        // base Div writes its markup.
        Classes.Add("policies-editor");
        base.WriteHtml(writer);
    }

    /// <summary>
    /// Called through the delete links' ActionHandlerDirective with the exception id; UpdateOnClose
    /// then refreshes the exceptions table.
    /// </summary>
    [AjaxMethod]
    private static void DeleteException(int exceptionId)
    {
        DB.Policies_DeleteException(exceptionId);
        // The policy cache is invalidated after the delete so later policy reads no longer include
        // the removed exception.
        PolicyMan.InvalidateCache();
    }

    /// <summary>
    /// Compliant maps to success, Warn to warning and Noncompliant to error styling; any other
    /// value uses neutral information styling. isDefault appends " (default)" for rules the policy
    /// inherits rather than sets.
    /// </summary>
    private static AhTableCell GetRuleCell(PolicyRule rule, bool isDefault = false)
    {
        return new AhTableCell(
            new InfoBlock(PolicyRules.GetName(rule))
            {
                BlockType = rule switch
                {
                    PolicyRule.Compliant => InfoBlockType.Success,
                    PolicyRule.Warn => InfoBlockType.Warning,
                    PolicyRule.Noncompliant => InfoBlockType.Error,
                    _ => InfoBlockType.Information,
                },
                Solid = false,
            },
            isDefault ? " (default)" : ""
        );
    }
    /// <summary>
    /// Counts rows from the top until it reaches one whose last cell already carries a rowspan,
    /// meaning an earlier policy's edit cell. For example, if the first policy added 6 rows,
    /// rows[0] gets rowspan 6. If the next adds 2, the count stops at index 2, where that earlier
    /// cell now sits. A policy that added no rows gets no link.
    /// </summary>
    private static void AddEditButton(IList<AhTableRow> rows, A link)
    {
        var firstRuleCount = rows.TakeWhile(r => !r.Cells.Last().Attributes.ContainsKey("rowspan")).Count();
        if (firstRuleCount == 0)
            return;

        // The cell goes on the newest row, which is the top row of this policy's block, and spans
        // down over the rest of its rows.
        rows[0].Controls.Add(new AhTableCell(link) { Attributes = { { "rowspan", firstRuleCount.ToString() } } });
    }

    /// <summary>
    /// Matches each uppercase ASCII letter on its own, capturing it as $1 for GetBlock's
    /// space-insertion replace.
    /// </summary>
    [GeneratedRegex(@"([A-Z])")]
    private static partial Regex EnumSplitRegex();

    /// <summary>
    /// Hides the first cell of each header and body row. Edit cells are always appended last, so
    /// they are never the ones hidden.
    /// </summary>
    private static void HideScope(AhTable table)
    {
        foreach(var row in table.Head.Rows.Concat(table.Body.Rows))
            row.Cells[0].Visible = false;
    }
}
