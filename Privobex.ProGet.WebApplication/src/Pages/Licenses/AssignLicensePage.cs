using System;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Licenses
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    [PageTitle("Assign License")]
    [CanonicalUrl("/licenses/assign-license")]
    [SecuredTaskRequired(ProGetSecuredTask.LicenseTypesManage)]
    internal sealed class AssignLicensePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public string MatchText { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        public static string BuildUrl(string matchText, int? feedId = null)
        {
            return HttpArgumentProvider.BuildUrl<AssignLicensePage>(Arg("MatchText", matchText), Arg("FeedId", feedId));
        }

        /// <summary>
        /// Matches bare host-like text with no scheme: letters or digits, a dot, then letters,
        /// digits, dots or slashes. "example.org/license" matches, while "my-site.com" does not,
        /// because a hyphen is outside the allowed characters.
        /// </summary>
        private static readonly LazyRegex IsProbablyUrlRegex = new LazyRegex(@"^[a-zA-Z0-9]+\.[a-zA-Z0-9\./]+$", RegexOptions.Compiled);

        private string GetUrlFromMatchText()
        {
            if (string.IsNullOrWhiteSpace(this.MatchText))
                return string.Empty;

            if (this.MatchText.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return CreateLicensePage.MakeUrlCanonical(this.MatchText);
            if (this.MatchText.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return CreateLicensePage.MakeUrlCanonical(this.MatchText);
            if (this.MatchText.StartsWith("package://", StringComparison.OrdinalIgnoreCase))
                return this.MatchText;
            if (this.MatchText.StartsWith("packageid://", StringComparison.OrdinalIgnoreCase))
                return this.MatchText;
            if (IsProbablyUrlRegex.IsMatch(this.MatchText))
            {
                var url = this.MatchText;
                if (url.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                    url = url.Substring("www.".Length);

                return url;
            }

            return string.Empty;
        }

        protected override void CreateChildControls()
        {
            // External ids of every existing license, sorted, become the autocomplete list for the
            // identifier box.
            var licenses = DB.Licenses_GetLicenses()
                .Licenses_Extended
                .OrderBy(l => l.External_Id)
                .Select(l => l.External_Id)
                .ToList();

            var feed = default(Tables.Feeds);
            // The feed is loaded only when FeedId was supplied; a null feed means the feed-only
            // rule options below are never offered.
            if (this.FeedId != null)
                feed = DB.Feeds_GetFeed(this.FeedId, null);

            var url = this.GetUrlFromMatchText();

            var txtLicenseId = new AhTextInput
            {
                MaxLength = 50,
                Required = true,
                AutoCompleteValues = licenses,
                Value = string.IsNullOrEmpty(url) ? this.MatchText : string.Empty
            };
            var txtLicenseUrl = new AhTextInput { MaxLength = 400, Value = url, Placeholder = "not specified" };
            // Option values encode the rule: a leading "A" or "B" means allow or block, a trailing
            // "F" limits it to this feed, and the empty value skips rule creation.
            var ddlRule = new SelectList(
                new SelectListItem("do not create a rule", string.Empty)
            );
            if (feed != null)
            {
                ddlRule.Items.Add(new SelectListItem("allow (" + feed.Feed_Name + " feed only)", "AF"));
                ddlRule.Items.Add(new SelectListItem("block (" + feed.Feed_Name + " feed only)", "BF"));
            }
            ddlRule.Items.Add(new SelectListItem("allow (for all feeds)", "A"));
            ddlRule.Items.Add(new SelectListItem("block (for all feeds)", "B"));

            var buttonOk = new PostBackButtonLink("Save", () =>
            {
                var licenseId = txtLicenseId.Value.Trim();

                using (var db = new DB.Context())
                {
                    db.BeginTransaction();

                    // The trimmed identifier is passed as both of the first two arguments, and the
                    // URL box value is canonicalized before import.
                    db.Licenses_ImportLicense(licenseId, licenseId, CreateLicensePage.MakeUrlCanonical(txtLicenseUrl.Value));

                    if (!string.IsNullOrEmpty(ddlRule.SelectedValue))
                    {
                        // The license is looked up again inside the same transaction to get its
                        // License_Id, matching External_Id case-insensitively; First throws if
                        // nothing matches, so CommitTransaction is never reached.
                        var license = db.Licenses_GetLicenses().Licenses_Extended.First(l => string.Equals(l.External_Id, licenseId, StringComparison.OrdinalIgnoreCase));
                        db.LicenseRules_CreateOrUpdateLicenseRule(
                            feedId: ddlRule.SelectedValue.EndsWith("F") ? feed?.Feed_Id : null,
                            licenseId: license.License_Id,
                            allow: ddlRule.SelectedValue.StartsWith("A"),
                            rank: null
                        );
                    }

                    db.CommitTransaction();
                }

                this.CloseModalWindow(true);
            });

            this.MainContent.Add( 
                new InfoBox(
                    InfoBoxType.Warning, 
                    "The free edition of ProGet will not actually block downloads, but you can still assign license types and create rules. ",
                    "See the ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking"), " documentation to learn more."
                )
                {
                    Visible = Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                },
                new SlimFormField("SPDX identifier:", txtLicenseId),
                new SlimFormField("License URL:", txtLicenseUrl),
                new SlimFormField("Filtering rule:", ddlRule),
                new ActionButtonContainer(
                    buttonOk,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
