/*
 * Renders a modal form that creates or edits a package exception for a policy, then saves it on
 * postback. The optional PolicyExceptionId selects an existing exception from the current policy:
 * when one matches, the inputs are prefilled and the scope is shown as text; otherwise the page
 * creates a new exception and offers a dropdown of policies. The Save handler builds a
 * PolicyExceptionInfo from the inputs, serializes it to XML and passes it to
 * DB.Policies_CreateOrUpdateException. It then calls InvalidateCache and closes the modal.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using static Privobex.ProGet.Policies.PolicyMan;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

[ModalPage]
[CanonicalUrl("/policies/edit-policy/exception")]
[SecuredTaskRequired(SecuredTasks.ManagePolicy)]
internal sealed class CreateOrEditExceptionPage : EditPolicyPageBase, IScopedByFeed
{
    [IdQueryStringArgument(IsOptional = true)]
    public FeedId? FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? PolicyExceptionId { get; set; }
    [QueryStringArgument]
    [NotNull]
    public int[]? PolicyIds { get; set; }

    /// <summary>
    /// The explicit interface member exposes the strongly typed FeedId as the plain int? that
    /// IScopedByFeed requires.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// PolicyIds carries every candidate policy for the dropdown, while PolicyId names one of them.
    /// When expInfo is given, PolicyId comes from its PolicyId. Otherwise it is the first id in
    /// policyIds, so policyIds must then be non-empty or First throws.
    /// </summary>
    public static string BuildUrl(FeedId? feedId, IEnumerable<int> policyIds, PolicyException? expInfo = null)
    {
        return HttpArgumentProvider.BuildUrl<CreateOrEditExceptionPage>(
            Arg(nameof(PolicyId), expInfo?.PolicyId ?? policyIds.First()),
            Arg(nameof(PolicyExceptionId), expInfo?.Id),
            Arg(nameof(PolicyIds), policyIds.ToArray()),
            Arg(nameof(FeedId), feedId)
        );
    }

    protected override void CreateChildControls()
    {
        // Yields null when PolicyExceptionId is absent or matches no exception of Policy, and the
        // page then behaves as a create form.
        var exception = Policy.Exceptions.FirstOrDefault(e => e.Id == this.PolicyExceptionId);

        // Lists only policies whose id is in PolicyIds and that the user may scope to. That means
        // global policies when the user can manage all policies, policies assigned to this feed,
        // or a policy named like the feed. Global policies are sorted first. An option is
        // preselected only when it matches the edited exception's policy.
        var ddlPolicies = new Select(
            AllPolicies.Where(policy => this.PolicyIds.Contains(policy.Id) && ((policy.IsGlobal() && UserContext.Current.CanPerformTask(SecuredTasks.ManageAllPolicy)) || policy.Feeds.Any(f => f.Feed_Id == this.FeedId) || policy.Name == this.FeedId?.Name)).OrderByDescending(policy => policy.IsGlobal()).Select(policy =>
                new Option(policy.Name, policy.Id.ToString(), policy.Id == exception?.PolicyId)
            )
        );

        var txtPackageName = new AhTextInput { Placeholder = @"e.g. ""PrivobexLib"" or ""Microsoft.*"" ", Value = exception?.PackageNameFilter, Required = true };
        var txtVersionRange = new AhTextInput
        {
            Placeholder = @"e.g. ""3.4.*""",
            Value = exception?.VersionFilter,
            ServerValidate = val =>
            {
                try
                {
                    // A value is accepted if it is a wildcard pattern or parses as a version
                    // range. A parse exception is swallowed so that it becomes the "Invalid
                    // format" validation message instead of an error.
                    if (WildcardMatcher.TryCreate(val, out _))
                        return true;

                    AffectedVersionRange.Parse(val);
                    return true;
                }
                catch (Exception)
                {
                }

                return new ValidationResults(false, "Invalid format for a version range");
            }
        };

        // The `== true` comparison turns the null produced when no exception is edited into false,
        // so every checkbox starts unchecked on create.
        var chkLicenseRules = new AhCheckboxInput("License Rules") { Checked = exception?.Exemptions.HasFlag(PolicyRuleExemptions.Licenses) == true };
        var chkDeprecationRule = new AhCheckboxInput("Deprecation Rule") { Checked = exception?.Exemptions.HasFlag(PolicyRuleExemptions.Deprecation) == true };
        var chkUnlistedRule = new AhCheckboxInput("Unlisted Rule") { Checked = exception?.Exemptions.HasFlag(PolicyRuleExemptions.Unlisted) == true };
        var chkLatestPatchRule = new AhCheckboxInput("Latest Patch Rule") { Checked = exception?.Exemptions.HasFlag(PolicyRuleExemptions.LatestPatch) == true };
        var chkAgedPackageRule = new AhCheckboxInput("Aged Package Rule") { Checked = exception?.Exemptions.HasFlag(PolicyRuleExemptions.AgedPackage) == true };
        var chkRecentlyPublishedRules = new AhCheckboxInput("Recently Published Rule") { Checked = exception?.Exemptions.HasFlag(PolicyRuleExemptions.RecentlyPublished) == true };

        // The expiry input is prefilled from the edited exception, and starts blank when creating one.
        var txtExpiry = new AhDateInput() { Placeholder = @"exception does not expire (optional)", Value = exception?.ExpirationDate is DateTime expiry ? DateOnly.FromDateTime(expiry) : null };

        var btnSave = new PostBackButtonLink("Save", () =>
        {
            // Each checked box ORs in its flag. For example, License Rules plus Unlisted Rule
            // gives Licenses | Unlisted, and no checked boxes leaves None.
            var exemptions = PolicyRuleExemptions.None;
            if (chkLicenseRules.Checked)
                exemptions |= PolicyRuleExemptions.Licenses;
            if (chkDeprecationRule.Checked)
                exemptions |= PolicyRuleExemptions.Deprecation;
            if (chkUnlistedRule.Checked)
                exemptions |= PolicyRuleExemptions.Unlisted;
            if (chkLatestPatchRule.Checked)
                exemptions |= PolicyRuleExemptions.LatestPatch;
            if (chkAgedPackageRule.Checked)
                exemptions |= PolicyRuleExemptions.AgedPackage;
            if (chkRecentlyPublishedRules.Checked)
                exemptions |= PolicyRuleExemptions.RecentlyPublished;

            // Falls back from the dropdown's value, to the edited exception's policy, to the
            // page's PolicyId, whichever is first non-null.
            var policyId = AH.ParseInt(ddlPolicies.SelectedValue) ?? exception?.PolicyId ?? this.PolicyId;
            // The expiry date becomes midnight of that day. Both filters are trimmed, and a
            // version of only spaces, such as "   ", becomes null rather than an empty string.
            var info = new PolicyExceptionInfo
            {
                Exemptions = exemptions,
                Expiry = txtExpiry.Value?.ToDateTime(TimeOnly.MinValue),
                PackageNameFilter = txtPackageName.Value?.Trim(),
                VersionRange = txtVersionRange.Value?.Trim().NullIf("")
            };

            // PolicyExceptionId is null when creating, and it is passed along with the target
            // policy and the serialized exception.
            DB.Policies_CreateOrUpdateException(policyId, info.SerializeToPersistedObjectXml(), this.PolicyExceptionId);

            InvalidateCache();
            CloseModalWindow(true);
        });

        // The Basic-edition warning shows only when the edition is not Enterprise. The scope is
        // editable only on create; on edit the current policy's name is shown instead.
        this.MainContent.Add(
            new CuteInfoBox(
                new H2("Edit Policy Exception"),
                new SimplePageControl(
                    new P(
                        "The specified package filter will exclude packages from the selected rule groups (License, Deprecation, Unlisted) when determining package compliance. ",
                        new I("Expired exceptions are ignored.")
                    ),
                    new P(
                        new InfoBlock(InfoBlockType.Warning, "ProGet Basic only supports three exceptions per policy; other exceptions will be ignored.") { Solid = false }
                    ) { Visible = !LicensingInformation.IsEnterpriseEdition }
                ),
                "ninja.svg"
            ),
            new SlimFormField("Scope:", ddlPolicies) { Visible = exception == null },
            new SlimFormField("Scope:", this.Policy.Name) { Visible = exception != null },
            new SlimFormField("Package name:", txtPackageName),
            new SlimFormField("Version:", txtVersionRange) { HelpText = @"Wildcards and version range syntax are supported." },
            new SlimFormField(
                "Exempt from:",
                new Div(
                    new Div(chkLicenseRules),
                    new Div(chkDeprecationRule),
                    new Div(chkUnlistedRule),
                    new Div(chkLatestPatchRule),
                    new Div(chkAgedPackageRule),
                    new Div(chkRecentlyPublishedRules)
                ) { Style = "display: grid; grid-template-columns: 1fr 1fr; gap: 10px;" }
            ),
            new SlimFormField("Expiry:", txtExpiry),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
