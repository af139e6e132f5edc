/*
 * Shows the Conan packages of one recipe revision. The revision is the latest recipe entry,
 * meaning one without a "pid" qualifier, limited to the "rev" query value when one is given. Its
 * heading links to a delete-revision modal. Each "prev" group of that revision's conaninfo.txt
 * entries is parsed through the Conan feed into a table of settings sorted by key.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.WebApplication.Pages.Conan.Packages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PackagePageUrl("packages")]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeed)]
internal sealed class ConanPackagesPage : PackagePageBase
{
    /// <summary>
    /// Null when the query has no "rev" key, which lets AddContentControlsAsync accept every
    /// "rrev".
    /// </summary>
    public string? Revision => this.Context.Request.QueryString["rev"];
    protected override string WhiteLabelClasses => "package-files conan";

    public static string BuildUrl(FeedId feedId, BrowsablePackageId package, string? rev = null)
    {
        var url = BuildPackageUrl<ConanPackagesPage>(feedId, package);
        // The revision is appended as is, and only when not empty, so null and "" yield the same
        // URL.
        if (!string.IsNullOrEmpty(rev))
            url += $"?rev={rev}";

        return url;
    }

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        // Recipe entries have no "pid" qualifier; of those matching the requested revision, the
        // most recently published is taken. When none match, no content is added.
        var revision = this.Package.StandardCanonicalPackages
            .Where(p => string.IsNullOrEmpty(p.PUrl.Qualifier["pid"]) && (this.Revision == null || p.PUrl.Qualifier["rrev"] == this.Revision))
            .MaxBy(p => p.Published);
        if (revision == null)
            return;

        var conanPackageId = new ConanPackageId(revision.PUrl);
        this.Title = $"{conanPackageId} Packages";
        content.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading(
                    "Recipe Revision " + revision.PUrl.Qualifier["rrev"],
                    new A(ConanDeleteRevisionPage.BuildUrl(this.Feed.FeedId, conanPackageId.Name, conanPackageId.Version, revision.PUrl.Qualifier["rrev"]!, conanPackageId.User, conanPackageId.Channel)!, "delete revision").ToModalLink()
                ),
                new AhTable(
                    new AhTableRow("Published", WUtil.FormatUtcDateTime(revision.Published, DateTimeFormat.Full))
                )
            )
        );


        // Entries with a "pid" whose file is conaninfo.txt are grouped by "prev"; each group keeps
        // its latest entry, and groups are listed newest first. Example: prev a published at times
        // 1 and 3 and prev b at 2 gives a (3), then b (2).
        var conanInfoFiles = this.Package.StandardCanonicalPackages
            .Where(p => p.PUrl.Qualifier["rrev"] == revision.PUrl.Qualifier["rrev"] && !string.IsNullOrEmpty(p.PUrl.Qualifier["pid"]) && p.PUrl.Qualifier["file"] == "conaninfo.txt")
            .GroupBy(p => p.PUrl.Qualifier["prev"])
            .Select(g => (prev: g.Key, package: (IConanPackage)g.MaxBy(p => p.Published)!))
            .OrderByDescending(p => ((IStandardCanonicalPackageMetadata)p.package).Published);

        foreach ((string prev, IConanPackage package) in conanInfoFiles)
        {
            // Files are parsed one after another, each awaited before its table is added.
            var conanInfo = await this.ParseConanInfoAsync(package);
            var list = new AhTable();
            foreach (var setting in conanInfo.OrderBy(o => o.Key))
            {
                list.AddRow(new LiteralHtml(setting.Key, raw: false), new LiteralHtml(setting.Value, raw: false));
            }

            content.Controls.Add(new TitledContainer($"Project ID: {prev}", list));
        }
    }

    /// <summary>
    /// Casts the page's feed to ConanFeed, so any other feed type throws InvalidCastException. The
    /// first tuple value becomes grouped rows through GetCombinedOptions. The second, when not
    /// empty, becomes one more row under the key "options", each entry written as "key: value" and
    /// joined with &lt;br/&gt;.
    /// </summary>
    private async Task<List<KeyValuePair<string, string>>> ParseConanInfoAsync(IConanPackage infoFile)
    {
        var package = (ConanFeed)this.Feed;
        var (options, settings) = await package.ParseConanInfoAsync(infoFile);
        if (settings.Count > 0) // don't add if there isn't any
        {
            var conanInfo = new List<KeyValuePair<string, string>>();

            conanInfo.AddRange(GetCombinedOptions(options));
            conanInfo.Add(KeyValuePair.Create("options", string.Join("<br/>",settings.Select(o => o.Key + ": " + o.Value))));

            return conanInfo;
        }
        else
        {
            var conanInfo = new List<KeyValuePair<string, string>>();
            conanInfo.AddRange(GetCombinedOptions(options));
            return conanInfo;
        }
    }
    /// <summary>
    /// Lazily groups each dotted key under the undotted key before its first dot, and drops a
    /// dotted key with no undotted match. Example: {shared: True, fPIC: True, fPIC.x: 1, a.b: 2}
    /// yields ("shared", "True") and ("fPIC&lt;br/&gt;fPIC.x", "True&lt;br/&gt;1"), and a.b is
    /// dropped. The first loop cannot hit a duplicate key because the source dictionary's keys are
    /// unique.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> GetCombinedOptions(Dictionary<string, string> settings)
    {
        var entries = new Dictionary<string, List<KeyValuePair<string, string>>>();
        foreach (var setting in settings.Where(o => !o.Key.Contains('.')))
        {
            entries.Add(setting.Key, [setting]);
        }

        // Undotted keys are seen again here, but IndexOf returns -1 for them, so they are not
        // added twice.
        foreach (var setting in settings)
        {
            var index = setting.Key.IndexOf('.');
            if (index >= 0)
            {
                var baseName = setting.Key.Substring(0, index);
                if (entries.TryGetValue(baseName, out var existing))
                {
                    existing.Add(setting);
                }
            }
        }

        foreach (var option in entries.Values)
            yield return KeyValuePair.Create(string.Join("<br/>", option.Select(a => a.Key)), string.Join("<br/>", option.Select(a => a.Value)));
    }
}
