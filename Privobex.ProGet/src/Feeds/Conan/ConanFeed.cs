/*
 * Serves Conan recipes and binary packages from a feed in which every stored file is its own
 * package-version row, with its recipe revision, package id, package revision and file name kept
 * in PUrl qualifiers. Revision, file and search queries first read the local rows, then merge in
 * results from each connector that includes the package name, dropping duplicates. A row with an
 * empty pid is a recipe file, and a row with a pid is a binary package file; the lookups filter on
 * this. Storage paths and the drop-folder importer use the same layout:
 * user/channel/name/version/recipeRev/[packageId/packageRev/]file.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds.Conan;

public sealed partial class ConanFeed(Privobex.ProGet.Data.Tables.Feeds f)
    : PackageFeed<FeedPackageVersions_Extended, ConanVersion, ConanPackageManifest, IConanPackage, ConanConnector>(f)
{
    public override IEnumerable<string> PackageFileExtensions => ["*.tgz"];
    public override string DefaultRootStoragePath => ProGetConfig.Storage.ConanPackagesLibrary;
    /// <summary>
    /// Several rows share one version because each recipe revision, package binary and file gets a
    /// separate qualifier.
    /// </summary>
    public override bool HasMultiplePackagesPerVersion => true;
    public override bool ShowFileListInOverview => false;

    /// <summary>
    /// Builds the PUrl for a binary package file. Only the file name is URI-escaped; the ids go
    /// into the qualifier as given. The presence of pid is what marks the row as a package file in
    /// the filters below.
    /// </summary>
    public static PackageVersionId CreatePUrl(ConanPackageId id, string recipeRevision, string packageId, string packageRevision, string file)
    {
        string q = $"file={Uri.EscapeDataString(file)}&pid={packageId}&prev={packageRevision}&rrev={recipeRevision}";
        return new PackageVersionId(id.ToPackageNameId(), id.Version, q);
    }
    /// <summary>
    /// Builds the PUrl for a recipe file. It has no pid, so the recipe-side filters (empty pid)
    /// match it.
    /// </summary>
    public static PackageVersionId CreatePUrl(ConanPackageId id, string recipeRevision, string file)
    {
        string q = $"file={Uri.EscapeDataString(file)}&rrev={recipeRevision}";
        return new PackageVersionId(id.ToPackageNameId(), id.Version, q);
    }

    /// <summary>
    /// Local rows count only when both rrev and pid match, and the revision taken from them is
    /// prev.
    /// </summary>
    public IAsyncEnumerable<ConanRevision> ListPackageRevisionsAsync(ConanPackageId id, string recipeRev, string packageId, CancellationToken cancellationToken)
        => AggregateRevisionsAsync(id, q => q["rrev"] == recipeRev && q["pid"] == packageId ? q["prev"] : null, c => c.ListPackageRevisionsAsync(id, recipeRev, packageId, cancellationToken));
    public Task<ConanRevision> GetLatestPackageRevisionAsync(ConanPackageId id, string recipeRev, string packageId, CancellationToken cancellationToken)
        => AggregateLatestRevisionAsync(id, q => q["rrev"] == recipeRev && q["pid"] == packageId ? q["prev"] : null, c => c.GetLatestPackageRevisionAsync(id, recipeRev, packageId, cancellationToken));

    /// <summary>
    /// Recipe revisions come only from rows with no pid, so binary package rows never add their
    /// rrev here.
    /// </summary>
    public Task<ConanRevision> GetLatestRecipeRevisionAsync(ConanPackageId id, CancellationToken cancellationToken)
        => AggregateLatestRevisionAsync(id, q => string.IsNullOrEmpty(q["pid"]) ? q["rrev"] : null, c => c.GetLatestRecipeRevisionAsync(id, cancellationToken));
    public IAsyncEnumerable<ConanRevision> ListRecipeRevisionsAsync(ConanPackageId id, CancellationToken cancellationToken)
        => AggregateRevisionsAsync(id, q => string.IsNullOrEmpty(q["pid"]) ? q["rrev"] : null, c => c.ListRecipeRevisionsAsync(id, cancellationToken));

    public IAsyncEnumerable<string> ListRecipeFilesAsync(ConanPackageId id, string recipeRev, CancellationToken cancellationToken)
        => AggregateFilesAsync(id, q => string.IsNullOrEmpty(q["pid"]) && q["rrev"] == recipeRev, c => c.ListRecipeFilesAsync(id, recipeRev, cancellationToken));
    /// <summary>
    /// Requires a non-empty pid plus an exact rrev, pid and prev match, so recipe files under the
    /// same revision are left out.
    /// </summary>
    public IAsyncEnumerable<string> ListPackageFilesAsync(ConanPackageId id, string recipeRev, string packageId, string packageRev, CancellationToken cancellationToken)
        => AggregateFilesAsync(id, q => !string.IsNullOrEmpty(q["pid"]) && q["rrev"] == recipeRev && q["pid"] == packageId && q["prev"] == packageRev, c => c.ListPackageFilesAsync(id, recipeRev, packageId, packageRev, cancellationToken));

    /// <summary>
    /// Yields each package id once, because the results set is shared by the local and connector
    /// passes and local matches come first. An empty query lists everything, a wildcard query
    /// filters by pattern, and any other query is read as a name or a full reference.
    /// </summary>
    public async IAsyncEnumerable<ConanPackageId> SearchRecipesAsync(string query, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        HashSet<ConanPackageId> results = [];

        if (string.IsNullOrEmpty(query))
        {
            // Connectors get the same empty query, and only ids whose name the connector includes
            // are kept.
            foreach (var p in this.GetPackageVersions(null, null).Select(p => new ConanPackageId(p.GetPUrl())))
            {
                if (results.Add(p))
                    yield return p;
            }
            foreach (var connector in this.Connectors)
            {
                await foreach (var p in connector.SearchRecipesAsync(query, cancellationToken).ConfigureAwait(false))
                {
                    if (connector.IsPackageIncluded(p.Name) && results.Add(p))
                        yield return p;
                }
            }
        }
        else if (WildcardMatcher.TryCreate(query, out var matcher))
        {
            foreach (var p in this.GetPackageVersions(null, null).Select(p => new ConanPackageId(p.GetPUrl())))
            {
                // The pattern is tested against the id's full string form, not just the name.
                if (matcher.IsMatch(p.ToString()) && results.Add(p))
                    yield return p;
            }
            foreach (var connector in this.Connectors)
            {
                await foreach (var p in connector.SearchRecipesAsync(query, cancellationToken).ConfigureAwait(false))
                {
                    if (connector.IsPackageIncluded(p.Name) && results.Add(p))
                        yield return p;
                }
            }
        }
        else
        {
            PackageNameId? nameId;

            // A query that contains '/' is parsed as a full reference and reduced to its name; any
            // other query is used as the bare name.
            if (query.Contains('/'))
            {
                var id = ConanPackageId.Parse(query);
                nameId = id.ToPackageNameId();
            }
            else
            {
                nameId = new PackageNameId(FeedType.Conan, query);
            }

            foreach (var p in this.GetPackageVersions(nameId, null).Select(p => new ConanPackageId(p.GetPUrl())))
            {
                if (results.Add(p))
                    yield return p;
            }
            foreach (var connector in this.Connectors)
            {
                // Connectors that exclude the name are skipped before any search is sent, so their
                // results need no later check.
                if (!connector.IsPackageIncluded(nameId.Name))
                    continue;

                await foreach (var p in connector.SearchRecipesAsync(query, cancellationToken).ConfigureAwait(false))
                {
                    if (results.Add(p))
                        yield return p;
                }
            }
        }
    }

    /// <summary>
    /// Yields one entry per binary package id, keyed by pid, whose value holds the parsed settings
    /// and options plus the raw conaninfo.txt text. Local entries come first, and a connector entry
    /// is dropped when its key already appeared, compared case-insensitively.
    /// </summary>
    public async IAsyncEnumerable<KeyValuePair<string, JsonElement>> GetRecipeSearchAsync(ConanPackageId id, string recipeRev, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var filter = new
        {
            id,
            recipeRev,
            nameId = id.ToPackageNameId()
        };

        // Picks local conaninfo.txt rows for this name, version and recipe revision (version and
        // revision compared case-insensitively), groups them by pid, and keeps the most recently
        // published row in each group.
        var locals = from v in this.GetPackageVersions(null, null)
                     where filter.nameId == v.GetPUrl().Name && filter.id.Version.Equals(v.Package_Version, StringComparison.OrdinalIgnoreCase)
                     let purl = v.GetPUrl()
                     where filter.recipeRev.Equals(purl.Qualifier["rrev"], StringComparison.OrdinalIgnoreCase)
                     where purl.Qualifier["file"] == "conaninfo.txt"
                     group v by purl.Qualifier["pid"] into g
                     select new { g.Key, First = g.MaxBy(v => v.Published_Date) };

        var filenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var package in locals.ToDictionary(g => g.Key, g => g.First))
        {
            // The info file is opened twice: once inside ParseConanInfoAsync and once more here to
            // read the raw text.
            var info = await this.ParseConanInfoAsync(new LocalPackage(package.Value));

            string content;
            using (var infoStream = await this.OpenLocalPackageAsync(package.Value.GetPUrl(), OpenPackageOptions.DoNotRecordDownload, cancellationToken))
            using (var infoReader = new StreamReader(infoStream, Encoding.UTF8))
            {
                content = await infoReader.ReadToEndAsync(cancellationToken);
            }

            filenames.Add(package.Key);
            yield return KeyValuePair.Create(package.Key, JsonSerializer.SerializeToElement(new { settings = info.Settings, options = info.Options, content }));
        }

        foreach (var connector in this.Connectors)
        {
            if (!connector.IsPackageIncluded(filter.id.Name))
                continue;

            await foreach (var item in connector.GetRecipeSearchAsync(filter.id, filter.recipeRev, cancellationToken))
            {
                if (filenames.Add(item.Key))
                    yield return item;
            }
        }
    }
    /// <summary>
    /// Reads a conaninfo.txt line by line and collects key=value pairs found under [settings] and
    /// [options]. Lines before the first header are ignored, and any other header ends both
    /// sections. A header must match exactly, so "[settings] " with a trailing space closes the
    /// section instead. Keys and values are trimmed, values are HTML-encoded, and a repeated key
    /// keeps its last value. For example, "[settings]" followed by "os = Linux" gives
    /// settings["os"] = "Linux".
    /// </summary>
    public async Task<(Dictionary<string, string> Settings, Dictionary<string, string> Options)> ParseConanInfoAsync(IConanPackage infoFile)
    {
        // Throws FileNotFoundException when the local store returns no stream for the file.
        using var stream = await this.OpenLocalPackageAsync(infoFile.PUrl, OpenPackageOptions.DoNotRecordDownload, default) ?? throw new FileNotFoundException("conaninfo.txt not found.");
        var settings = new Dictionary<string, string>();
        var options = new Dictionary<string, string>();

        using var reader = new StreamReader(stream, Encoding.UTF8);
        bool inSettings = false;
        bool inOptions = false;
        string? line;

        while ((line = await reader.ReadLineAsync()) != null)
        {
            if (line.StartsWith('['))
            {
                if (line == "[settings]")
                {
                    inSettings = true;
                    inOptions = false;
                }
                else if (line == "[options]")
                {
                    inOptions = true;
                    inSettings = false;
                }
                else
                {
                    inSettings = false;
                    inOptions = false;
                }
            }
            else if (inSettings)
            {
                var match = SettingsValueRegex().Match(line);
                if (match.Success)
                {
                    settings[match.Groups[1].ValueSpan.Trim().ToString()] = WebUtility.HtmlEncode(match.Groups[2].ValueSpan.Trim().ToString());
                }
            }
            else if (inOptions)
            {
                var match = SettingsValueRegex().Match(line);
                if (match.Success)
                    options[match.Groups[1].ValueSpan.Trim().ToString()] = WebUtility.HtmlEncode(match.Groups[2].ValueSpan.Trim().ToString());
            }
        }

        return (settings, options);
    }

    protected override IConanPackage GetLocalPackage(FeedPackageVersions_Extended row) => new LocalPackage(row);
    /// <summary>
    /// A missing user or channel becomes "_". For example, zlib 1.3 with no user or channel and
    /// recipe revision R gives "_/_/zlib/1.3/R/conanfile.py"; a package file also gets pid/prev
    /// inserted before the file name.
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl)
    {
        var id = new ConanPackageId(purl);
        var q = purl.Qualifier;
        
        // Folder structure: user/channel/name/version/recipeRev/[packageId/packageRev/]file
        var path = $"{id.User ?? "_"}/{id.Channel ?? "_"}/{id.Name}/{id.Version}/{q["rrev"]}/";

        if (!string.IsNullOrEmpty(q["pid"]))
        {
            path += $"{q["pid"]}/{q["prev"]}/";
        }

        return path + q["file"];
    }

    /// <summary>
    /// Builds a map from revision to its latest time. Local rows give the newest Published_Date per
    /// revision, and a connector value replaces it only when it is later. The result is yielded
    /// newest first. Connector errors are not caught here, unlike in the latest-revision and file
    /// helpers.
    /// </summary>
    private async IAsyncEnumerable<ConanRevision> AggregateRevisionsAsync(ConanPackageId id, Func<PUrlQualifier, string?> getLocalRev, Func<ConanConnector, IAsyncEnumerable<ConanRevision>> getConnectorRevs)
    {
        var latest = new Dictionary<string, DateTime>();

        var locals = from v in this.GetPackageVersions(id.ToPackageNameId())
                    where v.Package_Version == id.Version
                    let local = getLocalRev(new PUrlQualifier(v.Qualifier_Text))
                    where local != null
                    group v by local into g
                    select new 
                    { 
                        Revision = g.Key, 
                        LastDate = g.Max(v => v.Published_Date)
                    };

        foreach (var r in locals)
            latest[r.Revision] = r.LastDate;

        foreach (var connector in this.Connectors)
        {
            if (!connector.IsPackageIncluded(id.Name))
                continue;

            await foreach (var revision in getConnectorRevs(connector).ConfigureAwait(false))
            {   
                // A revision seen for the first time is added; a revision already present is
                // updated only when the connector time is later.
                if(latest.TryGetValue(revision.Revision, out var existingDate) == false || existingDate < revision.Time)
                    latest[revision.Revision] = revision.Time;
            }
        }
        
        foreach (var r in latest.OrderByDescending(r => r.Value))
            yield return new ConanRevision(r.Key, r.Value);
    }

    /// <summary>
    /// Returns the single newest revision across local rows and connectors, or null when none is
    /// found. A candidate replaces the current one only when it is strictly newer, so on a tie the
    /// earlier one stays. A connector that throws is skipped.
    /// </summary>
    private async Task<ConanRevision?> AggregateLatestRevisionAsync(ConanPackageId id, Func<PUrlQualifier, string?> getLocalRev, Func<ConanConnector, Task<ConanRevision>> getConnectorRev)
    {
        ConanRevision? latest = null;

        foreach (var v in this.GetPackageVersions(id.ToPackageNameId()))
        {
            if (v.Package_Version == id.Version)
            {
                var local = getLocalRev(new PUrlQualifier(v.Qualifier_Text));
                if (local != null && (latest == null || latest.Time < v.Published_Date))
                {
                    latest = new ConanRevision(local, v.Published_Date);
                }
            }
        }

        foreach (var connector in this.Connectors)
        {
            if (!connector.IsPackageIncluded(id.Name)) continue;
            try
            {
                var remote = await getConnectorRev(connector).ConfigureAwait(false);
                if (latest == null || latest.Time < remote.Time)
                {
                    latest = remote;
                }
            }
            catch { /* ignore */ }
        }

        return latest;
    }

    /// <summary>
    /// Merges file names into one set, so each name is yielded once; the HashSet compares names
    /// case-sensitively. If a connector fails partway through, the files it returned before the
    /// failure are kept.
    /// </summary>
    private async IAsyncEnumerable<string> AggregateFilesAsync(ConanPackageId id, Func<PUrlQualifier, bool> isLocalPackageIncluded, Func<ConanConnector, IAsyncEnumerable<string>> getConnectorFiles)
    {
        var files = new HashSet<string>();
        var locals = from v in this.GetPackageVersions(id.ToPackageNameId())
                     where v.Package_Version == id.Version
                     let q = new PUrlQualifier(v.Qualifier_Text)
                     where isLocalPackageIncluded(q)
                     select q["file"];

        files.UnionWith(locals);

        foreach (var connector in this.Connectors)
        {
            if (!connector.IsPackageIncluded(id.Name)) continue;
            try
            {
                await foreach (var file in getConnectorFiles(connector).ConfigureAwait(false))
                {
                    files.Add(file);
                }
            }
            catch { /* ignore */ }
        }
        
        foreach (var file in files)
        {
            yield return file;
        }
    }

    /// <summary>
    /// Walks the drop folder at most seven levels deep. A file is imported only when its relative
    /// path starts with four name segments followed by a recipe revision of 20 or more lowercase
    /// hex characters. After that prefix comes either a bare file name (a recipe file) or
    /// pid/prev/file (a package file). Deeper paths that fit neither form are not imported, but
    /// their folder is still recorded for deletion.
    /// </summary>
    public override async Task ImportPackagesAsync(string dropPath, bool deleteAfterImport, bool allowOverwrite, bool deleteDropBeforeAggregation, bool importModifiedDate, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(dropPath)) return;

        var dirs = new HashSet<string>();
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            ReturnSpecialDirectories = false,
            MaxRecursionDepth = 7,
        };

        foreach (var fileName in Directory.EnumerateFiles(dropPath, "*", options))
        {
            // Directory.EnumerateFiles returns paths prefixed with dropPath, so cutting that
            // prefix and the leading separators leaves the path relative to the drop folder.
            string p = fileName[dropPath.Length..].TrimStart('/', '\\');
            var match = DropPathRootRegex().Match(p);
            if (match.Success)
            {
                // The id takes the third and fourth path segments first, then the first and
                // second, which matches the user/channel/name/version folder order used by
                // GetStoragePath.
                var id = new ConanPackageId(match.Groups[3].Value, match.Groups[4].Value, match.Groups[1].Value, match.Groups[2].Value);
                string rev = match.Groups[5].Value;
                p = p[match.Length..];
                
                if (p.Length > 0)
                {
                    if (!p.AsSpan().ContainsAny('/', '\\'))
                    {
                        await ImportFileAsync(fileName, CreatePUrl(id, rev, p));
                    }
                    else if ((match = PackageFileRegex().Match(p)).Success)
                    {
                        var pid = match.Groups[1].Value;
                        var prev = match.Groups[2].Value;
                        var file = match.Groups[3].Value;
                        await ImportFileAsync(fileName, CreatePUrl(id, rev, pid, prev, file));
                    }

                    dirs.Add(Path.GetDirectoryName(fileName)!);
                }
            }
        }

        if (deleteAfterImport)
        {
            // Folders are deleted deepest first, by separator count. Directory.Delete is
            // non-recursive, so any folder that still holds files fails and is left in place. Only
            // folders that directly held a matched file are listed.
            foreach (var dir in dirs.OrderByDescending(d => d.Count(c => c == '/' || c == '\\')))
            {
                try { Directory.Delete(dir); } catch { /* ignore */ }
            }
        }


        // Without allowOverwrite the add is create-only. The published date comes from the file's
        // UTC last-write time when importModifiedDate is set. An import failure is logged and the
        // file is kept; the file is deleted only after a successful import.
        async Task ImportFileAsync(string fileName, PackageVersionId purl)
        {
            this.LogInformation($"Importing {fileName}...");

            try
            {
                await using (var stream = File.OpenRead(fileName))
                {
                    await AddPackageAsync(stream, allowOverwrite ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly, new PackageInstallMetadata { PUrl = purl, Published = importModifiedDate ? File.GetLastWriteTimeUtc(fileName) : null }, cancellationToken);
                }
                this.LogDebug($"Imported as {purl}.");
            }
            catch (Exception ex)
            {
                this.LogError($"Failed to import {fileName}: {ex.Message}", ex);
                return;
            }

            if (!deleteAfterImport)
                return;

            try
            {
                File.Delete(fileName);
            }
            catch (Exception ex)
            {
                this.LogWarning($"Failed to delete {fileName} after successful import.", ex.ToString());
            }
        }
    }

    /// <summary>
    /// Exposes the manifest description as both the summary and a plain-text description, and the
    /// description is null when the manifest has none.
    /// </summary>
    private sealed class LocalPackage(FeedPackageVersions_Extended row) : LocalPackageMetadata(row), IConanPackage
    {
        public override string? Summary => this.Manifest.Description;
        public FormattedText? Description => this.Manifest.Description != null ? new(this.Manifest.Description, TextFormat.Text) : null;
    }

    /// <summary>
    /// Captures four segments that may hold any characters except separators, then a recipe
    /// revision of at least 20 lowercase hex characters. The match must end in a separator, so the
    /// length of the match is where the remaining path begins.
    /// </summary>
    [GeneratedRegex(@"^(?<1>[^/\\]+)[/\\](?<2>[^/\\]+)[/\\](?<3>[^/\\]+)[/\\](?<4>[^/\\]+)[/\\](?<5>[0-9a-f]{20,})[/\\]", RegexOptions.ExplicitCapture)]
    private static partial Regex DropPathRootRegex();

    /// <summary>
    /// Requires a package id and a package revision, each 20 or more lowercase hex characters,
    /// followed by a final file name with no further separators.
    /// </summary>
    [GeneratedRegex(@"^(?<1>[0-9a-f]{20,})[/\\](?<2>[0-9a-f]{20,})[/\\](?<3>[^/\\]+)$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageFileRegex();

    /// <summary>
    /// Group 1 is greedy and may keep spaces before '=', so the caller trims both groups.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<1>[^=]+)\s*=\s*(?<2>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex SettingsValueRegex();
}
