/*
 * Lists the signed-in user's personal API keys, and gives administrators a panel that turns the
 * feature on or off for everyone. CreateChildControlsAsync runs its redirect checks first. It then
 * loads the keys whose type is Personal and whose impersonated user is the current user name,
 * renders one row per key, and adds a create button. The delete links in those rows call the Ajax
 * method Delete, which removes a key only when its impersonated user matches the caller.
 * ValidatePrivileges is empty, so the checks inside the page are the only access rules shown here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Users
{
    using ApiKeys = Privobex.ProGet.Data.Tables.ApiKeys;

    [CanonicalUrl("/users/api-key")]
    [PageTitle("Personal API Keys")]
    internal sealed class ListPersonalApiKeysPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListPersonalApiKeysPage>();

        protected override async Task CreateChildControlsAsync()
        {
            // Computed before the anonymous check because it is used twice: to let admins past a
            // disabled feature and to show the admin panel.
            var isAdmin = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageServerSettings);

            if (WebUserContext.IsAnonymous)
            {
                // Each redirect is followed by a return, so no controls are built for a request
                // that is being sent elsewhere.
                this.Context.Response.Redirect(LogInPage.BuildUrl(true));
                return;
            }
            // Non-admins only reach the list while the feature is enabled. Admins always do.
            if (!ProGetConfig.Web.PersonalApiKeysEnabled && !isAdmin)
            {
                this.Context.Response.Redirect(RootPage.BuildUrl());
                return;
            }

            // The label is chosen from the setting at render time. The click flips the setting and
            // redirects to this page, so the label and the enabled/disabled text re-render with
            // the new state.
            var btnToggleFeature = new PostBackButtonLink((ProGetConfig.Web.PersonalApiKeysEnabled ? "Disable" : "Enable") + " Personal API Keys", () =>
            {
                ProGetConfig.Web.PersonalApiKeysEnabled = !ProGetConfig.Web.PersonalApiKeysEnabled;
                this.Context.Response.Redirect(BuildUrl());
            });

            var currentKeys = await GetPersonalApiKeysForCurrentUserAsync();

            var tblKeys = new AhTable(
                new AhTableHeaderRow(
                    "Key",
                    "Description",
                    "Expiration",
                    new AhTableHeaderCell("Last Used") { Visible = LicensingInformation.IsEnterpriseEdition },
                    new AhTableHeaderCell(" ") { Style = "width: 130px;" }
                )
            );

            // Each row's delete link sets UpdateOnClose to this table, so the table refreshes
            // after a delete. The same is done for the create button below.
            tblKeys.Body.Rows.AddRange(
                currentKeys.Select(k => new AhTableRow(
                    new ModalHyperLink(EditPersonalApiKeyPage.BuildUrl(k.ApiKey_Id), AH.CoalesceString(k.ApiKey_Name, $"(id={k.ApiKey_Id})")),
                    k.ApiKey_Description ?? "",
                    GetExpiry(k),
                    GetLastUsed(k),
                    new ActionButtonContainer(new ActionHyperLink(ActionHandlerDirective.Create<int>(Delete, k.ApiKey_Id), "delete") { UpdateOnClose = tblKeys, ConfirmationMessage = "Are you sure you want to permanently delete this key?" })
                ))
            );
            // With no keys, a single message row replaces the data rows.
            if (currentKeys.Count == 0)
            {
                tblKeys.AddRow(
                    new AhTableRow(
                        new AhTableCell("You have no personal API Keys.") { ColumnSpan = 3 }
                    )
                );
            }


            AhControls.Add(
                this.MainContent,
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    new InfoBox(
                        InfoBoxType.Information,
                        new P("This page allows you to create and delete limited access ", PrivobexDocsLink.ApiKeys("API Keys for Feeds"), " that are associated with your user name. Note that, instead of creating an API Key, you can also use ", new Element("code", WebUserContext.UserInfo.Name + ":your-password"), " wherever an API key would otherwise be required."),
                        new P("However, ProGet Free Edition does not support Personal API Keys, so users will not be able to create them on this page.") { Visible = LicensingInformation.IsFreeConnectorsInclused }
                    ),
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H2("Note for ProGet Administrators"),
                        new P("Personal API Keys are intended for non-administrators to manage their own API keys. Because you have Admin_ConfigureProGet permission, you can always see this page (as well as this note), and you can ", new A(ListApiKeysPage.BuildUrl(), "view all personal API Keys in ProGet")),
                        new P("This feature is currently ", new B(ProGetConfig.Web.PersonalApiKeysEnabled ? "enabled" : "disabled"), ", and non-administrators can visit this page."),
                        new ActionButtonContainer(btnToggleFeature)
                    ) { Visible = isAdmin },
                    tblKeys,
                    new ActionButtonContainer(new OpenModalButtonLink(EditPersonalApiKeyPage.BuildUrl(), "Create Personal API Key") { UpdateOnClose = tblKeys })
                )
            );
        }

        /// <summary>
        /// Returns without doing anything for anonymous users or when the license check fails. A
        /// key is deleted only when its impersonated user equals the caller's name, so passing
        /// another user's key id has no effect.
        /// </summary>
        [AjaxMethod]
        private static void Delete(int id)
        {
            if (WebUserContext.IsAnonymous || LicensingInformation.IsFreeEditionOrInvalid)
                return;

            var key = DB.ApiKeys_GetApiKey(id).ApiKey_Configuration.Value;
            if (key.ImpersonateUser == WebUserContext.UserInfo.Name)
            {
                DB.ApiKeys_DeleteApiKey(id);
            }
        }
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        /// <summary>
        /// Returns an empty collection when there is no user name, before any query. Otherwise it
        /// loads every key and filters them in memory on type and impersonated user.
        /// </summary>
        private static async Task<IReadOnlyCollection<ApiKeys>> GetPersonalApiKeysForCurrentUserAsync()
        {
            var currentUser = WebUserContext.UserInfo?.Name;
            if (string.IsNullOrEmpty(currentUser))
                return Array.Empty<ApiKeys>();

            var keys = await DB.ApiKeys_GetApiKeysAsync().ConfigureAwait(false);

            return keys.ApiKeys.Where(k => k.ApiKey.ApiKeyType == ApiKeyType.Personal && k.ApiKey.ImpersonateUser == currentUser).ToList();
        }

        /// <summary>
        /// Picks the expiry display. Outside Enterprise edition it is an info block saying no
        /// expiry is set. With no date it is plain italic text. A date at or before now becomes an
        /// error block, one within 14 days becomes a warning, and a later date becomes a plain
        /// string. For example, an expiry 10 days out gives a warning and one 20 days out gives
        /// plain text.
        /// </summary>
        private static object GetExpiry(ApiKeys key)
        {
            InfoBlock infoBlock;
            if (!LicensingInformation.IsEnterpriseEdition)
            {
                infoBlock = InfoBlock.Info(new I("expiry not set"));
            }
            else if (!key.Expiration_Date.HasValue)
            {
                return new I("expiry not set");
            }
            else if (key.Expiration_Date.Value <= DateTime.UtcNow)
            {
                infoBlock = InfoBlock.Error(key.Expiration_Date.Value.ToShortDateString());
            }
            else if (key.Expiration_Date.Value <= DateTime.UtcNow.AddDays(14))
            {
                infoBlock = InfoBlock.Warning(key.Expiration_Date.Value.ToShortDateString());
            }
            else
            {
                return key.Expiration_Date.Value.ToShortDateString();
            }

            // Only the three info-block branches reach here. The branches that return early skip
            // this styling.
            infoBlock.Solid = false;
            return infoBlock;
        }

        /// <summary>
        /// Outside Enterprise edition this returns an invisible cell, which matches the hidden
        /// "Last Used" header. Otherwise it returns "Unused" when there is no date. A date 30 or
        /// more days back becomes an info block titled "More than 30 days ago", and a recent date
        /// is a plain string. For example, a key used 45 days ago gets the block and one used 5
        /// days ago gets plain text.
        /// </summary>
        private static object GetLastUsed(ApiKeys key)
        {
            if (!LicensingInformation.IsEnterpriseEdition)
            {
                var elem = new AhTableCell(new InfoBlock(InfoBlockType.Unknown, "Hidden") { Title = "This is hidden in ProGet Free and ProGet Basic editions", Solid = false }) { Visible = false };
                return elem;
            }

            if (!key.LastUsed_Date.HasValue)
            {
                return new InfoBlock(InfoBlockType.Information, "Unused") { Title = "Unused", Solid = false };
            }
            else if (key.LastUsed_Date.Value <= DateTime.UtcNow.AddDays(-30))
            {
                return new InfoBlock(InfoBlockType.Information, key.LastUsed_Date.Value.ToShortDateString()) { Title = "More than 30 days ago", Solid = false };
            }
            else
            {
                return key.LastUsed_Date.Value.ToShortDateString();
            }
        }
    }
}
