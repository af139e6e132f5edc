/*
 * Shows a modal that tells Docker users to map the embedded PostgreSQL database and backup
 * directories to volumes before migrating. It gives a sample docker run command and a
 * documentation link, then offers two buttons: one continues to the PostgreSQL migration page and
 * the other closes the modal. It only builds markup and keeps no state.
 */
using Privobex.ProGet.Data.Embedded;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database.Migration;

[CanonicalUrl("/administration/database/migrate-to-postgres/docker")]
[ModalPage(Height = 400)]
[PageTitle("Let's Double-check Volume Mappings")]
[SecuredTaskRequired(ProGetSecuredTask.ViewAdministration)]
internal sealed class MigrateToPostgresOnDockerPage : ProGetSimplePage
{
    /// <summary>
    /// Gives other pages the URL of this modal.
    /// </summary>
    public static string BuildUrl() => HttpArgs.HttpArgumentProvider.BuildUrl<MigrateToPostgresOnDockerPage>();
    protected override void CreateChildControls()
    {
        // The nowrap style keeps each path on one line inside the paragraph. The volume paths in
        // the sample command are the same two paths named in the text, alongside the packages
        // volume.
        this.MainContent.Add(
            new P("When using the embedded PostgreSQL database backend, you will need to specify a ", new Element("code", "/var/proget/database") { Style = "word-wrap: normal; white-space: nowrap;" }, " volume to store the database itself and a ", new Element("code", "/var/proget/backups") { Style = "word-wrap: normal; white-space: nowrap;" }, " volume to specify backups of the database."),
            new P("Otherwise, your new database will not be persisted on container restarts. For example,"),
            new Pre(new ConsoleCode("docker run -d --name=proget --restart=unless-stopped \\\n-v ./proget-packages:/var/proget/packages \\\n-v ./proget-database:/var/proget/database  \\\n-v ./proget-backups:/var/proget/backups \\\n-p 8624:80  \\\nproget.privobex.com/productimages/privobex/proget:latest")),
            new P("See the ", PrivobexDocsLink.LinuxDocker("Docker Installation Guide"), " for more information."),
            new ActionButtonContainer(
                new ButtonLinks.ButtonLink(MigrateToPostgresPage.BuildUrl(), "Begin PostgreSQL Migration »") { Solid = true },
                new CloseModalButtonLink()
            )
        );
    }
}
