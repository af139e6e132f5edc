/*
 * Lists all languages with system languages first. System languages offer export and clone links,
 * and custom languages offer export, edit and delete links. Export goes through an Ajax method
 * that finds the language by numeric id or by culture, saves its dictionary to a temporary stream
 * and sends it as an XML download.
 */
using Privobex.Documentation;
using Privobex.IO;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Privobex.Web.Handlers;
using A = Privobex.Web.Controls.SimpleHtml.A;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[CanonicalUrl("/administration/localization/languages")]
[PageTitle("Custom Languages")]
[SecuredTaskRequired(ProGetSecuredTask.ManageLanguages)]
internal sealed class ListLanguagesPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListLanguagesPage>();

    protected override void CreateChildControls()
    {
        var table = new StyledTable(
            new StyledTableHeaderRow(
                "Culture",
                "Language",
                ""
            )
        );

        // Ordering descending by the System flag places true before false, so system languages
        // lead the table.
        foreach (var lang in LanguageInfo.GetLanguages().OrderByDescending(l => l.System))
        {
            table.Rows.Add(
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

        AhControls.Add(
            this.MainContent,
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                table,
                new ActionButtonContainer(
                    new OpenModalButtonLink(ImportLanguagePage.BuildUrl(), "Import")
                )
            )
        );
    }

    private static string GetExportUrl(LanguageInfo l)
    {
        // System languages are addressed by escaped culture and custom ones by id, so for a system
        // language "de-DE" the URL ends in "?culture=de-DE".
        return Ajax.GetUrl(ExportLanguage) + (l.System ? "?culture=" + Uri.EscapeDataString(l.Culture) : $"?id={l.CustomId}");
    }

    [AjaxMethod]
    private static async Task ExportLanguage(AhHttpContext context)
    {
        LanguageInfo? language = null;
        // A parsable id takes precedence, and the culture parameter is then ignored.
        if (int.TryParse(context.Request.QueryString["id"], out var id))
        {
            language = LanguageInfo.GetCustomLanguage(id);
        }
        else
        {
            string? culture = context.Request.QueryString["culture"];
            if (!string.IsNullOrWhiteSpace(culture))
                language = LanguageInfo.GetLanguages().FirstOrDefault(c => c.Culture.Equals(culture, StringComparison.OrdinalIgnoreCase));
        }

        if (language == null)
        {
            context.Response.StatusCode = 404;
            context.Response.Write("Language not found.");
            return;
        }

        using var tempStream = new TemporaryStream();
        language.LoadDictionary().Save(tempStream);

        // The stream is rewound after saving, otherwise transmission would start at its end and
        // send nothing.
        tempStream.Position = 0;

        // The download file name embeds the native name and culture, for example "ProGet Deutsch
        // (de-DE).xml".
        await context.Response.TransmitStreamAsync(tempStream, $"ProGet {language.NativeName} ({language.Culture}).xml", "text/xml");
    }
}
