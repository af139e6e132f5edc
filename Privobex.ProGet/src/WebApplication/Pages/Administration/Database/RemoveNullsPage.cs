/*
 * Offers a modal action that strips zero characters from the publisher user names stored for
 * package versions, but only when Postgres is not enabled. In that case the button runs one SQL
 * Server update on the configured connection and then closes the modal. When Postgres is enabled,
 * the page shows only a notice and a close button.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web;
using Privobex.Security;
using Privobex.UPack.Net;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database
{
    [ModalPage(Height = 250)]
    [PageTitle("Remove Invalid Characters")]
    [CanonicalUrl("/administration/database/remove-nulls")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageServerConfiguration)]
    internal sealed class RemoveNullsPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RemoveNullsPage>();

        protected override void CreateChildControls()
        {
            if (SharedConfig.PostgresEnabled)
            {
                this.MainContent.Add(
                    InfoBox.Warning(new P("This operation can only be performed on SQL Server.")),
                    new ActionButtonContainer(new CloseModalButtonLink()));
            }
            else
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new P("You can use this page to remove invalid characters from published by user names for packages. \nThis should only be necessary if directed to do so by Privobex support."),
                        new P("This may take a while if you have a large number of packages.")
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink("Remove Invalid Characters", async () =>
                        {
                            // The connection and command are disposed when the handler finishes.
                            // The update is sent as a single statement.
                            await using var conn = new SqlConnection(SharedConfig.ConnectionString);
                            await conn.OpenAsync();
                            // The WHERE clause casts each name to binary and matches rows whose
                            // bytes contain a 0x0000 pair. For those rows, RTRIM with NCHAR(0)
                            // removes zero characters from the end of the name only; for example,
                            // a name ending in two NCHAR(0) characters loses both.
                            await using var cmd = new SqlCommand(
                                "UPDATE [FeedPackageVersions]\n   SET [PublishedBy_User_Name] = RTRIM([PublishedBy_User_Name], NCHAR(0))\n WHERE CHARINDEX(0x0000, CAST([PublishedBy_User_Name] AS VARBINARY(MAX))) > 0",
                            conn);

                            await cmd.ExecuteNonQueryAsync();
                            // The modal closes only after the update returns. The affected row
                            // count is not used.
                            this.CloseModalWindow(true);
                        })
                        { Color = ButtonColor.Red },
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
