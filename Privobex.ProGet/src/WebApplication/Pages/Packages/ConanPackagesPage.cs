/*
 * Shows the binary packages built for one Conan recipe revision. Entries in Packages are told
 * apart by purl qualifiers. An entry with no "pid" is a recipe entry, and the newest one, limited
 * to the "rev" query value if it is given, fixes the revision. The conaninfo.txt entries of that
 * revision are grouped by "prev", and the newest in each group is parsed through the Conan feed
 * into a table. GetCombinedOptions folds dotted setting keys under their undotted parent, so each
 * parent and its sub-keys form one row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.WebApplication.Pages.Conan.Packages;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PackagePageUrl("packages")]
[SecuredTaskRequired(ProGetSecuredTask.ListPackages)]
internal sealed class ConanPackagesPage : PackagePageBase
{
    /// <summary>
    /// Null when the URL has no "rev" value. The page then shows the most recently published recipe
    /// revision.
    /// </summary>
    public string? Revision => this.Context.Request.QueryString["rev"];

    protected override string? WhiteLabelClasses => "package-files conan";

    public static string BuildUrl(FeedId feedId, PackageVersionId package, string? rev = null)
    {
        var url = BuildPackageUrl<ConanPackagesPage>(feedId, package);
        // With no rev, the URL has no query string at all.
        if (!string.IsNullOrEmpty(rev))
            url += "?rev=" + rev;
        return url;
    }

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        // Filter packages related to revision
        var revision = this.Packages
            .Where(
                p => string.IsNullOrEmpty(p.PUrl.Qualifier["pid"])
                     && (this.Revision == null || p.PUrl.Qualifier["rrev"] == this.Revision)
            )
            .MaxBy(p => p.Published);

        // If no recipe entry matches, there is nothing to show.
        if (revision == null)
        {
            this.Title = "Not Found";
            content.Add(new TitledContainer("Not Found", new LiteralHtml("No matching recipe revision was found.", false)));
            return;
        }

        var conanId = new ConanPackageId(revision.PUrl);

        this.Title = $"{conanId} Packages";

        // Display revision info
        content.Add(
            new TitledContainer(
                new TitledContainerHeading(
                    "Recipe Revision " + revision.PUrl.Qualifier["rrev"],
                    new A(ConanDeleteRevisionPage.BuildUrl(this.PackageFeed.FeedId, conanId.Name, conanId.Version, revision.PUrl.Qualifier["rrev"], conanId.User, conanId.Channel)
                        , "delete revision").ToModalLink()
                ),
                new AhTable(
                    new AhTableRow("Published", WUtil.FormatUtcDateTime(revision.Published, DateTimeFormat.Full))
                )
            )
        );

        // Keeps this revision's binary entries: same "rrev", a non-empty "pid", and only the
        // conaninfo.txt file of each.
        var packages = this.Packages
            .Where(
                p => p.PUrl.Qualifier["rrev"] == revision.PUrl.Qualifier["rrev"]
                     && !string.IsNullOrEmpty(p.PUrl.Qualifier["pid"])
                     && p.PUrl.Qualifier["file"] == "conaninfo.txt"
            )
            .GroupBy(p => p.PUrl.Qualifier["prev"])
            .Select(g => (projectRev: g.Key!, infoFile: (IConanPackage)g.MaxBy(p => p.Published)!))
            .OrderByDescending(p => p.infoFile.Published);

        foreach (var (prev, infoFile) in packages)
        {
            var rows = await this.ParseConanInfoAsync(infoFile);

            var table = new AhTable();
            // Rows are sorted by their combined key string, which begins with the main option
            // name.
            foreach (var r in rows.OrderBy(o => o.Key))
            {
                table.AddRow(
                    new LiteralHtml(r.Key, false),
                    new LiteralHtml(r.Value, false)
                );
            }

            content.Add(
                new TitledContainer(
                    "Project ID: " + prev,
                    table
                )
            );
        }
    }

    private async Task<List<KeyValuePair<string, string>>> ParseConanInfoAsync(IConanPackage infoFile)
    {
        // conaninfo is the settings dictionary, and conanoptions holds the options that end up in
        // a single extra row.
        var (conaninfo, conanoptions) = await ((ConanFeed)this.PackageFeed).ParseConanInfoAsync(infoFile);

        // If there are no conanoptions, we can return early with just the conaninfo
        if (conanoptions.Count <= 0)
            return GetCombinedOptions(conaninfo).ToList();

        // Add the conanoptions as a single "options" row
        var rows = new List<KeyValuePair<string, string>>();
        rows.AddRange(GetCombinedOptions(conaninfo));

        // Each option is encoded as "key: value", and all of them are joined with "<br/>" into one
        // "options" row.
        rows.Add(
            new KeyValuePair<string, string>(
                "options",
                string.Join("<br/>", conanoptions.Select(o => WebUtility.HtmlEncode($"{o.Key}: {o.Value}")))
            )
        );

        return rows;
    }

    /// <summary>
    /// Example: {"os":"Linux","os.version":"22","arch":"x86"} yields
    /// ("os&lt;br/&gt;os.version","Linux&lt;br/&gt;22") and ("arch","x86"). A dotted key whose
    /// prefix has no undotted entry, such as "compiler.version" without "compiler", is dropped.
    /// Splitting happens at the first dot, so "os.a.b" goes under "os". Sub-keys follow the order
    /// in which settings enumerates.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> GetCombinedOptions(Dictionary<string, string> settings)
    {
        // Main options (no dots)
        // This dictionary will be used to keep track of the main option and any sub-options belonging to it
        var optionDictionary = new Dictionary<string, List<KeyValuePair<string, string>>>();
        foreach (var s in settings.Where(o => !o.Key.Contains('.')))
        {
            // Keys come from a dictionary, so they are unique and Add cannot hit a duplicate.
            optionDictionary.Add(s.Key, [s]);
        }

        // Now we group the sub-options with the main options
        foreach (var setting in settings)
        {
            var idx = setting.Key.IndexOf('.');
            if (idx < 0)
                continue;

            string main = setting.Key[..idx];
            if (optionDictionary.TryGetValue(main, out var dictOption))
                dictOption.Add(setting);
        }

        // Now we just need to combine them into a single string value for key and value separated by html <br>
        foreach (var o in optionDictionary.Values)
        {
            var key = string.Join("<br/>", o.Select(a => WebUtility.HtmlEncode(a.Key)));
            var value = string.Join("<br/>", o.Select(a => WebUtility.HtmlEncode(a.Value)));
            yield return new KeyValuePair<string, string>(key, value);
        }
    }
}
