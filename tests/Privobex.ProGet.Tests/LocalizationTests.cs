using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Labels from the built-in English dictionary, and the language pages: export a language, clone
/// it into a custom language, edit it, and import an exported file again.
/// </summary>
[Collection("shared configuration")]
public sealed class LocalizationTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    [Fact]
    public async Task PagesShowEnglishLabels()
    {
        using var http = await app.SignInAsync();
        var page = await (await http.GetAsync("feed/new")).Content.ReadAsStringAsync();
        Assert.Contains("<h2>What is a feed?</h2>", page);
        Assert.Contains("Developer Libraries", page);

        // Every key the code names (LocalizationNames holds them all) has an English text, the
        // feed type names too.
        var keys = typeof(LocalizationNames).GetNestedTypes().SelectMany(AllKeys).ToList();
        Assert.Equal(375, keys.Count);
        Assert.All(keys, k => Assert.False(string.IsNullOrEmpty(RuntimeLocalizationDictionary.Default.GetValue(k)), k));
        Assert.Equal("NuGet (.NET) Packages", Localization.FeedTypes.NuGet.Name.Value);

        static IEnumerable<string> AllKeys(Type t) => t.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (string)f.GetValue(null)!)
            .Concat(t.GetNestedTypes().SelectMany(AllKeys));
    }

    [Fact]
    public async Task LanguageExportedClonedEditedAndImportedAgain()
    {
        using var http = await app.SignInAsync();

        // Export English from the list page's link.
        var list = await (await http.GetAsync("administration/localization/languages")).Content.ReadAsStringAsync();
        var english = await http.GetAsync(WebUtility.HtmlDecode(Regex.Match(list, "href=\"([^\"]+)\">export</a>").Groups[1].Value));
        Assert.Equal(HttpStatusCode.OK, english.StatusCode);
        var xml = await english.Content.ReadAsStringAsync();
        Assert.Contains("<Localization Culture=\"en-US\" Language=\"English\">", xml);
        Assert.Contains("<Welcome>Welcome</Welcome>", xml);

        // Clone it as a custom language, then change one text in the editor.
        var create = "administration/localization/create-language?Culture=en-US";
        var form = await (await http.GetAsync(create)).Content.ReadAsStringAsync();
        var created = await (await http.PostAsync(create, LicensedWebApplication.PageForm(ButtonId(form, "Create"), "click", ("ah1", "de-DE"), ("ah2", "Deutsch")))).Content.ReadAsStringAsync();
        var id = int.Parse(Regex.Match(created, @"edit-language\?CustomLanguageId=(\d+)").Groups[1].Value);
        var edit = $"administration/localization/edit-language?CustomLanguageId={id}";
        form = await (await http.GetAsync(edit)).Content.ReadAsStringAsync();
        Assert.Contains("placeholder=\"Welcome\"", form);
        var saved = await http.PostAsync(edit, LicensedWebApplication.PageForm(ButtonId(form, "Save"), "click", ("txt_RootPage_Welcome", "Willkommen")));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        var stored = DB.CustomLanguages_GetLanguage(id);
        Assert.Equal(("de-DE", "Deutsch"), (stored.Culture_Name, stored.Language_Name));
        Assert.Contains("<Welcome>Willkommen</Welcome>", stored.CustomLanguage_Xml);

        // Import the English file: a new custom language with every entry. Importing the edited
        // language's export finds the same culture and name and asks first.
        var imported = await ImportAsync(http, Encoding.UTF8.GetBytes(xml), "ah4");
        var newId = int.Parse(Regex.Match(imported, @"edit-language\?CustomLanguageId=(\d+)").Groups[1].Value);
        var copy = DB.CustomLanguages_GetLanguage(newId);
        Assert.Equal(("en-US", "English"), (copy.Culture_Name, copy.Language_Name));
        using (var reader = new StringReader(copy.CustomLanguage_Xml))
            Assert.Equal(RuntimeLocalizationDictionary.Default.ToRawDictionary(), RuntimeLocalizationDictionary.Load(reader).ToRawDictionary());
        list = await (await http.GetAsync("administration/localization/languages")).Content.ReadAsStringAsync();
        var exported = await (await http.GetAsync(WebUtility.HtmlDecode(Regex.Match(list, $"href=\"([^\"]+id={id})\">export</a>").Groups[1].Value))).Content.ReadAsByteArrayAsync();
        Assert.Contains("<Welcome>Willkommen</Welcome>", Encoding.UTF8.GetString(exported));
        var asked = await ImportAsync(http, exported, "ah4");
        Assert.Contains("A Deutsch (de-DE) custom language already exists.", asked);
        Assert.Contains(">Import as Deutsch 1</a>", asked);

        // Deleting removes it.
        var delete = $"administration/localization/delete-language?CustomLanguageId={newId}";
        form = await (await http.GetAsync(delete)).Content.ReadAsStringAsync();
        Assert.NotSame(RuntimeLocalizationDictionary.Default, LanguageCache.GetDictionary(newId));
        await http.PostAsync(delete, LicensedWebApplication.PageForm(ButtonId(form, "Delete Custom Language"), "click"));
        Assert.Null(DB.CustomLanguages_GetLanguage(newId));
        // A user who chose it gets the default dictionary, no longer the deleted one.
        Assert.Same(RuntimeLocalizationDictionary.Default, LanguageCache.GetDictionary(newId));
    }

    [Fact]
    public async Task ImportRefusesAnEntryTheEnglishDictionaryLacks()
    {
        using var http = await app.SignInAsync();
        var before = DB.CustomLanguages_GetLanguages().Count;
        var file = Encoding.UTF8.GetBytes("<Localization Culture=\"fr-FR\" Language=\"Français\"><RootPage><Welcome>Bienvenue</Welcome><Unknown>x</Unknown></RootPage></Localization>");

        var refused = await ImportAsync(http, file, "ah4");

        Assert.Contains("Unknown localization entry: RootPage/Unknown", refused);
        Assert.Equal(before, DB.CustomLanguages_GetLanguages().Count);
    }

    [Fact]
    public async Task ImportReadsTheEntriesAfterAnEmptyOne()
    {
        using var http = await app.SignInAsync();
        var file = Encoding.UTF8.GetBytes("<Localization Culture=\"it-IT\" Language=\"Italiano\"><RootPage><FeedDiskUsage /><Welcome>Benvenuto</Welcome></RootPage></Localization>");

        var imported = await ImportAsync(http, file, "ah4");

        var id = int.Parse(Regex.Match(imported, @"edit-language\?CustomLanguageId=(\d+)").Groups[1].Value);
        Assert.Contains("<Welcome>Benvenuto</Welcome>", DB.CustomLanguages_GetLanguage(id).CustomLanguage_Xml);
    }

    private static string ButtonId(string html, string text) => Regex.Match(html, $"<a id=\"(ah\\d+)\"[^>]*>{Regex.Escape(text)}</a>").Groups[1].Value;

    /// <summary>
    /// Posts the import page's form with the file, as the browser does when the button is clicked.
    /// </summary>
    private static async Task<string> ImportAsync(HttpClient http, byte[] file, string button)
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent(button), "__AhEventTarget" },
            { new StringContent("click"), "__AhEventName" },
            { new ByteArrayContent(file), "ah3", "language.xml" },
        };
        return await (await http.PostAsync("administration/localization/import-language", form)).Content.ReadAsStringAsync();
    }
}
