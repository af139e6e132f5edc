/*
 * Shows a modal form that creates a policy exception, or edits one when PolicyExceptionId matches
 * an exception on the inherited Policy. Existing values prefill the controls. On save, the page
 * gathers the rule flags, package and version filters and expiry into a PolicyExceptionInfo and
 * stores it as persisted XML through DB.Policies_CreateOrUpdateException. It then invalidates
 * PolicyMan's cache and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Security;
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
[SecuredTaskRequired(ProGetSecuredTask.PoliciesWrite)]
internal sealed class CreateOrEditExceptionPage : EditPolicyPageBase, IScopedByFeed
{
    [IdQueryStringArgument(IsOptional = true)]
    public FeedId? FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    [QueryStringArgument(IsOptional = true)]
    public int? PolicyExceptionId { get; set; }

    [QueryStringArgument]
    public required int[] PolicyIds { get; set; }

    /// <summary>
    /// The PolicyId argument comes from the exception's own policy when one is given, otherwise
    /// from the first of policyIds. With no exception and an empty policyIds, First throws.
    /// </summary>
    public static string BuildUrl(FeedId? feedId, IEnumerable<int> policyIds, PolicyException? expInfo = null) => HttpArgumentProvider.BuildUrl<CreateOrEditExceptionPage>(
        Arg("PolicyId", expInfo?.PolicyId ?? policyIds.First()),
        Arg("PolicyExceptionId", expInfo?.Id),
        Arg("PolicyIds", policyIds.ToArray()),
        Arg("FeedId", feedId)
    );

    protected override void CreateChildControls()
    {
        // Stays null when PolicyExceptionId is absent or matches no exception of Policy, and the
        // form then runs in create mode.
        var exception = Policy.Exceptions.FirstOrDefault(e => e.Id == PolicyExceptionId);

        // Only policies listed in PolicyIds appear. Because && binds tighter than ||, a policy
        // passes if it is global and the user can edit security, or if it is linked to the feed,
        // or if its name equals the feed's name. Global policies sort first, and the existing
        // exception's policy is preselected.
        var ddlPolicies = new Select(
            from policy in PolicyMan.AllPolicies
            where PolicyIds.Contains(policy.Id)
            where policy.IsGlobal() && AuthorizationHelper.CanEditSecurity || policy.Feeds.Any(f => f.Feed_Id == FeedId) || policy.Name == FeedId?.Name
            orderby policy.IsGlobal() descending
            select new Option(policy.Name, policy.Id.ToString(), policy.Id == exception?.PolicyId)
        );

        var txtPackageName = new AhTextInput
        {
            Placeholder = "e.g. \"PrivobexLib\" or \"Microsoft.*\" ",
            Value = exception?.PackageNameFilter,
            Required = true
        };

        var txtVersionRange = new AhTextInput
        {
            Placeholder = "e.g. \"3.4.*\"",
            Value = exception?.VersionFilter,
            ServerValidate = val =>
            {
                // A wildcard pattern is accepted first. Otherwise the value must parse as an
                // affected version range, and any exception from that parse turns into the
                // validation error below.
                try
                {
                    if (WildcardMatcher.TryCreate(val, out _))
                        return true;

                    AffectedVersionRange.Parse(val);
                    return true;
                }
                catch (Exception) { }
                return new ValidationResults(false, "Invalid format for a version range");
            }
        };

        // Each checkbox starts checked only when the existing exception carries that flag; in
        // create mode all three start unchecked.
        var chkLicenseRules = new AhCheckboxInput("License Rules") { Checked = (exception?.Exemptions.HasFlag(PolicyRuleExemptions.LicenseRule) ?? false) };
        var chkDeprecationRule = new AhCheckboxInput("Deprecation Rule") { Checked = (exception?.Exemptions.HasFlag(PolicyRuleExemptions.DeprecationRule) ?? false) };
        var chkUnlistedRule = new AhCheckboxInput("Unlisted Rule") { Checked = (exception?.Exemptions.HasFlag(PolicyRuleExemptions.InvalidPackageDisplayRule) ?? false) };

        // Only the date part of a stored expiry is shown, so a time of day is not kept through an
        // edit.
        var txtExpiry = new AhDateInput
        {
            Placeholder = "exception does not expire (optional)",
            Value = exception?.ExpirationDate is DateTime expiry ? DateOnly.FromDateTime(expiry) : null
        };

        var btnSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                // Flags are OR-ed together, so checking License and Unlisted stores LicenseRule |
                // InvalidPackageDisplayRule, and leaving all unchecked stores None.
                var exemptions = PolicyRuleExemptions.None;
                if (chkLicenseRules.Checked) exemptions |= PolicyRuleExemptions.LicenseRule;
                if (chkDeprecationRule.Checked) exemptions |= PolicyRuleExemptions.DeprecationRule;
                if (chkUnlistedRule.Checked) exemptions |= PolicyRuleExemptions.InvalidPackageDisplayRule;

                // If the dropdown value does not parse as an integer, the code falls back to the
                // existing exception's policy and then to the page's PolicyId. A selected value of
                // "12" gives 12.
                var policyId = AH.ParseInt(ddlPolicies.SelectedValue) ?? exception?.PolicyId ?? this.PolicyId;
                var exceptionInfo = new PolicyExceptionInfo
                {
                    Exemptions = exemptions,
                    Expiry = txtExpiry.Value?.ToDateTime(TimeOnly.MinValue)
                };
                // The package name is trimmed, while a blank version becomes null rather than an
                // empty string.
                exceptionInfo.PackageNameFilter = txtPackageName.Value?.Trim();
                exceptionInfo.VersionRange = AH.NullIf(txtVersionRange.Value?.Trim(), string.Empty);
                // The page's PolicyExceptionId is passed as the id, and it is null in create mode.
                DB.Policies_CreateOrUpdateException(policyId, Persistence.SerializeToPersistedObjectXml(exceptionInfo), this.PolicyExceptionId);
                // Invalidating the cache keeps PolicyMan.AllPolicies and Policy.Exceptions from
                // showing stale exceptions on later requests.
                PolicyMan.InvalidateCache();

                this.CloseModalWindow();
            }
        );

        // The scope dropdown is shown only when creating. When editing, the scope is shown as the
        // fixed Policy.Name. The Basic-edition warning appears only outside Enterprise Edition.
        MainContent.Add(
            new CuteInfoBox(
                new H2("Edit Policy Exception"),
                new SimplePageControl(new P("The specified package filter will exclude packages from the selected rule groups (License, Deprecation, Unlisted) when determining package compliance. ", new I("Expired exceptions are ignored.")),
                    new P(new InfoBlock(InfoBlockType.Warning, "ProGet Basic only supports three exceptions per policy; other exceptions will be ignored.") { Solid = false }) { Visible = !LicensingInformation.IsEnterpriseEdition }),
                "ninja.svg"),
            new SlimFormField("Scope:", ddlPolicies) { Visible = exception == null },
            new SlimFormField("Scope:", Policy.Name) { Visible = exception != null },
            new SlimFormField("Package name:", txtPackageName),
            new SlimFormField("Version:", txtVersionRange) { HelpText = "Wildcards and version range syntax are supported." },
            new SlimFormField("Exempt from:", new Div(chkLicenseRules), new Div(chkDeprecationRule), new Div(chkUnlistedRule)),
            new SlimFormField("Expiry:", txtExpiry),
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );
    }
}
