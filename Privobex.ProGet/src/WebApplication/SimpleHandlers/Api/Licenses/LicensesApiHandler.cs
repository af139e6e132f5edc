/*
 * Serves the license-management HTTP API under /api/licenses/ and picks the action from the path
 * text after that prefix. Create wraps the regex match in a handler, and ProcessRequestAsync
 * switches on the captured suffix to one static action method. Each action first checks the HTTP
 * method. All but the audit action then check license-management permission before they read query
 * arguments or a JSON LicenseInfo body. Reads go through LicenseMan, and each write is a DB call
 * followed by LicenseMan.InvalidateCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Bom;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Licenses;

[CanonicalRegexUrl]
internal sealed partial class LicensesApiHandler : ProGetApiKeySecuredHandler, IPageFreeRegexHandler
{
    /// <summary>
    /// Regex match of the request path, kept from construction so that ProcessRequestAsync can read
    /// the captured action name.
    /// </summary>
    private Match match;

    public LicensesApiHandler(Match match)
    {
        this.match = match;
    }

    /// <summary>
    /// Group 1 takes everything after the prefix, so /api/licenses/files/add captures "files/add";
    /// ExplicitCapture leaves that named group as the only capture.
    /// </summary>
    [GeneratedRegex(@"^/api/licenses/(?<1>.*)", RegexOptions.ExplicitCapture)]
    public static partial Regex UrlRegex();

    public static IHttpAsyncHandler Create(Match match) => new LicensesApiHandler(match);

    protected override Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        // The switch compares whole strings and is case-sensitive, so "List" or "list/" falls to
        // the default arm and produces a 400.
        return this.match.Groups[1].Value switch
        {
            "list" => ListLicensesAsync(context, output, apiContext),
            "add" => AddLicenseAsync(context, output, apiContext),
            "update" => UpdateLicenseAsync(context, output, apiContext),
            "delete" => DeleteLicenseAsync(context, output, apiContext),
            "files/add" => AddLicenseFileAsync(context, output, apiContext),
            "files/delete" => DeleteLicenseFileAsync(context, output, apiContext),
            "files/download" => DownloadLicenseAsync(context, output, apiContext),
            "audit" => AuditPackageLicensesAsync(context, output, apiContext),
            _ => throw new HttpException(400, "Invalid API endpoint.")
        };
    }

    private static void EnsureCanManageLicenses(WebApiContext apiContext)
    {
        if (!apiContext.CanManageLicenses())
            throw new HttpException(403, "Not authorized to manage licenses.");
    }

    private static Task ListLicensesAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "GET", "HEAD");
        EnsureCanManageLicenses(apiContext);

        context.Response.ContentType = "application/json";
        // The Select is lazy, so each definition is projected as it is written by the
        // source-generated serializer context.
        return JsonSerializer.SerializeAsync(
            output,
            LicenseMan.GetLicenseDefinitions().Select(l => new LicenseInfo
            {
                Id = l.Id,
                Code = l.Code,
                Title = l.Title,
                Spdx = l.SpdxCodes.Length > 0 ? l.SpdxCodes : null,
                Urls = l.LicenseUrls.Length > 0 ? l.LicenseUrls : null,
                Hashes = l.FileHashes.Length > 0 ? [.. l.FileHashes.Select(h => h.ToString())] : null,
                PackageNames = l.NameIds.Length > 0 ? [.. l.NameIds.Select(n => n.ToString())] : null,
                Purls = l.VersionIds.Length > 0 ? [.. l.VersionIds.Select(v => v.ToString())] : null
            }),
            LicenseApiJsonContext.Default.IEnumerableLicenseInfo,
            context.CancellationToken
        );
    }

    private static Task DownloadLicenseAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "GET", "HEAD");
        EnsureCanManageLicenses(apiContext);

        // The content type is set before either argument is checked, so the 400 responses below
        // are raised after it is already set.
        context.Response.ContentType = "text/plain";

        string? code = context.Request.QueryString["code"];
        string? hashString = context.Request.QueryString["hash"];

        // When both arguments are given, hash takes precedence and code is ignored.
        if (!string.IsNullOrEmpty(hashString))
        {
            var hash = HexString.Parse(hashString);
            // An unknown hash is reported as 400, not 404.
            var data = LicenseMan.AllLicenseData.LicenseFiles.FirstOrDefault(l => l.FileHash == hash)?.File_Contents_Bytes;
            if (data == null)
                throw new HttpException(400, $"License with hash {hash} not found.");

            output.Write(data);
        }
        else if (!string.IsNullOrEmpty(code))
        {
            if (!LicenseMan.TryGetLicenseDefinition(code, out var definition))
                throw new HttpException(400, "License " + code + " not found.");

            // A known license with no file writes an empty body instead of failing. If a license
            // has several files, the first one in LicenseFiles is written.
            var data = LicenseMan.AllLicenseData.LicenseFiles.FirstOrDefault(l => l.License_Id == definition.Id)?.File_Contents_Bytes;
            output.Write(data ?? []);
        }
        else
        {
            throw new HttpException(400, "Missing code or hash query string arguments.");
        }

        // The write above is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }

    private static async Task AddLicenseAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        EnsureCanManageLicenses(apiContext);

        var license = await JsonSerializer.DeserializeAsync(
            context.Request.InputStream,
            LicenseApiJsonContext.Default.LicenseInfo,
            context.CancellationToken
        ) ?? throw new HttpException(400, "Expected license object.");

        await DB.Licenses_ImportLicenseAsync(
            license.Code,
            license.Title,
            string.Join(',', license.Urls ?? []),
            Enumerable.Empty<ImportLicenseFileEntry>()
        );

        LicenseMan.InvalidateCache();
    }

    private static async Task UpdateLicenseAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        EnsureCanManageLicenses(apiContext);

        var input = await JsonSerializer.DeserializeAsync(
            context.Request.InputStream,
            LicenseApiJsonContext.Default.LicenseInfo,
            context.CancellationToken
        ) ?? throw new HttpException(400, "Expected license object.");

        // Both Id and Code from the body are passed to the lookup, and a null result gives 404.
        var license = await DB.Licenses_GetLicenseAsync(input.Id, input.Code) ?? throw new HttpException(404, "License not found.");

        // Null means PackageNames was absent from the body. This stays distinct from an empty
        // list, which yields an empty string in the update below.
        List<int>? nameIds = null;
        if (input.PackageNames != null)
        {
            nameIds = [];
            foreach (var packageName in input.PackageNames)
            {
                if (!PackageNameId.TryParse(packageName, out var parsed))
                    throw new HttpException(400, "Invalid package name: " + packageName);

                // Names are resolved one at a time. The first name that does not parse stops the
                // request with a 400 before the license update, although the names resolved before
                // it have already been awaited.
                nameIds.Add((await parsed.EnsureDatabaseIdAsync()).Id!.Value);
            }
        }

        List<int>? versionIds = null;
        if (input.Purls != null)
        {
            versionIds = [];
            foreach (var purl in input.Purls)
            {
                if (!PUrl.TryParse(purl, out var parsed))
                    throw new HttpException(400, "Invalid purl: " + purl);

                // Each parsed purl is cast to PackageVersionId before its database id is resolved.
                versionIds.Add((await ((PackageVersionId)parsed).EnsureDatabaseIdAsync()).Id!.Value);
            }
        }

        // Lists are sent as comma-joined ids, so resolved ids 12 and 7 give "12,7", and absent
        // lists pass null. Code and title are each passed through AH.CoalesceString with the input
        // value first and the stored value second.
        await DB.Licenses_UpdateLicenseDataAsync(
            license.License_Id,
            AH.CoalesceString(input.Code, license.External_Id),
            AH.CoalesceString(input.Title, license.Title_Text),
            versionIds == null ? null : string.Join(',', versionIds),
            nameIds == null ? null : string.Join(',', nameIds),
            input.Spdx == null ? null : string.Join(',', input.Spdx),
            input.Urls == null ? null : string.Join(',', input.Urls)
        );

        LicenseMan.InvalidateCache();
    }

    private static async Task DeleteLicenseAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        EnsureCanManageLicenses(apiContext);

        // A missing or non-numeric id fails TryParse and gives a 400.
        if (!int.TryParse(context.Request.QueryString["id"], out var id))
            throw new HttpException(400, "Missing required query string argument: id");

        await DB.Licenses_DeleteLicenseAsync(id);

        LicenseMan.InvalidateCache();
    }

    private static async Task AddLicenseFileAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        EnsureCanManageLicenses(apiContext);

        // When id gives null, the license is looked up by code instead. A blank code or an unknown
        // license gives a 400.
        int? licenseId = AH.ParseInt(context.Request.QueryString["id"]);
        if (licenseId == null)
        {
            var code = context.Request.QueryString["code"];
            if (string.IsNullOrWhiteSpace(code))
                throw new HttpException(400, "Missing required query argument: id or code");
            var license = DB.Licenses_GetLicense(null, code) ?? throw new HttpException(400, "License " + code + " not found.");
            licenseId = license.License_Id;
        }

        // The body is copied to a seekable temporary stream because it is read twice: once for the
        // hash and once for storage. The position is reset to 0 before each read.
        using var licenseFile = new TemporaryStream();
        context.Request.InputStream.CopyTo(licenseFile);
        licenseFile.Position = 0;

        byte[] hash = LicenseMan.CalculateLicenseFileHash(licenseFile);
        licenseFile.Position = 0;

        try
        {
            // The stored note records the API caller's username.
            await DB.Licenses_CreateLicenseFileAsync(licenseId, hash, "Added via API by " + apiContext.UsernameForDownloadRecords + ".", licenseFile);
            LicenseMan.InvalidateCache();
        }
        catch
        {
            throw new HttpException(400, "File is already associated with a license.");
        }
    }

    private static async Task DeleteLicenseFileAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        EnsureCanManageLicenses(apiContext);

        string? hashString = context.Request.QueryString["hash"];
        if (string.IsNullOrWhiteSpace(hashString))
            throw new HttpException(400, "Missing required query argument: hash");

        byte[] hash;
        try
        {
            // FromHexString throws on an odd length or on non-hex characters. For example, "0A1b"
            // gives bytes 0x0A and 0x1B, while "ABC" fails; that throw is turned into a 400.
            hash = Convert.FromHexString(hashString);
        }
        catch
        {
            throw new HttpException(400, "Invalid hex string for hash argument.");
        }

        await DB.Licenses_DeleteLicenseFileAsync(hash);

        LicenseMan.InvalidateCache();
    }

    private static Task AuditPackageLicensesAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        // This action checks the method and ScaApiHandler.ValidateLimit, and calls no
        // license-management permission check.
        ScaApiHandler.ValidateLimit();

        throw new HttpException(400, "API endpoint is invalid.");
    }
}
