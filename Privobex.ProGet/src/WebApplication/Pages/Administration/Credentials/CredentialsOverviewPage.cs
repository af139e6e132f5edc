/*
 * Shows stored credential records in a table, split by the ShowFeedImportServicesOnly query value
 * into feed import services or all other credentials. CreateChildControls loads every credential
 * row and drops those whose persisted XML is not a SecureCredentials type. It deserializes the
 * rest once to decide which group each row belongs to, then passes the kept rows to BuildTable.
 * BuildRow deserializes each row again to fill the description and type cells, and links every row
 * to the edit and delete pages. In feed import mode the title changes and the create button is
 * hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.FeedImporters;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using CredentialsEntity = Privobex.ProGet.Data.Tables.Credentials;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Credentials;

[SecuredTaskRequired(ProGetSecuredTask.ManageCredentials)]
[CanonicalUrl("/administration/credentials")]
[PageTitle("Domain Credentials")]
internal sealed class CredentialsOverviewPage : ProGetSimplePage
{
    /// <summary>
    /// Optional, so the page also loads without it and stays false. When true, the page switches to
    /// feed import service mode.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool ShowFeedImportServicesOnly { get; set; }

    public static string BuildUrl(bool? showFeedImportServicesOnly = null) => HttpArgumentProvider.BuildUrl<CredentialsOverviewPage>(Arg("ShowFeedImportServicesOnly", showFeedImportServicesOnly));

    /// <summary>
    /// Picks the Type cell in three steps. A null value, which BuildRow passes when deserialization
    /// failed, gives a red "Unknown" block. A LegacyUsernameCredential gives an error-styled block
    /// with its display name. Any other type gives plain text: the DisplayName attribute if
    /// present, otherwise the CLR type name, so an unattributed class Foo shows "Foo".
    /// </summary>
    private static AhTableCell GetTypeDisplay(SecureCredentials? creds)
    {
        if (creds == null)
            return new AhTableCell(new InfoBlock("Unknown") { BlockType = InfoBlockType.Error, Solid = false });

        if (creds is LegacyUsernameCredential)
            return new AhTableCell(new InfoBlock(creds.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? "Legacy Username/Password") { BlockType = InfoBlockType.Error, Solid = false });

        return new AhTableCell(creds.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? creds.GetType().Name);
    }
    /// <summary>
    /// Builds the four cells in the same order as the BuildTable header: edit link, description,
    /// type and delete button.
    /// </summary>
    private static AhTableRow BuildRow(CredentialsEntity c)
    {
        SecureCredentials? credentials = null;
        AhTableCell descriptionCell;

        try
        {
            // If this throws, credentials stays null, so GetTypeDisplay shows "Unknown" and the
            // description cell shows the exception message.
            credentials = Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(c.Configuration_Xml);
            // GetDescription may return null. The ?. then passes null to LiteralHtml instead of
            // throwing.
            descriptionCell = new AhTableCell(new LiteralHtml(credentials.GetDescription()?.ToHtml()));
        }
        catch (Exception ex)
        {
            descriptionCell = new AhTableCell(new Privobex.Web.Controls.SimpleHtml.Span("Error loading: ", new Privobex.Web.Controls.SimpleHtml.I(ex.Message)));
        }

        return new AhTableRow(
            new ModalHyperLink(EditCredentialPage.BuildUrl(c.Credential_Id), c.Credential_Name),
            descriptionCell,
            GetTypeDisplay(credentials),
            new ActionButtonContainer(
                new SmallDeleteButton
                {
                    Href = DeleteCredentialPage.BuildUrl(c.Credential_Id)
                }
            )
        );
    }

    /// <summary>
    /// The fourth header is blank because that column holds only the delete button. EmptyRowMessage
    /// is shown when the filtered list has no rows.
    /// </summary>
    private AhTable BuildTable(IList<CredentialsEntity> credentials)
    {
        return new AhTable(
            new AhTableHeaderRow("Name", "Description", "Type", ""),
            credentials.Select(BuildRow).ToArray()
        )
        {
            ID = "tblCredentials",
            EmptyRowMessage = "There are no resource credentials that match the specified criteria."
        };
    }
    protected override void CreateChildControls()
    {
        if (this.ShowFeedImportServicesOnly)
            this.Title = "Feed Import Service Credentials";

        // throwIfInvalid: false makes rows whose XML is not a SecureCredentials type drop out here
        // without throwing. The tuple keeps the entity for display and the runtime object for the
        // type test. The filter keeps only FeedImportService objects in feed mode and excludes
        // them otherwise, so each kept row falls in exactly one of the two views.
        var credentials = DB.Credentials_GetCredentials()
            .Where(c => Persistence.IsTypeOrSubclass<SecureCredentials>(c.Configuration_Xml, throwIfInvalid: false))
            .Select(c => (Entity: c, Runtime: Persistence.DeserializeFromPersistedObjectXml(c.Configuration_Xml)))
            .Where(c => 
                this.ShowFeedImportServicesOnly && c.Runtime is FeedImportService
                || !this.ShowFeedImportServicesOnly && c.Runtime is not FeedImportService
                )
            .Select(c => c.Entity)
            .ToList();

        // The table is built before it is added so that the create button can hand it to
        // ToModalLink.
        var table = this.BuildTable(credentials);

        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() }
                    },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                table,
                new ActionButtonContainer(
                    new ButtonLink(EditCredentialPage.BuildUrl(), "Create Credential").ToModalLink(table)
                )
                { 
                    // Credentials cannot be created from the feed import view.
                    Visible = !this.ShowFeedImportServicesOnly
                }
            )
        );
    }
}
