/*
 * Builds a modal for overwriting the database from an export file and provides two Ajax handlers.
 * A source select toggles between a browser upload and a path on the server. The handler URLs and
 * element IDs are passed as JSON to ImportDatabasePage.importDatabase in the page script. Import
 * validates the chosen source, saves an upload to a temp file and replies with the file path as
 * JSON. Restart reads a path from its query string and restarts the process to begin importing
 * that file.
 */
using System.Text.Json;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Microsoft.AspNetCore.Http;
using Element = Privobex.Web.Controls.Element;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database;

[SecuredTaskRequired(ProGetSecuredTask.ManageDatabase)]
[ModalPage]
[PageTitle("Import Database")]
[CanonicalUrl("/administration/database/import")]
[SandboxProhibited]
internal sealed class ImportDatabasePage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportDatabasePage>();

    protected override void CreateChildControls()
    {
        // The option values upload and file are the keys the two Hideables below match on.
        var sourceSelect = new Select(new Option("Upload file", "upload"), new Option("File on ProGet server", "file")) { ID = "ddlImportSource" };
        var filenameInput = new AhTextInput { Placeholder = "location of .ahdbexp/.ahbak file", ID = "txtFileName" };
        var fileUpload = new AhFileUpload { ID = "ctlUpload" };

        // The property names become the JSON keys the script function receives, so renaming one
        // changes what the script reads.
        var importArgs = new
        {
            importUrl = Privobex.Web.Handlers.Ajax.GetUrl(Import),
            restartUrl = Privobex.Web.Handlers.Ajax.GetUrl(Restart),
            sourceSelectId = sourceSelect.ID,
            fileNameInputId = filenameInput.ID,
            fileUploadId = fileUpload.ID,
            importButtonId = "btn-import-button",
            errorBlockId = "error-block"
        };

        var button = new ButtonLink("javascript:ImportDatabasePage.importDatabase(" + JsonSerializer.Serialize(importArgs) + ");", "Import Database")
        {
            Color = Privobex.Web.Controls.ButtonLinks.ButtonColor.Blue,
            ID = "btn-import-button"
        };

        // Only one input shows at a time: the upload control for upload, the path input for file.
        var uploadHideable = new Hideable(fileUpload);
        uploadHideable.Add(Hideable.ShowIf(sourceSelect, "upload"));
        var fileHideable = new Hideable(filenameInput);
        fileHideable.Add(Hideable.ShowIf(sourceSelect, "file"));

        // The status and error elements start hidden with display:none; error-block is the ID
        // passed to the script as errorBlockId.
        this.MainContent.Add(
            InfoBox.Warning(new P("Importing will ", new B("completely and permanently"), " overwrite your current database.")),
            InfoBox.Info(new P("You can also import a database export file using ", new Element("code", "proget database import --file={database export file}"), ".")),
            new InfoBox(InfoBoxType.Error) { Visible = false },
            new SlimFormField("Source:", sourceSelect),
            new SlimFormField("Exported database:",
                uploadHideable,
                fileHideable,
                new Div(new Div(new Div { ID = "upload-status" }) { ID = "progress" }) { ID = "status", Style = "display:none;" },
                new InfoBlock(InfoBlockType.Error, "") { ID = "error-block", Solid = false, Style = "display:none;" }
            ),
            new Privobex.Web.Controls.Layout.ActionButtonContainer(
                button,
                new CloseModalButtonLink()
            )
        );
    }

    [Privobex.Web.Handlers.AjaxMethod]
    public static void Import(AhHttpContext context)
    {
        string fileName;

        // Any uploadType other than file, including a missing one, takes the upload branch.
        if (context.Request.Form["uploadType"] == "file")
        {
            fileName = context.Request.Form["filename"] ?? string.Empty;
            // A server path must be non-blank, absolute and name an existing file; e.g. a relative
            // backup.ahbak fails the rooted check and returns a 500 naming it.
            if (string.IsNullOrWhiteSpace(fileName) || !Path.IsPathRooted(fileName) || !System.IO.File.Exists(fileName))
                throw new HttpException(500, fileName + " not found.");
        }
        else
        {
            var file = context.NativeContext.Request.Form.Files["file"];
            // Rejects a missing file part as well as a zero-byte upload.
            if (file == null || file.Length == 0)
                throw new HttpException(500, "Backup file is empty.");
            // The extension check is case-sensitive, so x.ahbak passes and x.AHBAK is rejected.
            if (!file.FileName.EndsWith(".ahdbexp") && !file.FileName.EndsWith(".ahbak"))
                throw new HttpException(500, file.FileName + " is an unsupported file type.  An \".ahdbexp\" or \".ahbak\" file is required.");

            // GetTempFileName creates an empty, uniquely named file that File.Create truncates and
            // reopens; the stream is disposed when this block ends, before the path is written
            // back.
            fileName = Path.GetTempFileName();
            using var output = System.IO.File.Create(fileName);
            file.CopyTo(output);
        }

        // Both branches reply with a filename property, holding either the given server path or
        // the temp file path.
        context.Response.ContentType = "application/json";

        // Disposing the writer at method end flushes the object to the response stream.
        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        writer.WriteStartObject();
        writer.WriteString("filename", fileName);
        writer.WriteEndObject();
    }

    [Privobex.Web.Handlers.AjaxMethod]
    public static void Restart(AhHttpContext context)
    {
        // Only blankness is checked here before the value is handed to RestartMan.
        var filename = context.Request.QueryString["path"];
        if (string.IsNullOrWhiteSpace(filename))
            throw new HttpException(500, "Attempt to import database and restart failed because filename was not set");

        RestartMan.RestartProcessAndBeginImport(filename);
    }

    /// <summary>
    /// Loads this page's stylesheet and script by path, and adds a dark-mode stylesheet only when
    /// dark mode is on.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/database/importdatabasepage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/administration/database/importdatabasepage.cs.js"));

        if (IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource("/pages/administration/database/importdatabasepage.cs.darkmode.css"));
    }
}
