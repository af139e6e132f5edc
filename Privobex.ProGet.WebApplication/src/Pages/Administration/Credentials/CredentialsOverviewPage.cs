/*
 * Lists the stored credentials in a table, split by the ShowFeedImportServicesOnly query flag into
 * either feed import service credentials or all other secure credentials. CreateChildControls
 * loads every credential row, keeps those whose configuration XML is a SecureCredentials type,
 * deserializes each to sort it into one group, and hands the kept rows to BuildTable. BuildTable
 * maps each row through BuildRow, which deserializes the XML again to fill the description and
 * type cells, turning a failure into an error message instead of breaking the page.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.FeedImporters;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.AttributeHelpers;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Credentials;

[SecuredTaskRequired(ProGetSecuredTask.ManageCredentials)]
[CanonicalUrl("/administration/credentials"), PageTitle("Domain Credentials")]
internal sealed class CredentialsOverviewPage : ProGetSimplePage
{
    /// <summary>
    /// Optional, so a request without it leaves the flag at false and the page lists the
    /// credentials that are not feed import services.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool ShowFeedImportServicesOnly { get; set; }

    public static string BuildUrl(bool? showFeedImportServicesOnly = null) => HttpArgumentProvider.BuildUrl<CredentialsOverviewPage>(Arg("ShowFeedImportServicesOnly", showFeedImportServicesOnly));

    /// <summary>
    /// Picks the Type cell content. Null, meaning deserialization failed in BuildRow, shows an
    /// "Unknown" warning. Legacy username credentials are shown as a warning. Any other type shows
    /// its DisplayName attribute, falling back to the bare class name.
    /// </summary>
    private static AhTableCell GetTypeDisplay(SecureCredentials? creds)
    {
        if (creds is null)
            return new AhTableCell(new InfoBlock("Unknown") { BlockType = InfoBlockType.Warning, Solid = false });
        else if (creds is LegacyUsernameCredential)
            return new AhTableCell(new InfoBlock(creds.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? "Legacy Username/Password") { BlockType = InfoBlockType.Warning, Solid = false });
        else
            return new AhTableCell(creds.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? creds.GetType().Name);
    }
    private static AhTableRow BuildRow(Privobex.ProGet.Data.Tables.Credentials c)
    {
        // Stays null when deserialization throws, which makes GetTypeDisplay render the Unknown
        // warning for this row.
        SecureCredentials? creds = null;
        AhTableCell descriptionCell;
        try
        {
            creds = Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(c.Configuration_Xml, true);
            descriptionCell = new AhTableCell(new LiteralHtml(creds.GetDescription()?.ToHtml()));
        }
        catch (Exception ex)
        {
            // Catching here keeps one unreadable credential from failing the whole table, and the
            // row still gets its name link and delete button.
            descriptionCell = new(new Span("Error loading: ", new I(ex.Message)));
        }

        return new AhTableRow(
            new ModalHyperLink(
                EditCredentialPage.BuildUrl(c.Credential_Id),
                c.Credential_Name
            ),
            descriptionCell,
            GetTypeDisplay(creds),
            new ActionButtonContainer(
                new SmallDeleteButton()
                {
                    Href = DeleteCredentialPage.BuildUrl(c.Credential_Id)
                }
            )
        );
    }
    private AhTable BuildTable(IList<Privobex.ProGet.Data.Tables.Credentials> credentials)
    {
        var table = new AhTable(
            new AhTableHeaderRow(
                "Name",
                "Description",
                "Type",
                ""
            ),
            credentials.Select(BuildRow).ToArray()
        )
        {
            ID = "tblCredentials",
            EmptyRowMessage = "There are no resource credentials that match the specified criteria.",
        };

        return table;
    }

    protected override void CreateChildControls()
    {
        // Must run before the banner is built below, because the H1 reads this.Title.
        if (this.ShowFeedImportServicesOnly)
            this.Title = "Feed Import Service Credentials";

        // There are two filters. The first drops rows whose XML is not SecureCredentials or a
        // subclass. The second deserializes each remaining row once and keeps it only if being a
        // FeedImportService matches the flag. For example, with the flag false a FeedImportService
        // row is dropped and a plain username credential is kept.
        var resourceCredentialsTable = this.BuildTable(
            DB.Credentials_GetCredentials()
                .Where(
                    c =>
                        Persistence.IsTypeOrSubclass<SecureCredentials>(c.Configuration_Xml, false)
                )
                .Select(c => (c, serialized: Persistence.DeserializeFromPersistedObjectXml(c.Configuration_Xml)))
                .Where(c =>
                    (this.ShowFeedImportServicesOnly && c.serialized is FeedImportService)
                    || (!this.ShowFeedImportServicesOnly && c.serialized is not FeedImportService)
                )
                .Select(c => c.c)
                .ToList()
        );

        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb()
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                    },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                resourceCredentialsTable,
                new ActionButtonContainer(
                    new ButtonLink(
                        EditCredentialPage.BuildUrl(),
                        "Create Credential"
                    ).ToModalLink(resourceCredentialsTable)
                ) {
                    // Hidden in feed-import mode, so the Create Credential button appears only in
                    // the general view.
                    Visible = !this.ShowFeedImportServicesOnly
                }
            )
        );
    }
}
