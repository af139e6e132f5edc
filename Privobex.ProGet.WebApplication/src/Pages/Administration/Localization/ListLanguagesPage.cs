/*
 * Lists every language, with system languages first. Each row has an export link; system rows can
 * be cloned and custom rows edited or deleted. An Import button opens ImportLanguagePage in a
 * modal. ExportLanguage handles export: it finds the language by custom ID or culture, saves its
 * dictionary into a temporary stream and sends that stream as an XML download.
 */
using Privobex.IO;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[CanonicalUrl("/administration/localization/languages")]
[PageTitle("Custom Languages")]
[SecuredTaskRequired(ProGetSecuredTask.Administration_ManageLanguages)]
internal sealed class ListLanguagesPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListLanguagesPage>();

    protected override void CreateChildControls()
    {
        var tr = new StyledTable(new StyledTableHeaderRow("Culture", "Language", ""));
        // Sorting descending on a boolean puts system languages (true) before custom ones (false).
        foreach (var lang in LanguageInfo.GetLanguages().OrderByDescending(l => l.System))
        {
            tr.Rows.Add(
                new StyledTableRow(
                    lang.Culture,
                    lang.NativeName,
                    new TextLinkContainer(
                        new A(GetExportUrl(lang), "export"),
                        new ModalHyperLink(CreateLanguagePage.BuildUrl(lang.Culture), "clone") { Visible = lang.System },
                        new A(EditLanguagePage.BuildUrl(lang.CustomId!.GetValueOrDefault()), "edit") { Visible = !lang.System },
                        new ModalHyperLink(DeleteLanguagePage.BuildUrl(lang.CustomId!.GetValueOrDefault()), "delete") { Visible = !lang.System }
                        )
                    )
            );
        }

        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                tr,
                new ActionButtonContainer(new OpenModalButtonLink(ImportLanguagePage.BuildUrl(), "Import"))
            )
        );
    }

    /// <summary>
    /// A system culture "en-US" yields "?culture=en-US", with escaping; custom language 7 yields
    /// "?id=7".
    /// </summary>
    private static string GetExportUrl(LanguageInfo l) => Ajax.GetUrl(ExportLanguage) + (l.System ? "?culture=" + Uri.EscapeDataString(l.Culture) : $"?id={l.CustomId}");

    [AjaxMethod]
    private static async Task ExportLanguage(AhHttpContext context)
    {
        LanguageInfo? result = null;
        // A numeric id takes precedence; a missing or non-numeric id falls back to the culture
        // parameter.
        if (int.TryParse(context.Request.QueryString["id"], out int customId))
        {
            result = LanguageInfo.GetCustomLanguage(customId);
        }
        else
        {
            var culture = context.Request.QueryString["culture"];
            if (!string.IsNullOrWhiteSpace(culture))
            {
                // The culture lookup searches all languages and takes the first match ignoring
                // case.
                result = LanguageInfo.GetLanguages().FirstOrDefault(c => c.Culture.Equals(culture, StringComparison.OrdinalIgnoreCase));
            }
        }

        if (result == null)
        {
            context.Response.StatusCode = 404;
            context.Response.Write("Language not found.");
            return;
        }

        // Position is reset after Save; otherwise the transmit would start at the end of the
        // stream and send nothing.
        using var tempStream = new TemporaryStream();
        result.LoadDictionary().Save(tempStream);
        tempStream.Position = 0;

        // The download file name combines the native name and culture, and the content type is
        // text/xml.
        await context.Response.TransmitStreamAsync(tempStream, $"ProGet {result.NativeName} ({result.Culture}).xml", "text/xml");
    }
}
