/*
 * Renders an administration page that lists every stored API key in a table, with edit, delete and
 * logs links on each row and a button for creating a new key. CreateChildControls reads the key
 * rows from the database and turns each row's persisted configuration XML into an ApiKey. It then
 * passes that object to GetDescription, which builds the cell summarising which APIs the key may
 * call. The page requires the ManageSecurity task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Security;
namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys
{
    [CanonicalUrl("/administration/api-keys")]
    [PageTitle("API Keys")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class ApiKeysOverviewPage : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ApiKeysOverviewPage>();
        protected override void CreateChildControls()
        {
            // The projection is materialized with ToList so that the table query and the empty
            // check below share one list, and each configuration is deserialized only once.
            var keyData = new DB.Context().ApiKeys_GetApiKeys()
                .Select(k => new
                {
                    Data = k,
                    Key = (ApiKey)k.ApiKey_Configuration.DeserializeFromPersistedObjectXml()
                })
                .ToList();

            var table = new StyledTable(
                new StyledTableHeaderRow("Key", "Accessible APIs", new StyledTableHeaderCell(" ") { Style = "width: 130px;" }),
                from k in keyData
                select new StyledTableRow(
                    new Div(
                        k.Data.ApiKey_Text,
                        new P(k.Data.ApiKey_Description ?? "") { Style = "font-size: 11px; margin: 0;" }
                    ),
                    this.GetDescription(k.Key),
                    new ActionButtonContainer(
                        new ModalHyperLink(EditApiKeyPage.BuildUrl(k.Data.ApiKey_Id), "edit"), " | ",
                        new ModalHyperLink(DeleteApiKeyPage.BuildUrl(k.Data.ApiKey_Id), "delete"),
                        " | ",
                        new A(ApiKeyLogsPage.BuildUrl(k.Data.ApiKey_Id), "logs")
                    )
                ),
                new StyledTableRow(new StyledTableCell("There are no API keys configuration in the system.") { ColumnSpan = 3 }) { Visible = keyData.Count == 0 }
            );
            // UpdateOnClose refreshes the table after the create modal closes, so a new key shows
            // up without reloading the page.
            this.MainContent.Add(
               new SimpleAdministrationBanner(this.Title),
               new ContentContainer(
                   new ApiKeysTabs(ApiKeysTabs.SelectedTab.ApiKeys),
                   table,
                   new ActionButtonContainer(
                       new OpenModalButtonLink(EditApiKeyPage.BuildUrl(), "Create API Key")
                       {
                           UpdateOnClose = table
                       }
                   )
               )
           );
        }

        private StyledTableCell GetDescription(ApiKey key)
        {
            // This uses reflection and treats every readable and writable bool property as a
            // permission flag, so any other such bool property on ApiKey also counts. A type with
            // no such properties yields true, because All returns true on an empty sequence.
            bool allowsAll = key.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && p.PropertyType == typeof(bool))
                .Select(p => (bool)p.GetValue(key))
                .All(t => t);

            if (allowsAll)
            {
                return new StyledTableCell(new InfoBlock("Unrestricted access") { BlockType = InfoBlockType.Warning, Solid = false });
            }

            // The capacity of 10 is only an initial size; the list still grows if more flags are
            // added.
            var descriptions = new List<string>(10);

            if (key.AllowNativeApi)
            {
                descriptions.Add("Native API");
            }
            if (key.AllowPackagePromotionApi)
            {
                descriptions.Add("Package Promotion API");
            }
            if (key.AllowWebhooksApi)
            {
                descriptions.Add("Webhooks API");
            }
            if (key.AllowFeedManagementApi)
            {
                descriptions.Add("Feed Management API");
            }
            if (key.AllowConnectorHealthApi)
            {
                descriptions.Add("Connector Health API");
            }
            if (key.AllowFeedApi)
            {
                descriptions.Add("Feed API");
            }
            if (key.AllowRepackagingApi)
            {
                descriptions.Add("Repackaging API");
            }

            // A key with every flag false still appears in the list, marked as blocked.
            if (descriptions.Count == 0)
            {
                return new StyledTableCell(new InfoBlock("Key blocked from all access") { BlockType = InfoBlockType.Error, Solid = false });
            }

            // For example, if only AllowNativeApi and AllowFeedApi are set and ImpersonateUser is
            // "builder", the cell reads "Native API, Feed API (as builder)".
            var description = string.Join(", ", descriptions);
            if (!string.IsNullOrEmpty(key.ImpersonateUser))
            {
                description = $"{description} (as {key.ImpersonateUser})";
            }

            return new StyledTableCell(description);
        }
    }
}
