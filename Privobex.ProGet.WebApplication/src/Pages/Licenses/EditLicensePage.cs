/*
 * Provides the modal editor for one license type: its title, its list of URLs, its global
 * allow/block rule and optional per-feed overrides. Existing rules for the license are loaded once
 * and split into the global rule (no feed) and the feed-level rules. These prefill the controls
 * and are later used to choose between update, create and delete. Saving runs every write in a
 * single transaction: the license row first, then the global rule, then the feed overrides. Any
 * override that is no longer selected is deleted before the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Licenses
{
    [CanonicalUrl("/licenses/edit-license")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageLicenses)]
    [PageTitle("Edit License Type")]
    internal sealed class EditLicensePage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int LicenseId { get; set; }

        public static string BuildUrl(int licenseId) => HttpArgs.HttpArgumentProvider.BuildUrl<EditLicensePage>(Arg(nameof(LicenseId), licenseId));

        protected override void CreateChildControls()
        {
            var getLicensesOutput = DB.Licenses_GetLicenses();
            // A missing id ends the request with 404 before any controls are built.
            var license = getLicensesOutput.Licenses_Extended.FirstOrDefault(l => l.License_Id == this.LicenseId);
            if (license == null)
                throw new HttpException(404, "License not found.");

            // Holds every rule for this license. The one with a null Feed_Id is the global rule,
            // and the rest are feed overrides.
            var rules = DB.LicenseRules_GetLicenseRules().Where(r => r.License_Id == this.LicenseId).ToList();
            var globalRule = rules.FirstOrDefault(r => r.Feed_Id == null);

            var urls = getLicensesOutput.LicenseUrls.Where(u => u.License_Id == this.LicenseId).OrderBy(u => u.License_Url).Select(u => u.License_Url).ToList();

            this.Title = "Edit " + license.External_Id + " License Type";

            var txtTitle = new AhTextInput
            {
                MaxLength = 200,
                Required = true,
                Value = license.Title_Text
            };

            var txtLicenseUrls = new AhTextArea
            {
                Rows = 4,
                Value = string.Join(Environment.NewLine, urls)
            };

            // The empty value means "no global rule", so the configured default applies. A null
            // SelectedValue preselects that option when no global rule exists.
            var ddlRule = new Select(
                new Option($"Use default setting (currently: {(ProGetConfig.Feeds.AllowUnknownLicenseDownloads ? "Allow" : "Block")})", ""),
                new Option("Allow license", "allow"),
                new Option("Block license", "block")
            )
            {
                SelectedValue = globalRule == null ? null : (globalRule.Allow_Indicator ? "allow" : "block")
            };

            // Starts checked when at least one feed-level rule exists, so the existing overrides
            // are shown.
            var chkOverride = new AhCheckboxInput("Override at feed-level")
            {
                Checked = rules.Any(r => r.Feed_Id != null)
            };

            var ctlAllowFeeds = new TagTextBox2(
                FeedCache.GetFeeds(includeFeedGroups: false).Select(f => f.Feed_Name),
                rules.Where(r => r.Feed_Id != null && r.Allow_Indicator).Select(r => r.Feed_Name)
            );

            var ctlBlockFeeds = new TagTextBox2(
                FeedCache.GetFeeds(includeFeedGroups: false).Select(f => f.Feed_Name),
                rules.Where(r => r.Feed_Id != null && !r.Allow_Indicator).Select(r => r.Feed_Name)
            );

            static string MakeUrlCanonical(string s)
            {
                var temp = s?.Trim();
                if (string.IsNullOrEmpty(temp))
                    return null;

                if (temp.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    return temp[7..];

                if (temp.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return temp[8..];

                return temp;
            }

            // A feed in both tag lists is rejected, with names compared case-insensitively. The
            // check runs only when overrides are enabled, because unchecked overrides are all
            // deleted on save.
            var validator = new SimpleServerValidator(() =>
            {
                if (chkOverride.Checked)
                {
                    if (ctlAllowFeeds.SelectedTags.Any(f => ctlBlockFeeds.SelectedTags.Contains(f, StringComparer.OrdinalIgnoreCase)))
                    {
                        return new ValidationResults(false, "Cannot allow and block in the same feed.");
                    }
                }

                return true;
            });

            var lnkSave = new PostBackButtonLink("Save", () =>
            {
                // All license and rule writes share this transaction and become visible together
                // at the commit.
                using var db = new DB.Context();
                db.BeginTransaction();

                db.Licenses_UpdateLicense(license.External_Id, txtTitle.Value.Trim(), string.Join(",", Regex.Split(txtLicenseUrls.Value, @"\r?\n").Select(s => new { url = s, temp = MakeUrlCanonical(s) }).Where(a => !string.IsNullOrWhiteSpace(a.temp)).Select(a => a.temp).Distinct(StringComparer.OrdinalIgnoreCase)));

                // "Use default" removes the global rule if there is one. Otherwise the rule is
                // created, or updated when globalRule exists.
                if (string.IsNullOrEmpty(ddlRule.SelectedValue))
                {
                    if (globalRule != null)
                        db.LicenseRules_DeleteLicenseRule(globalRule.LicenseRule_Id);
                }
                else
                {
                    db.LicenseRules_CreateOrUpdateLicenseRule(
                        null,
                        this.LicenseId,
                        ddlRule.SelectedValue == "allow",
                        globalRule?.LicenseRule_Id
                    );
                }

                // Begins with every existing feed override marked for deletion. Each feed that is
                // still selected removes its id from this set, so whatever is left has been
                // deselected.
                var overridesToRemove = new HashSet<int>(
                    rules.Where(r => r.Feed_Id != null).Select(r => r.LicenseRule_Id)
                );
                if (chkOverride.Checked)
                {
                    var feeds = FeedCache.GetFeeds(includeFeedGroups: false);
                    foreach (var feed in feeds)
                    {
                        bool? allow;
                        // The allow list is checked first, so a feed named in both lists would be
                        // allowed. Feeds in neither list are skipped and their old rule is deleted
                        // below.
                        if (ctlAllowFeeds.SelectedTags.Contains(feed.Feed_Name))
                        {
                            allow = true;
                        }
                        else if (ctlBlockFeeds.SelectedTags.Contains(feed.Feed_Name))
                        {
                            allow = false;
                        }
                        else
                        {
                            continue;
                        }

                        // Reuses the feed's existing rule id so that rule is updated in place. A
                        // null id creates a new rule.
                        var licenseRuleId = rules.FirstOrDefault(r => r.Feed_Id == feed.Feed_Id)?.LicenseRule_Id;
                        if (licenseRuleId != null)
                            overridesToRemove.Remove((int)licenseRuleId);

                        db.LicenseRules_CreateOrUpdateLicenseRule(feed.Feed_Id, this.LicenseId, allow, licenseRuleId);
                    }
                }
                // When the checkbox is unchecked, the set still holds every feed override, so all
                // of them are deleted.
                foreach (var id in overridesToRemove)
                {
                    db.LicenseRules_DeleteLicenseRule(id);
                }

                db.CommitTransaction();

                this.CloseModalWindow(true);
            });

            // Below the global rule, the two feed tag boxes are wrapped in a Hideable that shows
            // them only while the override checkbox is checked.
            this.MainContent.Add(
                new SlimFormField("SPDX identifier:", license.External_Id),
                new SlimFormField("Title:", txtTitle),
                new SlimFormField("URLs:", txtLicenseUrls)
                {
                    HelpText = "To add multiple URLs, enter one per line."
                },
                new SlimFormField(
                    "Global Rule:",
                    ddlRule,
                    new Div(chkOverride),
                    validator
                ),
                    new Hideable(new Div(
                        new SlimFormField("Allow in feeds:", ctlAllowFeeds),
                        new SlimFormField("Block in feeds:", ctlBlockFeeds)
                        ))
                    .Add(Hideable.ShowIfChecked(chkOverride)),
                new ActionButtonContainer(lnkSave, new CloseModalButtonLink())
            );
        }
    }
}
