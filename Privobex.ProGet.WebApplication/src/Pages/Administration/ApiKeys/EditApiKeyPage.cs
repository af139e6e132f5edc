/*
 * Creates or edits an API key in a modal admin form. The optional query-string id loads the key
 * row and its task rows, and these fill in the controls. Sections are shown or hidden by key type,
 * and server validators check each type's required fields. On post back, the local Save function
 * builds options for the selected type and stores them with ProGetApiKey.CreateOrUpdateApiKey.
 * When Save generates a new key, it redirects to the nested DisplayApiKeyPage to show the plain
 * key; otherwise it closes the modal. GetFeedScope and GetFeedOptions convert the feed selection
 * to and from "F"/"G" prefixed ids.
 */
using System.Security.Cryptography;
using Privobex.ProGet;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.UI.Controls;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.UI;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Ah = Privobex.AH;
using I = Privobex.Web.Controls.SimpleHtml.I;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys
{
    /// <summary>
    /// Only users with Administration_Manage can open this page. The "Create API Key" title is
    /// replaced with "Edit API Key" once an existing key is loaded.
    /// </summary>
    [CanonicalUrl("/administration/api-keys/edit")]
    [PageTitle("Create API Key")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.Administration_Manage)]
    internal sealed class EditApiKeyPage : ProGetSimplePage
    {
        /// <summary>
        /// When absent, the page is in create mode, and the null id is passed straight to both
        /// database lookups.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApiKeyId { get; set; }
        /// <summary>
        /// Calling this without an argument gives the create form's URL, and passing a key id gives
        /// the edit form's URL.
        /// </summary>
        public static string BuildUrl(int? apiKeyId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditApiKeyPage>(Arg(nameof(ApiKeyId), apiKeyId));
        }

        protected override void CreateChildControls()
        {
            // When keyData is null, the page is creating a key. Its nested ApiKey object holds the
            // type-specific settings that the controls below read.
            var keyData = DB.ApiKeys_GetApiKey(this.ApiKeyId);
            var keyTasks = DB.ApiKeys_GetApiKeyTasks(this.ApiKeyId);

            var apiKeyData = keyData?.ApiKey;

            if (apiKeyData != null)
            {
                this.Title = "Edit API Key";
            }

            // These option values are the same strings that the Hideable rules, the validators and
            // the Save switch compare against. "Other" is offered only when the loaded key is
            // already Other, so new keys cannot choose it. SelectedValue is the enum name from
            // ToString.
            var ddlKeyType = new Select(
                new Option("System (manage/admin ProGet)", "System"),
                new Option("Feed (use certain feeds)", "Feed"),
                new Option("Personal (impersonate a user)", "Personal"),
                new Option("Other (legacy)", "Other") { Visible = apiKeyData?.ApiKeyType == ApiKeyType.Other }
            )
            { SelectedValue = apiKeyData?.ApiKeyType.ToString() };
            // Save reads this text only when hashed storage is off; if it is left blank, a key is
            // generated.
            var txtKey = new AhTextInput
            {
                MaxLength = 50,
                Placeholder = "Auto-generated",
                Value = keyData?.ApiKey_Text
            };

            // ServerValidateIfNullOrEmpty makes the validator run on blank input, which is what
            // lets an empty user fail for Personal keys; for Other keys the field may be left
            // empty.
            var txtFeedApiUser = new AhTextInput
            {
                Placeholder = "required",
                Value = apiKeyData?.ImpersonateUser,
                MaxLength = 50,
                GetAutoCompleteValues = (val, ctx) => WebSecurity.FindUsers(val).Select(u => u.Name).ToAsyncEnumerable(),
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => (ddlKeyType.SelectedValue == "Personal" && string.IsNullOrEmpty(val)) ? new ValidationResults(false, "Required") : (ValidationResults)true
            };

            var feeds = DB.Feeds_GetFeeds(false);
            var groups = DB.FeedGroups_GetGroups();
            // Option values carry a prefix before the id, so feed 7 becomes "F7" and group 3
            // becomes "G3". Groups come first under their own optgroup, and when no groups exist
            // the feeds are listed without optgroups.
            var options = groups.Count > 0
                ? groups.OrderBy(g => g.FeedGroup_Name)
                    .Select(g => new Option(g.FeedGroup_Name, $"G{g.FeedGroup_Id}") { OptGroup = "Feed Groups" })
                    .Concat(feeds.OrderBy(f => f.Feed_Name).Select(f => new Option(f.Feed_Name, $"F{f.Feed_Id}") { OptGroup = "Feeds" }))
                : feeds.OrderBy(f => f.Feed_Name).Select(f => new Option(f.Feed_Name, $"F{f.Feed_Id}"));

            // The leading option has an empty value, meaning all feeds; GetFeedOptions turns it
            // into a null feed id and a null group id.
            var ddlFeedScope = new Select2(
                new[] { new Option("all feeds", "", true) }
                .Concat(options)
            )
            { SelectedValue = GetFeedScope(keyData, keyTasks) };

            // A checkbox that stands for two tasks is ticked only when both tasks are present
            // among the key's task rows. Each initializer builds its own set of task ids from
            // keyTasks.
            var chkViewDownload = new AhCheckboxInput("View/Download") { Checked = keyTasks.Select(k => (ProGetSecuredTask)k.Task_Id).ToHashSet().Contains(ProGetSecuredTask.Feed_ViewDownload) && keyTasks.Select(k => (ProGetSecuredTask)k.Task_Id).ToHashSet().Contains(ProGetSecuredTask.Feed_ViewDownloadPackageConfiguration) };
            var chkAdd = new AhCheckboxInput("Add/Repackage") { Checked = keyTasks.Select(k => (ProGetSecuredTask)k.Task_Id).ToHashSet().Contains(ProGetSecuredTask.Feed_Add) };
            var chkPromote = new AhCheckboxInput("Promote") { Checked = keyTasks.Select(k => (ProGetSecuredTask)k.Task_Id).ToHashSet().Contains(ProGetSecuredTask.Feed_Promote) };
            var chkOverwriteDelete = new AhCheckboxInput("Overwrite/Delete") { Checked = keyTasks.Select(k => (ProGetSecuredTask)k.Task_Id).ToHashSet().Contains(ProGetSecuredTask.Feed_OverwriteStable) && keyTasks.Select(k => (ProGetSecuredTask)k.Task_Id).ToHashSet().Contains(ProGetSecuredTask.Feed_Delete) };

            // For a new key, Full Control starts ticked and every narrower permission starts
            // unticked.
            var chkAllowSystemAndNativeApi = new AhCheckboxInput("Full Control (Including Native API)") { Checked = apiKeyData?.AllowNativeApi ?? true };
            var chkAllowSbomApi = new AhCheckboxInput("Manage SCA (Projects & Builds)") { Checked = apiKeyData?.AllowSbomApi ?? false };
            var chkAllowSbomUpload = new AhCheckboxInput("Upload SBOM documents") { Checked = apiKeyData?.AllowSbomUpload ?? false };
            var chkAllowFeedsApi = new AhCheckboxInput("Use/Manage Feeds") { Checked = apiKeyData?.AllowFeedsApi ?? false };

            var chkAllowFeedManagementApi = new AhCheckboxInput("Manage Feeds API") { Checked = apiKeyData?.AllowFeedManagementApi ?? false };
            var chkAllowPackagePromotionApi = new AhCheckboxInput("Package Promotion API") { Checked = apiKeyData?.AllowPackagePromotionApi ?? false };
            var chkAllowRepackagingApi = new AhCheckboxInput("Repackaging API") { Checked = apiKeyData?.AllowRepackagingApi ?? false };

            var txtName = new AhTextInput { MaxLength = 100, Placeholder = "unnamed", Value = keyData?.ApiKey_Name };

            var txtDescription = new AhTextArea {
                Rows = 2,
                Value = keyData?.ApiKey_Description
            };

            // An existing expiration date is kept. Otherwise, if expiring keys are required, the
            // field defaults to today plus 30 days (local time) and must be filled; if not, it
            // starts empty, meaning the key never expires.
            var txtExpiration = new AhDateInput
            {
                Value = keyData?.Expiration_Date != null ? DateOnly.FromDateTime(keyData.Expiration_Date!.Value) : (ProGetConfig.Api.RequireExpiringKeys ? DateOnly.FromDateTime(DateTime.Now.AddDays(30)) : null),
                Required = ProGetConfig.Api.RequireExpiringKeys,
                Placeholder = ProGetConfig.Api.RequireExpiringKeys ? "required" : "does not expire"
            };

            // Save passes these values to Enum.Parse, so each one must match an ApiKeyBodyLogging
            // name.
            var ddlLogging = new Select(
                new Option("Minimal (headers only)", "None"),
                new Option("Request Body (also response headers)", "Request"),
                new Option("Response Body (also request headers)", "Response"),
                new Option("Everything (Request Body + Response body)", "Both")
            )
            { SelectedValue = apiKeyData?.BodyLogging.ToString() };

            // Custom key text may be entered when the CustomKeys setting is on or when the edition
            // is not Enterprise.
            var canCreateCustomKey = ProGetConfig.Api.CustomKeys || !LicensingInformation.IsEnterpriseEdition;

            this.MainContent.Add( 
                new SlimFormField("Key type:", ddlKeyType),
                new Hideable(new SlimFormField("User:", txtFeedApiUser)) { Hideable.ShowIf(ddlKeyType, "Personal"), Hideable.ShowIf(ddlKeyType, "Other") },
                new Hideable(new SlimFormField("Feed:", ddlFeedScope)) { Hideable.ShowIf(ddlKeyType, "Feed") },
                new SlimFormField("API key:", (this.ApiKeyId != null || canCreateCustomKey) ? (keyData?.ApiKey_Text == null && keyData != null ? (Element)new I("cryptographically hashed") : txtKey) : new I("Auto-generated")),
                new SlimFormField("Display name:", txtName),
                new SlimFormField("Description:", txtDescription),
                new Hideable(new SlimFormField("Package permissions:",
                    new Div(chkViewDownload, chkAdd),
                    new Div(chkPromote, chkOverwriteDelete),
                    new SimpleServerValidator(() => (ddlKeyType.SelectedValue != "Feed" || chkViewDownload.Checked || chkAdd.Checked || chkPromote.Checked || chkOverwriteDelete.Checked) ? (ValidationResults)true : new ValidationResults(false, "At least one permission must be selected.")))) { Hideable.ShowIf(ddlKeyType, "Feed") },
                new Hideable(new SlimFormField("Permissions:",
                    new Div(chkAllowSystemAndNativeApi),
                    new Hideable(new Div(
                        new Hideable(chkAllowFeedsApi) { Hideable.ShowIf(ddlKeyType, "System") },
                        new Div(chkAllowSbomApi),
                        new Div(chkAllowSbomUpload)
                    )) { Hideable.HideIfChecked(chkAllowSystemAndNativeApi) },
                    new SimpleServerValidator(() => (ddlKeyType.SelectedValue != "System" || chkAllowFeedsApi.Checked || chkAllowSystemAndNativeApi.Checked || chkAllowSbomApi.Checked || chkAllowSbomUpload.Checked) ? (ValidationResults)true : new ValidationResults(false, "At least one permission must be selected.")))) { Hideable.ShowIf(ddlKeyType, "System"), Hideable.ShowIf(ddlKeyType, "Other") },
                new Hideable(new SlimFormField("Other permissions:", new Div(chkAllowPackagePromotionApi), new Div(chkAllowRepackagingApi))) { Hideable.ShowIf(ddlKeyType, "Other") },
                new SlimFormField("Expiration:", txtExpiration),
                new SlimFormField("Logging level:", ddlLogging),
                new ActionButtonContainer(
                    new PostBackButtonLink(keyData == null ? "Create API Key" : "Save API Key", Save),
                    new CloseModalButtonLink()
                )
            );

            // Save builds the options for the selected key type; any value other than System,
            // Personal or Feed falls through to OtherApiKeyOptions.
            void Save()
            {
                ApiKeyTypeOptions options = ddlKeyType.SelectedValue switch
                {
                    "System" => new SystemApiKeyOptions(chkAllowSystemAndNativeApi.Checked, chkAllowFeedsApi.Checked, chkAllowSbomApi.Checked, chkAllowSbomUpload.Checked),
                    "Personal" => new PersonalApiKeyOptions(txtFeedApiUser.Value),
                    "Feed" => GetFeedOptions(),
                    _ => new OtherApiKeyOptions(txtFeedApiUser.Value, chkAllowSystemAndNativeApi.Checked, chkAllowFeedManagementApi.Checked, chkAllowPackagePromotionApi.Checked, chkAllowRepackagingApi.Checked, chkAllowSbomApi.Checked, chkAllowSbomUpload.Checked)
                };

                // Names and descriptions that are blank after trimming are stored as null.
                string? name = Ah.NullIf(txtName.Value.Trim(), string.Empty);
                string? desc = Ah.NullIf(txtDescription.Value.Trim(), string.Empty);
                // The chosen date is taken at local midnight and converted to UTC; for example, in
                // UTC+2 the 10th becomes 22:00 UTC on the 9th. The conversion treats the date as
                // local because ToDateTime yields an unspecified kind.
                var expFeature = txtExpiration.Value != null ? txtExpiration.Value.Value.ToDateTime(TimeOnly.MinValue).ToUniversalTime() : (DateTime?)null;
                var bodyLogging = Enum.Parse<ApiKeyBodyLogging>(ddlLogging.SelectedValue);
                string? redirectUrl = null;
                // With hashed storage, an existing key keeps its stored hash, so the text box is
                // ignored and the key stays the same. Only a key with no stored hash gets a new
                // key generated; the plain text then goes only into the redirect URL, and only its
                // hash is saved.
                if (ProGetConfig.Api.UseHashedStorage)
                {
                    byte[] hashedKey = keyData?.ApiKey_Bytes!;

                    if (hashedKey == null)
                    {
                        string key = ProGetApiKey.GenerateKey();
                        redirectUrl = DisplayApiKeyPage.BuildUrl(key);
                        hashedKey = ProGetApiKey.HashApiKey(key);
                    }

                    ProGetApiKey.CreateOrUpdateApiKey(keyData?.ApiKey_Id, hashedKey, name, desc, expFeature, bodyLogging, options);
                }
                else
                {
                    // With plain storage, the typed text is saved as the key, and a new key is
                    // generated only when the box is blank.
                    string? key = Ah.NullIf(txtKey.Value.Trim(), string.Empty);

                    if (key == null)
                    {
                        key = ProGetApiKey.GenerateKey();
                        redirectUrl = DisplayApiKeyPage.BuildUrl(key);
                    }

                    ProGetApiKey.CreateOrUpdateApiKey(keyData?.ApiKey_Id, key, name, desc, expFeature, bodyLogging, options);
                }
                
                // The redirect happens only when a key was generated in this save, so the user
                // sees it once; otherwise the modal simply closes.
                if (redirectUrl != null)
                {
                    this.Context.Response.Redirect(redirectUrl);
                }
                else
                {
                    this.CloseModalWindow();
                }
            }

            // This reverses the option values built for the feed scope: "F12" gives feed id 12,
            // "G3" gives group id 3, and an empty or null value leaves both ids null. A prefix
            // followed by text that is not a number makes int.Parse throw.
            FeedApiKeyOptions GetFeedOptions()
            {
                int? feedId = null;
                int? feedGroupId = null;

                if (ddlFeedScope.SelectedValue?.StartsWith("F") == true)
                {
                    var val = ddlFeedScope.SelectedValue!;
                    feedId = int.Parse(val[1..]);
                }
                else if (ddlFeedScope.SelectedValue?.StartsWith("G") == true)
                {
                    var val = ddlFeedScope.SelectedValue!;
                    feedGroupId = int.Parse(val[1..]);
                }

                return new FeedApiKeyOptions(
                    feedId,
                    feedGroupId,
                    chkViewDownload.Checked,
                    chkAdd.Checked,
                    chkPromote.Checked,
                    chkOverwriteDelete.Checked

                );
            }

        }

        /// <summary>
        /// This produces the option value to preselect. A new key, or one with no feed or group in
        /// its tasks, gets "" (all feeds). A feed id on any task takes precedence over a group id,
        /// and the first matching task wins.
        /// </summary>
        private string GetFeedScope(Privobex.ProGet.Data.Tables.ApiKeys? keyData, IList<ApiKeyTasks> tasks)
        {
            if (keyData == null)
            {
                return "";
            }

            var feedTask = tasks.FirstOrDefault(t => t.Feed_Id != null);

            if (feedTask != null)
            {
                return $"F{feedTask.Feed_Id}";
            }
            
            var groupTask = tasks.FirstOrDefault(t => t.FeedGroup_Id != null);
            
            if (groupTask != null)
            {
                return $"G{groupTask.FeedGroup_Id}";
            }

            return "";
        }

        /// <summary>
        /// This page shows the plain key taken from its query string. The "copy it now" warning
        /// appears only when hashed storage is on, because the key cannot be shown again in that
        /// mode.
        /// </summary>
        [ModalPage]
        [CanonicalUrl("/administration/api-keys/display")]
        [PageTitle("API Key Created")]
        internal sealed class DisplayApiKeyPage : ProGetSimplePage, IPrivilegesValidator
        {
            [QueryStringArgument]
            public string? ApiKey { get; set; }
            /// <summary>
            /// The plain key is carried in the ApiKey query-string argument that the page displays.
            /// </summary>
            public static string BuildUrl(string apiKey)
            {
                return HttpArgumentProvider.BuildUrl<EditApiKeyPage.DisplayApiKeyPage>(Arg(nameof(ApiKey), apiKey));
            }

            protected override void CreateChildControls()
            {
                this.MainContent.Add(
                    InfoBox.Success(
                        new H2("API Key Created"),
                        new P("Your new API Key is: ", new Element("code", this.ApiKey)),
                        new P("Make sure to copy your API Key now. You won’t be able to see it again!") { Visible = ProGetConfig.Api.UseHashedStorage }
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
            }

            void IPrivilegesValidator.ValidatePrivileges()
            {
            }
        }
    }
}
