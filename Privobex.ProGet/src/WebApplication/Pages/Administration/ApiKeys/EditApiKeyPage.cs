/*
 * Renders a modal form for creating or editing an API key and saves it on postback.
 * CreateChildControls loads the key and its task rows for ApiKeyId, builds inputs prefilled from
 * them, and shows or hides groups of fields according to the selected key type. The save handler
 * turns the inputs for the chosen type into an ApiKeyTypeOptions object and passes it, with name,
 * description, expiration and enabled flag, to ProGetApiKey.CreateOrUpdateApiKey. The key is
 * passed as hashed bytes or as plain text, depending on configuration. When a new key value is
 * generated, the user is redirected to a page that shows it; otherwise the modal closes.
 */
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[ModalPage]
[CanonicalUrl("/administration/api-keys/edit")]
[PageTitle("Create API Key")]
[SecuredTaskRequired(ProGetSecuredTask.ManageAPIKeys)]
sealed class EditApiKeyPage : ProGetSimplePage
{
    /// <summary>
    /// When absent, the page creates a new key; when set, it edits that key.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ApiKeyId { get; set; }

    /// <summary>
    /// Passing null builds the create URL; passing an id builds the edit URL for that key.
    /// </summary>
    public static string BuildUrl(int? apiKeyId = null) => HttpArgumentProvider.BuildUrl<EditApiKeyPage>(Arg("ApiKeyId", apiKeyId));

    protected override void CreateChildControls()
    {
        // Both lookups run even when ApiKeyId is null, so keyData may be null below and keyTasks
        // is null-checked in GetSelectedFeeds.
        var keyData = DB.ApiKeys_GetApiKey(this.ApiKeyId);
        var keyTasks = DB.ApiKeys_GetApiKeyTasks(this.ApiKeyId);

        var key = keyData?.ApiKey;

        // The attribute title "Create API Key" stays unless an existing key was actually loaded.
        if (key is not null)
        {
            this.Title = "Edit API Key";
        }

        // Outside the Enterprise edition this is always true, whatever CustomKeys is set to.
        var allowCustomKeys = ProGetConfig.Api.CustomKeys || !LicensingInformation.IsEnterpriseEdition;

        // Option values are enum names so they can be compared with nameof in the Hideable rules,
        // the validators and the save switch. The legacy "Other" option is visible only when the
        // loaded key is already of that type, so it can be kept but not newly chosen.
        var ddlKeyType = new Select(
            new Option("System (manage/admin ProGet)", nameof(ApiKeyType.System)),
            new Option("Feed (use certain feeds)", nameof(ApiKeyType.Feed)),
            new Option("Personal (impersonate a user)", nameof(ApiKeyType.Personal)),
            new Option("Other (legacy)", nameof(ApiKeyType.Other)) { Visible = key?.ApiKeyType == ApiKeyType.Other }
        )
        {
            // For a new key this is null, so no type is preselected.
            SelectedValue = key?.ApiKeyType.ToString()
        };

        var txtKey = new AhTextInput()
        {
            MaxLength = 50,
            Placeholder = "Auto-generated",
            Value = keyData?.ApiKey_Text,
        };

        // One user field serves both Personal and Other keys, but only Personal requires it.
        // ServerValidateIfNullOrEmpty makes the validator run on empty input, which is the case
        // that returns "Required".
        var txtFeedApiUser = new AhTextInput()
        {
            Placeholder = "required",
            Value = key?.ImpersonateUser,
            MaxLength = 50,
            GetAutoCompleteValues = (val, ctx) => WebSecurity.FindUsers(val).Select(u => u.Name).ToAsyncEnumerable(),
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = val => ddlKeyType.SelectedValue == nameof(ApiKeyType.Personal) && string.IsNullOrEmpty(val)
                ? new ValidationResults(false, "Required")
                : true
        };

        var allFeeds = DB.Feeds_GetFeeds(false);
        var groups = DB.FeedGroups_GetGroups();

        IEnumerable<Option> feedOptions;
        // Values carry a prefix, "G" for groups and "F" for feeds, so equal ids stay distinct:
        // group 3 becomes "G3" and feed 3 becomes "F3". The save handler strips the prefix again.
        if (groups.Count > 0)
        {
            feedOptions = groups.OrderBy(g => g.FeedGroup_Name).Select(g => new Option($"«{g.FeedGroup_Name}»", $"G{g.FeedGroup_Id}") { OptGroup = "Feed Groups" })
                .Concat(allFeeds.OrderBy(f => f.Feed_Name).Select(f => new Option(f.Feed_Name, $"F{f.Feed_Id}") { OptGroup = "Feeds" }));
        }
        else
        {
            feedOptions = allFeeds.OrderBy(f => f.Feed_Name).Select(f => new Option(f.Feed_Name, $"F{f.Feed_Id}"));
        }

        var ddlFeedScope = new Select2(feedOptions)
        {
            SelectedValues = GetSelectedFeeds(),
            AllowMultiple = true,
            PlaceHolder = "all feeds",
        };

        var txtName = new AhTextInput
        {
            MaxLength = 100,
            Placeholder = "unnamed",
            Value = keyData?.ApiKey_Name
        };
        var txtDescription = new AhTextArea
        {
            Rows = 2,
            Value = keyData?.ApiKey_Description
        };

        // For a new key, full control defaults to checked, while every other permission flag
        // defaults to unchecked.
        var chkAllowSystemAndNativeApi = new AhCheckboxInput("Full Control (Including Native API)")
        {
            Checked = key?.AllowNativeApi ?? true,
        };
        var chkAllowSbomApi = new AhCheckboxInput("Manage SCA (Projects & Builds)")
        {
            Checked = key?.AllowSbomApi ?? false
        };
        var chkAllowSbomUpload = new AhCheckboxInput("Upload SBOM documents")
        {
            Checked = key?.AllowSbomUpload ?? false
        };

        var chkAllowFeedsApi = new AhCheckboxInput("Use/Manage Feeds")
        {
            Checked = key?.AllowFeedsApi ?? false
        };
        var chkAllowFeedManagementApi = new AhCheckboxInput("Manage Feeds API")
        {
            Checked = key?.AllowFeedManagementApi ?? false
        };
        var chkAllowPackagePromotionApi = new AhCheckboxInput("Package Promotion API")
        {
            Checked = key?.AllowPackagePromotionApi ?? false
        };
        var chkAllowRepackagingApi = new AhCheckboxInput("Repackaging API")
        {
            Checked = key?.AllowRepackagingApi ?? false
        };

        // Task ids are cast to the enum and put in a set, so the checkbox states below can be
        // looked up directly.
        var keyTaskIds = keyTasks.Select(k => (ProGetSecuredTask)k.Task_Id).ToHashSet();

        // Combined checkboxes are checked only when both tasks are present. A key holding View
        // without Download therefore shows View/Download unchecked.
        var chkViewDownload = new AhCheckboxInput("View/Download")
        {
            Checked = keyTaskIds.Contains(ProGetSecuredTask.View) && keyTaskIds.Contains(ProGetSecuredTask.Download),
        };
        var chkAdd = new AhCheckboxInput("Add/Repackage")
        {
            Checked = keyTaskIds.Contains(ProGetSecuredTask.Add)
        };
        var chkPromote = new AhCheckboxInput("Promote")
        {
            Checked = keyTaskIds.Contains(ProGetSecuredTask.Promote)
        };
        var chkOverwriteDelete = new AhCheckboxInput("Overwrite/Delete")
        {
            Checked = keyTaskIds.Contains(ProGetSecuredTask.Overwrite) && keyTaskIds.Contains(ProGetSecuredTask.Delete)
        };

        // A stored expiration date wins. Otherwise, if expiring keys are required, the default is
        // 30 days from today; otherwise there is no date.
        var txtExpiration = new AhDateInput
        {
            Value = keyData?.Expiration_Date.HasValue == true ? DateOnly.FromDateTime(keyData.Expiration_Date.Value) : ProGetConfig.Api.RequireExpiringKeys ? DateOnly.FromDateTime(DateTime.Now.AddDays(30)) : null,
            Required = ProGetConfig.Api.RequireExpiringKeys,
            Placeholder = ProGetConfig.Api.RequireExpiringKeys ? "required" : "does not expire",
        };
        // Outside Enterprise the field starts empty and is not required, even when a date is
        // stored or expiring keys are configured as required.
        if (!LicensingInformation.IsEnterpriseEdition)
        {
            txtExpiration.Value = null;
            txtExpiration.Required = false;
            txtExpiration.Placeholder = "requires ProGet Enterprise";
        }

        // The stored flag is inverted, and a new key defaults to enabled.
        var chkEnabled = new AhCheckboxInput("Key is enabled")
        {
            Checked = !(keyData?.Disabled_Indicator ?? false)
        };

        this.MainContent.Add(
            new SlimFormField("Key type:", ddlKeyType),
            new Hideable(new SlimFormField("User:", txtFeedApiUser))
            {
                Hideable.ShowIf(ddlKeyType, nameof(ApiKeyType.Personal)),
                Hideable.ShowIf(ddlKeyType, nameof(ApiKeyType.Other))
            },
            new Hideable(new SlimFormField("Feed:", ddlFeedScope))
            {
                Hideable.ShowIf(ddlKeyType, nameof(ApiKeyType.Feed))
            },
            new SlimFormField("API key:",
                this.ApiKeyId is not null || allowCustomKeys
                    ? keyData is not null && keyData.ApiKey_Text is null ? new I("cryptographically hashed") : allowCustomKeys ? txtKey : (object)keyData?.ApiKey_Text
                    : (Element)new I("Auto-generated")
            ),
            new SlimFormField("Display name:", txtName),
            new SlimFormField("Description:", txtDescription),
            new Hideable(
                new SlimFormField("Package permissions:",
                    new Div(
                        new Div(chkViewDownload, chkAdd),
                        new Div(chkPromote, chkOverwriteDelete),
                        new SimpleServerValidator(() => ddlKeyType.SelectedValue != nameof(ApiKeyType.Feed) || chkViewDownload.Checked || chkAdd.Checked || chkPromote.Checked || chkOverwriteDelete.Checked ? true : new ValidationResults(false, "At least one permission must be selected."))
                    )
                )
            )
            {
                // The validator rejects a Feed key only when none of the four package permissions
                // is checked; other types skip the check.
                Hideable.ShowIf(ddlKeyType, nameof(ApiKeyType.Feed))
            },
            new Hideable(
                new SlimFormField("Permissions:",
                    new Div(chkAllowSystemAndNativeApi),
                    new Hideable(
                        new Div(
                            new Hideable(chkAllowFeedsApi) { Hideable.ShowIf(ddlKeyType, nameof(ApiKeyType.System)) },
                            new Div(chkAllowSbomApi),
                            new Div(chkAllowSbomUpload)
                        )
                    )
                    {
                        // The narrower permissions are hidden while full control is checked.
                        // Within them, the feeds API checkbox appears only for System keys.
                        Hideable.HideIfChecked(chkAllowSystemAndNativeApi)
                    },
                    new SimpleServerValidator(() => ddlKeyType.SelectedValue != nameof(ApiKeyType.System) || chkAllowFeedsApi.Checked || chkAllowSystemAndNativeApi.Checked || chkAllowSbomApi.Checked || chkAllowSbomUpload.Checked ? true : new ValidationResults(false, "At least one permission must be selected."))
                )
            )
            {
                // Other keys reuse this block, but its validator only applies to System keys.
                Hideable.ShowIf(ddlKeyType, nameof(ApiKeyType.System)),
                Hideable.ShowIf(ddlKeyType, nameof(ApiKeyType.Other))
            },
            new Hideable(
                new SlimFormField("Other permissions:",
                    new Div(chkAllowPackagePromotionApi),
                    new Div(chkAllowRepackagingApi)
                )
            )
            {
                Hideable.ShowIf(ddlKeyType, nameof(ApiKeyType.Other))
            },
            new SlimFormField("Expiration:", txtExpiration),
            new SlimFormField("Status:", chkEnabled),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(RotateApiKeyPage.BuildUrl(this.ApiKeyId ?? 0), "Rotate...") { Solid = false, Color = ButtonColor.Warn })
                {
                    // Rotate appears only for a loaded key under Enterprise, and only if custom
                    // keys are off, hashed storage is on, or the key already has stored bytes.
                    Visible = key is not null
                        && LicensingInformation.IsEnterpriseEdition
                        && (!ProGetConfig.Api.CustomKeys || ProGetConfig.Api.UseHashedStorage || keyData?.ApiKey_Bytes is not null)
                },
                new PostBackButtonLink(keyData is null ? "Create API Key" : "Save API Key", () =>
                {
                    ApiKeyTypeOptions options;
                    // The selected value is the enum name set by the options above.
                    switch (ddlKeyType.SelectedValue)
                    {
                        case nameof(ApiKeyType.System):
                            options = new SystemApiKeyOptions(chkAllowSystemAndNativeApi.Checked, chkAllowFeedsApi.Checked, chkAllowSbomApi.Checked, chkAllowSbomUpload.Checked);
                            break;

                        case nameof(ApiKeyType.Feed):
                            // Each list stays null unless something of its kind is selected. For
                            // example, "F5" and "G2" give feedIds [5] and feedGroupIds [2]. An
                            // empty selection passes null for both, matching the "all feeds"
                            // placeholder.
                            List<int>? feedIds = null;
                            List<int>? feedGroupIds = null;
                            foreach (var feed in ddlFeedScope.SelectedValues)
                            {
                                // Values with neither prefix, such as the "" that GetSelectedFeeds
                                // returns, are skipped.
                                if (feed?.StartsWith('F') == true)
                                    (feedIds ??= []).Add(int.Parse(feed[1..]));
                                else if (feed?.StartsWith('G') == true)
                                    (feedGroupIds ??= []).Add(int.Parse(feed[1..]));
                            }

                            options = new FeedApiKeyOptions(
                                feedIds?.ToArray(),
                                feedGroupIds?.ToArray(),
                                chkViewDownload.Checked,
                                chkAdd.Checked,
                                chkPromote.Checked,
                                chkOverwriteDelete.Checked
                            );
                            break;

                        case nameof(ApiKeyType.Personal):
                            options = new PersonalApiKeyOptions(txtFeedApiUser.Value);
                            break;

                        case nameof(ApiKeyType.Other):
                        // A null or unknown selection is also saved as an Other key.
                        default:
                            // The last argument is true when either SBOM checkbox is checked; the
                            // one before it uses only the SBOM API checkbox.
                            options = new OtherApiKeyOptions(
                                txtFeedApiUser.Value,
                                chkAllowSystemAndNativeApi.Checked,
                                chkAllowFeedManagementApi.Checked,
                                chkAllowPackagePromotionApi.Checked,
                                chkAllowRepackagingApi.Checked,
                                chkAllowSbomApi.Checked,
                                chkAllowSbomApi.Checked || chkAllowSbomUpload.Checked
                            );
                            break;
                    }

                    // Blank or whitespace-only input is stored as null.
                    var displayName = txtName.Value.Trim().NullIf(string.Empty);
                    var description = txtDescription.Value.Trim().NullIf(string.Empty);
                    // The chosen date is taken at local midnight and then converted to UTC.
                    var expiration = txtExpiration.Value?.ToDateTime(TimeOnly.MinValue).ToUniversalTime();

                    string? urlToRedirectTo = null;

                    if (ProGetConfig.Api.UseHashedStorage)
                    {
                        // This branch handles key creation when hashed storage is enabled.
                        var apiKeyRaw = keyData?.ApiKey_Bytes;
                        // An existing hashed key keeps its bytes. A new value is generated only
                        // when no bytes are stored, which covers a new key and a key stored as
                        // text. The raw value then goes only into the redirect URL, and only its
                        // hash is saved.
                        if (apiKeyRaw is null)
                        {
                            var key = ProGetApiKey.GenerateKey();
                            urlToRedirectTo = DisplayApiKeyPage.BuildUrl(apiKey: key);
                            apiKeyRaw = ProGetApiKey.HashApiKey(key);
                        }

                        // Under hashed storage the text is always passed as null.
                        ProGetApiKey.CreateOrUpdateApiKey(keyData?.ApiKey_Id, keyText: null, keyBytes: apiKeyRaw, name: displayName, description: description, expirationDate: expiration, options: options, disabled: !chkEnabled.Checked);

                    }
                    else
                    {
                        // Key text typed by the user is used as entered, after trimming; a blank
                        // field gets a generated key instead.
                        var apiKeyText = txtKey.Value.Trim().NullIf(string.Empty);
                        if (apiKeyText is null)
                        {
                            apiKeyText = ProGetApiKey.GenerateKey();
                            urlToRedirectTo = DisplayApiKeyPage.BuildUrl(apiKey: apiKeyText);
                        }

                        ProGetApiKey.CreateOrUpdateApiKey(keyData?.ApiKey_Id, keyText: apiKeyText, keyBytes: null, name: displayName, description: description, expirationDate: expiration, options: options, disabled: !chkEnabled.Checked);
                    }

                    // A redirect happens only when a key value was generated here, so the user can
                    // see it; all other saves just close the modal.
                    if (urlToRedirectTo is not null)
                    {
                        this.Context.Response.Redirect(urlToRedirectTo);
                    }
                    else
                    {
                        this.CloseModalWindow();
                    }
                }),
                new CloseModalButtonLink()
            )
        );

        // Stored feed rows take precedence, and groups are used only when no task row names a
        // feed. A new key, or one with neither, gets [""].
        string[] GetSelectedFeeds()
        {
            if (keyData is null || keyTasks is null)
                return [""];

            var feeds = keyTasks.Where(t => t.Feed_Id.HasValue).Select(t => "F" + t.Feed_Id).Distinct().ToArray();
            if (feeds is [_, ..])
                return feeds;

            var groups = keyTasks.Where(t => t.FeedGroup_Id.HasValue).Select(t => "G" + t.FeedGroup_Id).Distinct().ToArray();
            if (groups is [_, ..])
                return groups;

            return [""];
        }
    }
}
