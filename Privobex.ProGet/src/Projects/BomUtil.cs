/*
 * Imports CycloneDX SBOMs into project and build records, and exports a build back out as a
 * CycloneDX document. On import, the format is chosen from the text and the stream is buffered and
 * deserialized. The same bytes are Brotli-compressed, and ImportBuild writes the project, build,
 * packages and the compressed original in one transaction before the build is analyzed. On export,
 * ExportAsync resolves project, build, spec and format from the query string and checks
 * permission. ExportBuild then assembles a Bom from stored packages and licenses. Munge fills gaps
 * from the original SBOMs, which GetBom decompresses using the same "X"/"J" format codes that
 * import wrote.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text.Json.Nodes;
using CycloneDX;
using CycloneDX.Json;
using CycloneDX.Models;
using CycloneDX.Xml;
using Privobex.Data;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licenses;
using Privobex.Web;

namespace Privobex.ProGet.Projects;

/// <summary>
/// Stateless helpers; the only shared contract between import and export is the stored SBOM record
/// (compressed bytes plus format code).
/// </summary>
public static class BomUtil
{
    /// <param name="sbomText">Text of the SBOM</param>
    /// <param name="validateImportPermission">Validation function, masking errors or throwing exceptions. arg == feedGroup, Null for Create/Any Project, not null for modify existing</param>
    public static Task ImportAsync(string sbomText, Action<int?> validateImportPermission)
    {
        // Null, empty or whitespace-only text returns a completed task without calling the
        // permission validator or touching the database.
        if(string.IsNullOrWhiteSpace(sbomText))
            return Task.CompletedTask;   

        using (var stream = new MemoryStream(PrivobexLib.UTF8Encoding.GetBytes(sbomText), false))
        {
            // Text whose first character is '{' goes to the JSON path; everything else, including
            // text with leading whitespace, is parsed as XML.
            if (sbomText.StartsWith('{'))
                return BomUtil.ImportJsonAsync(stream, validateImportPermission);
            else
                return BomUtil.ImportXmlAsync(stream, validateImportPermission);
        }
    }
    public static async Task ImportXmlAsync(Stream source, Action<int?> validateImportPermission)
    {
        // The source is copied once into a temporary stream so it can be rewound, since it is read
        // twice: once to deserialize and once to compress.
        using var temp = new TemporaryStream();
        await source.CopyToAsync(temp);
        temp.Position = 0;
        Bom bom = CycloneDX.Xml.Serializer.Deserialize(temp);
        // Rewinding again makes the compressed payload the exact bytes received, not a
        // re-serialization of the parsed Bom.
        temp.Position = 0;
        using var buffer = new MemoryStream();
        // leaveOpen keeps buffer usable after the compressor is disposed; the using block must
        // close before ToArray so Brotli flushes its final block into buffer.
        using (var brotli = new BrotliStream(buffer, CompressionMode.Compress, leaveOpen: true))
            await temp.CopyToAsync(brotli);

        // "X" is the format code GetBom later switches on to pick the XML deserializer.
        var buildId = ImportBuild(bom, buffer.ToArray(), "X", validateImportPermission);
        // Analysis runs only after ImportBuild has committed, so it sees the new packages.
        await ProjectBuildAnalyzer.AnalyzeBuildAsync(buildId);
    }
    public static async Task ImportJsonAsync(Stream source, Action<int?> validateImportPermission)
    {
        using var temp = new TemporaryStream();
        await source.CopyToAsync(temp);
        temp.Position = 0;
        // Same flow as ImportXmlAsync, but deserialized asynchronously with the JSON serializer.
        Bom bom = await CycloneDX.Json.Serializer.DeserializeAsync(temp);
        temp.Position = 0;
        using var buffer = new MemoryStream();
        using (var brotli = new BrotliStream(buffer, CompressionMode.Compress, leaveOpen: true))
            await temp.CopyToAsync(brotli);

        // "J" is the format code GetBom maps back to the JSON deserializer.
        var buildId = ImportBuild(bom, buffer.ToArray(), "J", validateImportPermission);
        await ProjectBuildAnalyzer.AnalyzeBuildAsync(buildId);
    }
    /// <summary>
    /// Exports at ExportBuild's default spec, v1_7; unknown project or build surfaces as
    /// ArgumentException from ExportBuild.
    /// </summary>
    public static void ExportXml(int projectId, string buildNumber, Stream output)
    {
        ArgumentNullException.ThrowIfNull(output);

        var bom = ExportBuild(projectId, buildNumber);
        CycloneDX.Xml.Serializer.Serialize(bom, output);
    }
    public static Task ExportJsonAsync(int projectId, string buildNumber, Stream output)
    {
        ArgumentNullException.ThrowIfNull(output);

        var bom = ExportBuild(projectId, buildNumber);
        return CycloneDX.Json.Serializer.SerializeAsync(bom, output);
    }
    /// <summary>
    /// Used by ExportAsync so the caller-chosen spec string reaches ExportBuild.
    /// </summary>
    private static void ExportBuildXml(int projectId, string buildNumber, string spec, Stream output)
    {
        ArgumentNullException.ThrowIfNull(output);

        var bom = ExportBuild(projectId, buildNumber, spec);
        CycloneDX.Xml.Serializer.Serialize(bom, output);
    }
    private static Task ExportBuildJsonAsync(int projectId, string buildNumber, string spec, Stream output)
    {
        ArgumentNullException.ThrowIfNull(output);

        var bom = ExportBuild(projectId, buildNumber, spec);
        return CycloneDX.Json.Serializer.SerializeAsync(bom, output);
    }
    public static async Task ExportAsync(AhHttpContext context, Action<int?> validateExportPermission)
    {
        // A parseable integer projectId takes precedence; otherwise the project name is looked up,
        // and if neither is given the request fails with 400.
        if (!int.TryParse(context.Request.QueryString["projectId"], out var projectId))
        {
            var projectName = context.Request.QueryString["project"];
            if (!string.IsNullOrEmpty(projectName))
            {
                projectId = (await DB.Projects_GetProjectAsync(null, projectName))?.Project_Id ?? throw new HttpException(400, "Invalid project name.");
            }
            else
            {
                throw new HttpException(400, "Invalid or missing projectId.");
            }
        }

        // The build number is read from the first present of buildNumber, versionNumber, version,
        // in that order.
        var buildNumber = context.Request.QueryString["buildNumber"] ?? context.Request.QueryString["versionNumber"] ?? context.Request.QueryString["version"] ?? throw new HttpException(400, "Invalid buildNumber.");
        // The spec string is not validated here; ExportBuild falls back to v1_7 for any value it
        // cannot parse.
        var spec = context.Request.QueryString["spec"] ?? "v1_7";

        // The build is fetched before the permission check so the validator receives that build's
        // feed group; the validator may throw to deny access.
        var build = DB.Projects_GetBuildByProject(projectId, buildNumber) ?? throw new HttpException(400, "Invalid project or build.");
        validateExportPermission(build.FeedGroup_Id);

        var format = context.Request.QueryString["format"];

        using var output = context.GetOutputStreamWithCompression();
        switch (format)
        {
            case "xml":
                // Headers are set before the body is written; for project "app" and build "1.2.0"
                // the file name is app-1.2.0-bom.xml.
                context.Response.ContentType = "text/xml";
                context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{build.Project_Name}-{build.Build_Number}-bom.xml\"");
                BomUtil.ExportBuildXml(projectId, buildNumber, spec, output);
                break;
            case "json":
                context.Response.ContentType = "application/json";
                context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{build.Project_Name}-{build.Build_Number}-bom.json\"");
                await BomUtil.ExportBuildJsonAsync(projectId, buildNumber, spec, output);
                break;
            default:
                // Any format other than exactly "xml" or "json", including a missing one, is
                // rejected with 400.
                throw new HttpException(400, "Invalid export format.");
        }
    }

    /// <summary>
    /// The SBOM's metadata component defines the target: its full name is the project name and its
    /// Version is the build number. The project keeps its existing owner, feed group and id.
    /// Description and first external reference URL become null when empty, and classification Null
    /// stores no type. Returns the created or updated build id.
    /// </summary>
    private static int ImportBuild(Bom bom, byte[] originalSbomBytes,string originalFormatCode, Action<int?> validateImportPermission)
    {
        var component = bom.Metadata.Component;
        var projectName = component!.GetFullName();
                
        using var context = new Privobex.ProGet.Data.DB.Context();

        // The transaction starts before the project lookup so the permission decision and all
        // writes see the same state.
        context.BeginTransaction();

        // validate permissions first
        var project = context.Projects_GetProject(null, projectName);
        // A new project has no feed group, so permission is validated with null when the project
        // does not exist yet.
        {
            try
            {
                // An existing project's feed group is passed to the validator.
                validateImportPermission(project?.FeedGroup_Id);
            }
            catch
            {
                context.RollbackTransaction(); // Rollback before rethrowing
                throw;
            }
        }

        // see comment in Projects_CreateOrUpdateProject for info about these parameters
        var projectId = context.Projects_CreateOrUpdateProject(
            projectName, 
            AH.NullIf(component.Description,string.Empty),
            project?.Project_Owner,
            new ProjectConfiguration 
            { 
                Url = AH.NullIf(component.ExternalReferences?.FirstOrDefault()?.Url, string.Empty), 
                Type = AH.NullIf(component.Type, Component.Classification.Null)?.ToString()
            }.ToPersistedObjectXml(),
            project?.FeedGroup_Id,
            null, 
            null, 
            project?.Project_Id
        ).Value;

        // Looking up the existing build lets a re-import keep its stage, status, analysis date and
        // result, and vulnerability count. A new build starts at stage "Build" with status code
        // "A".
        var existingBuild = context.Projects_GetBuildByProject(projectId, component.Version);

        var buildId = context.Projects_CreateOrUpdateBuild(
            projectId,
            null, // not currently supporting renaming projects from SBOMs
            component.Version,
            existingBuild?.ProjectBuildStage_Name ?? "Build",
            existingBuild?.BuildStatus_Code ?? "A",
            new ProjectReleaseConfiguration { Url = AH.NullIf(component.ExternalReferences?.FirstOrDefault()?.Url, string.Empty) }.ToPersistedObjectXml(),
            existingBuild?.LastAnalyzed_Date,
            existingBuild?.LastAnalyzed_Result_Code,
            existingBuild?.Vulnerability_Count,
            existingBuild?.ProjectBuild_Id
        ).Value;
                    
        if(bom.Components != null)
        {
            foreach(var bomComponent in bom.Components)
            {
                // Components without a purl that PUrl.TryParse accepts are skipped silently and
                // never become build packages.
                if(PUrl.TryParse(bomComponent.Purl, out var parsedPurl))
                {
                    context.Projects_CreateBuildPackage(
                        buildId, 
                        parsedPurl.PackageType, 
                        parsedPurl.PackageGroupName, 
                        parsedPurl.PackageName, 
                        parsedPurl.PackageVersion, 
                        parsedPurl.Qualifier
                    );
                }
            }
        }

        // Stores the Brotli-compressed original with its format code and the UTC import time, so
        // export can later enrich its output from it.
        context.Projects_ImportBuildSbom(buildId, originalSbomBytes, originalFormatCode, DateTime.UtcNow);

        // Commit happens only after every write above has succeeded.
        context.CommitTransaction();
        return buildId;
    }

    /// <summary>
    /// Throws ArgumentException when the project or the build is not found. DB values are written
    /// first so Munge can only fill fields they leave empty.
    /// </summary>
    private static Bom ExportBuild(int projectId, string buildNumber, string spec="v1_7")
    {
        var project = (DB.Projects_GetProject(projectId, null) ?? throw new ArgumentException("Invalid project ID."));
        var projectConfig = ProjectConfiguration.FromData(project);

        var build = DB.Projects_GetBuildByProject(projectId, buildNumber) ?? throw new ArgumentException("Project release not found.");
        var buildInfo = DB.Projects_GetBuildInfo(build.ProjectBuild_Id);
        var buildPackages = buildInfo.ProjectBuildPackages_Extended;
        var packageLicenses = buildInfo.PackageLicenses_Extended;

        var externalRefs = new List<ExternalReference>();

        // A project or build URL is added as a Website reference only when it is not blank.
        if (!string.IsNullOrWhiteSpace(projectConfig.Url))
        {
            externalRefs.Add(new ExternalReference {
                Type = ExternalReference.ExternalReferenceType.Website,
                Url = projectConfig.Url,
                Comment = "Project URL"
            });
        }
        if (!string.IsNullOrWhiteSpace(build.Configuration.Url))
        {
            externalRefs.Add(new ExternalReference {
                Type = ExternalReference.ExternalReferenceType.Website,
                Url = build.Configuration.Url,
                Comment = "Build URL"
            });
        }

        // Any spec string that is not a SpecificationVersion name falls back to v1_7.
        if(!System.Enum.TryParse<SpecificationVersion>(spec, out var specVersion))
            specVersion = SpecificationVersion.v1_7;

        var toolsList = new List<Tool>();
        // Tool metadata depends on the version. Below v1_5 only a legacy Tool entry is written.
        // From v1_5 the tool is a Component: v1_5 uses the Author string, later versions use
        // Manufacturer. For example, "v1_4" yields one Tool and no component, and "v1_6" yields
        // one component with Manufacturer.
        if(specVersion < SpecificationVersion.v1_5)
        {
            toolsList.Add(new Tool {
                Vendor = "Example Vendor",
                Name = "ProGet",
                Version = PrivobexLib.ApplicationVersion?.ToString()
            });
        }
        var componentsList = new List<Component>();
        if(specVersion >= SpecificationVersion.v1_5)
        {
            componentsList.Add(new Component {
                Type = Component.Classification.Application,
                Manufacturer = specVersion > SpecificationVersion.v1_5 ? new OrganizationalEntity { Name = "Example Vendor"} : null,
                Author = specVersion == SpecificationVersion.v1_5 ? "Example Vendor" : null,
                Name = "ProGet",
                Version = PrivobexLib.ApplicationVersion?.ToString()
            });
        }

        // The metadata component's Type is parsed back from the stored project Type string, which
        // import wrote with ToString. A value that does not parse becomes Classification.Null.
        var bom = new Bom 
        {
            SpecVersion = specVersion,
            Metadata = new Metadata {
                Timestamp = DateTime.UtcNow,                
                Tools = new ToolChoices {
                    Tools = toolsList,
                    Components = componentsList,
                },
                Component = new Component {
                    Name = project.Project_Name,
                    Version = build.Build_Number,
                    Description = project.Project_Description,
                    Type = System.Enum.TryParse<Component.Classification>(ProjectConfiguration.FromData(project).Type, out var classification) ? classification : Component.Classification.Null,
                    ExternalReferences = externalRefs
                }
            }
        };

        bom.Components ??= [];

        // Groups license definitions by package version id; indexing the lookup with an id that
        // has no licenses yields an empty sequence.
        var packageLicenseIndex = packageLicenses
            .ToLookup(
                l => l.PackageVersion_Id,
                l => LicenseMan.GetLicenseDefinition(l.License_Id)
            );

        foreach(var package in buildPackages)
        {
            var purl = package.GetPUrl();
                
            var url = AhHttpContext.Current?.Request?.Url;
            var urlBase = (url != null ? $"{url.Scheme}://{url.Host}{(!url.IsDefaultPort ? ":" + url.Port.ToString() : string.Empty)}" : null) ?? ProGetConfig.Web.BaseUrl;
            var purlQuery = string.IsNullOrWhiteSpace(urlBase)
                ? null
                : $"{urlBase.TrimEnd('/')}/packages/from-purl?purl={System.Web.HttpUtility.UrlEncode(purl?.ToString() ?? string.Empty)}";
                
            var component = new Component {
                Type = Component.Classification.Library,
                Name = package.Package_Name,
                Group = package.PackageGroup_Name,
                Purl = purl.ToString(),
                Version = package.Package_Version,
                ExternalReferences = purlQuery == null ? null : new List<ExternalReference> {
                    new ExternalReference {
                        Type = ExternalReference.ExternalReferenceType.Website,
                        Url = purlQuery
                    }
                }
            };
            // Each license definition adds one LicenseChoice whose Id is the license code.
            foreach (var license in packageLicenseIndex[package.PackageVersion_Id])
            {
                // Candidate texts come only from license groups in which every file is described
                // as "Built in", narrowed to files whose hash is in this license's FileHashes. The
                // first match is attached as base64 plain text, and none leaves Text null.
                var licenseText = LicenseMan.AllLicenseData.LicenseFiles
                    .GroupBy(file => file.License_Id)
                    .Where(fileGroups => !fileGroups.Any(f => f.File_Description_Text!="Built in"))
                    .SelectMany(fileGroups => fileGroups)
                    .Where(file => license.FileHashes.Contains(file.FileHash))
                    .Select(file => new AttachedText {
                        Encoding = "base64",
                        ContentType = "text/plain",
                        Content = Convert.ToBase64String(file.File_Contents_Bytes)
                    });
                    
                // Licenses is created lazily, so a package with no license definitions keeps a
                // null list; MungeComponent can then fill it from an original SBOM.
                component.Licenses ??= [];
                component.Licenses.Add(new LicenseChoice {
                    License = new License {
                        Id = license.Code,
                        Text = licenseText.FirstOrDefault()
                    }
                });

            }
            bom.Components.Add(component);
        }

        // All stored originals for the build are decoded; records that GetBom cannot turn into a
        // Bom are dropped.
        var originalBoms = DB.Context.Default.Projects_GetBuildSboms(build.ProjectBuild_Id, null);
        var boms = originalBoms
            .Select(b => BomUtil.GetBom(b))
            .Where(b => b is not null)
            .ToList();

        Munge(bom, boms);

        return bom;
    }

    /// <summary>
    /// Enriches the generated Bom from the originals without overriding it. Components are matched
    /// by exact purl string, and each original's external references are appended to the top-level
    /// list.
    /// </summary>
    private static void Munge(Bom bom, IEnumerable<Bom> originalBoms)
    {
        var bomComponentsByPurl = new Dictionary<string, Component>();

        // Build a lookup for components by purl for quick access
        foreach (var comp in bom.Components)
        {
            // Indexer assignment means that when two generated components share a purl, only the
            // last one is found and enriched.
            bomComponentsByPurl[comp.Purl] = comp;
        }

        foreach (var otherBom in originalBoms)
        {
            // Munge metadata component properties if missing
            MungeComponent(bom.Metadata.Component, otherBom.Metadata.Component);

            // Munge components by purl
            if (otherBom.Components != null)
            {
                foreach (var compToMunge in otherBom.Components)
                {
                    // Original components with no purl, or a purl not among the generated
                    // components, are ignored.
                    if (compToMunge.Purl is not null && bomComponentsByPurl.TryGetValue(compToMunge.Purl, out var bomComp))
                    {
                        MungeComponent(bomComp, compToMunge);
                    }
                }
            }

            // Merge external references
            if (otherBom.ExternalReferences != null)
            {
                foreach(var extRef in otherBom.ExternalReferences)
                {
                    bom.ExternalReferences ??= [];
                    bom.ExternalReferences.Add(extRef);
                }
            }
        }
    }

    /// <summary>
    /// Each field is copied only when current's is null, so the first original to supply a value
    /// wins and later ones cannot replace it. Collections such as Hashes, Licenses and
    /// ExternalReferences are taken whole, not merged, and are the same list instances as other's.
    /// </summary>
    private static void MungeComponent(Component current, Component other)
    {
        current.Author ??= other.Author;
        current.BomRef ??= other.BomRef;
        current.Copyright ??= other.Copyright;
        current.Cpe ??= other.Cpe;
        current.Description ??= other.Description;
        current.Evidence ??= other.Evidence;
        current.Pedigree ??= other.Pedigree;
        current.Publisher ??= other.Publisher;
        current.Purl ??= other.Purl;
        current.ReleaseNotes ??= other.ReleaseNotes;
        current.Scope ??= other.Scope;
        current.Hashes ??= other.Hashes;
        current.Licenses ??= other.Licenses;
        current.ExternalReferences ??= other.ExternalReferences;
    }

    internal static Bom? GetBom(ProjectBuildSboms b)
    {
        // A missing or empty payload yields null, which ExportBuild filters out.
        if (b.OribinalSbom_Bytes == null || b.OribinalSbom_Bytes.Length == 0)
            return null;

        // Decompress the BOM bytes
        using var decompressed = new BrotliStream(new MemoryStream(b.OribinalSbom_Bytes, false), CompressionMode.Decompress);
        Bom? bom = null;
        // A format code other than "X" or "J" leaves bom null.
        switch(b.Format_Code)
        {
            case "X":
                bom = CycloneDX.Xml.Serializer.Deserialize(decompressed);
                break;
            case "J":
                var task = CycloneDX.Json.Serializer.DeserializeAsync(decompressed);
                // The method is synchronous, so it blocks on the async JSON deserializer to get
                // its result.
                bom = task.GetAwaiter().GetResult();
                break;
        }

        return bom;
    }

}
