/*
 * Lists the signed-in user's personal API keys in a table with edit and delete links, and lets
 * holders of the configure permission switch the personal-key feature on or off.
 * CreateChildControlsAsync first redirects anonymous users to log in, and sends non-admins to the
 * root when the feature is off. It then loads keys through GetPersonalApiKeysForCurrentUserAsync
 * and formats each row with the two date helpers. The table object is the refresh target of the
 * delete link and the create button. Delete runs as a separate AJAX call with its own user checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Users;

[CanonicalUrl("/users/api-key")]
[PageTitle("Personal API Keys")]
internal sealed class ListPersonalApiKeysPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListPersonalApiKeysPage>();

    protected override async Task CreateChildControlsAsync()
    {
        // Computed before the anonymous check because both the feature gate below and the
        // visibility of the admin note depend on it.
        var isAdmin = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Administration_ConfigureProGet);

        if (WebUserContext.IsAnonymous)
        {
            // Each redirect is followed by a return so no controls are built for a request that is
            // leaving the page.
            this.Context.Response.Redirect(LogInPage.BuildUrl(true));
            return;
        }

        if (!ProGetConfig.Web.PersonalApiKeysEnabled && !isAdmin)
        {
            this.Context.Response.Redirect(RootPage.BuildUrl());
            return;
        }

        // The label reflects the setting at render time. The click handler re-checks the
        // permission before flipping the flag, then redirects to this page so the label and the
        // enabled/disabled note are rebuilt from the new value.
        var btnToggleFeature = new PostBackButtonLink((ProGetConfig.Web.PersonalApiKeysEnabled ? "Disable" : "Enable") + " Personal API Keys", () =>
        {
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Administration_ConfigureProGet))
                ProGetConfig.Web.PersonalApiKeysEnabled = !ProGetConfig.Web.PersonalApiKeysEnabled;
            this.Context.Response.Redirect(BuildUrl());
        });

        var keys = await GetPersonalApiKeysForCurrentUserAsync();

        var tblKeys = new AhTable(
            new AhTableHeaderRow("Key", "Description", "Expiration", new AhTableHeaderCell("Last Used") { Visible = LicensingInformation.IsEnterpriseEdition }, new AhTableHeaderCell(" ") { Style = "width: 130px;" }),
            []
        );

        tblKeys.Body.Rows.AddRange(
            keys.Select(
                k => new AhTableRow(
                    new ModalHyperLink(EditPersonalApiKeyPage.BuildUrl(k.ApiKey_Id), AH.CoalesceString(k.ApiKey_Name, $"(id={k.ApiKey_Id})")),
                    k.ApiKey_Description ?? "",
                    GetFormattedExpirationDate(k),
                    GetFormattedLastUsedDate(k),
                    new ActionButtonContainer(
                        new ActionHyperLink(ActionHandlerDirective.Create<int>(Delete, k.ApiKey_Id), "delete")
                        {
                            UpdateOnClose = tblKeys,
                            ConfirmationMessage = "Are you sure you want to permanently delete this key?",
                        })
                )
            )
        );

        if (keys.Count == 0)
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
                    InfoBoxType.Normal,
                    new P("This page allows you to create and delete limited access ", PrivobexDocsLink.ApiKeys("API Keys for Feeds"), " that are associated with your user name. Note that, instead of creating an API Key, you can also use ", new Element("code", WebUserContext.UserInfo.Name + ":your-password"), " wherever an API key would otherwise be required."),
                    new P("However, ProGet Free Edition does not support Personal API Keys, so users will not be able to create them on this page.") { Visible = LicensingInformation.IsFreeConnectorsInclused }
                ),
                new InfoBox(
                    InfoBoxType.Warning,
                    [
                        new H2("Note for ProGet Administrators"),
                        new P("Personal API Keys are intended for non-administrators to manage their own API keys. Because you have Admin_ConfigureProGet permission, you can always see this page (as well as this note), and you can ", new A(ListApiKeysPage.BuildUrl(), "view all personal API Keys in ProGet"), "."),
                        new P("This feature is currently ", new B(ProGetConfig.Web.PersonalApiKeysEnabled ? "enabled" : "disabled"), ", and non-administrators can visit this page."),
                        new ActionButtonContainer(btnToggleFeature)
                    ])
                { Visible = isAdmin },
                tblKeys,
                new ActionButtonContainer(new OpenModalButtonLink(EditPersonalApiKeyPage.BuildUrl(), "Create Personal API Key") { UpdateOnClose = tblKeys })
            )
        );
    }

    [AjaxMethod]
    private static void Delete(int id)
    {
        if (WebUserContext.IsAnonymous || LicensingInformation.IsFreeEditionOrInvalid)
            return;

        // Deletes only when the key impersonates the current user's name; a key belonging to
        // anyone else is left in place and no error is raised.
        var key = DB.ApiKeys_GetApiKey(id).ApiKey_Configuration.Value;
        if (key.ImpersonateUser == WebUserContext.UserInfo.Name)
        {
            DB.ApiKeys_DeleteApiKey(id);
        }
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    internal static object GetFormattedExpirationDate(Privobex.ProGet.Data.Tables.ApiKeys k)
    {
        InfoBlock block;

        // Outside Enterprise every key shows a muted "expiry not set" block. In Enterprise, no
        // date gives plain italics and a date at or before now gives an error block. A date within
        // 14 days, e.g. a key expiring in 10 days, gives a warning, and later dates are plain
        // text.
        if (!LicensingInformation.IsEnterpriseEdition)
            block = InfoBlock.Info(new I("expiry not set"));
        else if (k.Expiration_Date == null)
            return new I("expiry not set");
        else if (k.Expiration_Date.Value <= DateTime.UtcNow)
            block = InfoBlock.Error(k.Expiration_Date.Value.ToShortDateString());
        else if (k.Expiration_Date.Value <= DateTime.UtcNow.AddDays(14))
            block = InfoBlock.Warning(k.Expiration_Date.Value.ToShortDateString());
        else
            return k.Expiration_Date.Value.ToShortDateString();

        // Only the three block branches reach here, and each is drawn in the non-solid style.
        block.Solid = false;
        return block;
    }

    internal static object GetFormattedLastUsedDate(Privobex.ProGet.Data.Tables.ApiKeys k)
    {
        // Returns a hidden cell rather than nothing so each row keeps the header's cell count; the
        // header's Last Used cell is likewise hidden outside Enterprise.
        if (!LicensingInformation.IsEnterpriseEdition)
        {
            var cell = new AhTableCell(new InfoBlock(InfoBlockType.Disabled, "Hidden") { Title = "This is hidden in ProGet Free and ProGet Basic editions", Solid = false });
            ((SimplePageControl)cell).Visible = false;
            return cell;
        }

        if (k.LastUsed_Date == null)
            return new InfoBlock(InfoBlockType.Info, "Unused") { Title = "Unused", Solid = false };

        // A key last used 45 days ago lands here and is shown muted with a "More than 30 days ago"
        // tooltip; one used yesterday falls through to the plain date below.
        if (k.LastUsed_Date.Value <= DateTime.UtcNow.AddDays(-30))
            return new InfoBlock(InfoBlockType.Info, k.LastUsed_Date.Value.ToShortDateString()) { Title = "More than 30 days ago", Solid = false };

        return k.LastUsed_Date.Value.ToShortDateString();
    }

    private static async Task<IReadOnlyCollection<Privobex.ProGet.Data.Tables.ApiKeys>> GetPersonalApiKeysForCurrentUserAsync()
    {
        string currentUser = WebUserContext.UserInfo?.Name;
        // With no signed-in name there is nothing to match, so an empty list is returned without
        // querying the database.
        if (string.IsNullOrEmpty(currentUser))
        {
            return [];
        }

        var keys = await DB.ApiKeys_GetApiKeysAsync().ConfigureAwait(false);

        // Keeps only personal-type keys whose impersonated user equals the current name under
        // case-sensitive string equality.
        return keys.ApiKeys.Where(k => k.ApiKey.ApiKeyType == ApiKeyType.Personal && k.ApiKey.ImpersonateUser == currentUser).ToList();
    }
}
