/*
 * Serves license-management requests under /api/licenses/ for API-key callers, dispatching on the
 * path text after that prefix. The endpoints list, add, update and delete license definitions,
 * add, delete and download license files, and handle an audit request. The routing regex match is
 * stored at construction, and ProcessRequestAsync switches on its captured group to choose the
 * action. Each action checks the HTTP method first, and all but audit then require
 * license-management permission before reading the query string or JSON body and calling
 * LicenseMan or DB. Errors surface as HttpException with 400, 403 or 404 status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Privobex.Web;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Bom;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Licenses;

[CanonicalRegexUrl]
internal sealed partial class LicensesApiHandler : ProGetApiKeySecuredHandler, IPageFreeRegexHandler
{
    /// <summary>
    /// Regex match from routing; group 1 is everything after "/api/licenses/" and is read once per
    /// request in ProcessRequestAsync.
    /// </summary>
    private Match ccf;

    public LicensesApiHandler(Match match)
    {
        ccf = match;
    }

    /// <summary>
    /// ExplicitCapture leaves only the named group 1 capturing, and ".*" takes the rest of the path
    /// including slashes, so "files/add" arrives as one token.
    /// </summary>
    [GeneratedRegex("^/api/licenses/(?<1>.*)", RegexOptions.ExplicitCapture)]
    public static partial Regex UrlRegex();

    public static IHttpAsyncHandler Create(Match match)
    {
        return new LicensesApiHandler(match);
    }

    protected override Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        // The comparison is exact and case-sensitive on the captured text, so for example "List"
        // or "list/" fall to the default arm and yield 400.
        return ((ReadOnlySpan<char>)ccf.Groups[1].ValueSpan) switch
        {
            "list" => ListLicensesAsync(context, output, apiContext),
            "add" => AddLicenseAsync(context, output, apiContext),
            "update" => UpdateLicenseAsync(context, output, apiContext),
            "delete" => DeleteLicenseAsync(context, output, apiContext),
            "files/add" => AddLicenseFileAsync(context, output, apiContext),
            "files/delete" => DeleteLicenseFileAsync(context, output, apiContext),
            "files/download" => DownloadLicenseAsync(context, output, apiContext),
            "audit" => AuditPackageLicensesAsync(context, output, apiContext),
            _ => throw new HttpException(400, "Invalid API endpoint."),
        };
    }

    /// <summary>
    /// Throws 403 instead of returning a flag, so every action must call it before doing any work.
    /// </summary>
    private static void EnsureCanManageLicenses(WebApiContext apiContext)
    {
        if (!apiContext.CanManageLicenses())
        {
            throw new HttpException(403, "Not authorized to manage licenses.");
        }
    }

    private static Task ListLicensesAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        // The method check runs before the permission check, so a wrong method is reported even to
        // callers without license rights.
        StandardApiHandler.EnsureMethod(context, "GET", "HEAD");
        EnsureCanManageLicenses(apiContext);
        context.Response.ContentType = "application/json";
        // Empty arrays become null rather than empty lists, and file hashes, name ids and version
        // ids are sent as their ToString text.
        return JsonSerializer.SerializeAsync(output, LicenseMan.GetLicenseDefinitions().Select(l => new LicenseInfo
        {
            Id = l.Id,
            Code = l.Code,
            Title = l.Title,
            Spdx = l.SpdxCodes.Length > 0 ? (IReadOnlyList<string>)l.SpdxCodes : null,
            Urls = l.LicenseUrls.Length > 0 ? (IReadOnlyList<string>)l.LicenseUrls : null,
            Hashes = l.FileHashes.Length > 0 ? l.FileHashes.Select(h => h.ToString()).ToList() : null,
            PackageNames = l.NameIds.Length > 0 ? l.NameIds.Select(n => n.ToString()).ToList() : null,
            Purls = l.VersionIds.Length > 0 ? l.VersionIds.Select(v => v.ToString()).ToList() : null
        }), LicenseApiJsonContext.Default.IEnumerableLicenseInfo, context.CancellationToken);
    }

    private static Task DownloadLicenseAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "GET", "HEAD");
        EnsureCanManageLicenses(apiContext);
        context.Response.ContentType = "text/plain";
        string text = context.Request.QueryString["code"];
        string queryString = context.Request.QueryString["hash"];
        // A hash argument takes precedence, so when both hash and code are given, code is ignored.
        if (!string.IsNullOrEmpty(queryString))
        {
            HexString hex = HexString.Parse(queryString);
            // Linear scan over all loaded license files; the first file whose hash equals the
            // parsed value is used.
            LicenseFiles source = LicenseMan.AllLicenseData.LicenseFiles.FirstOrDefault((LicenseFiles l) => l.FileHash == hex);
            byte[] array = source?.File_Contents_Bytes;
            // A missing file and a file without stored contents both give the same 400.
            if (array == null)
            {
                throw new HttpException(400, $"License with hash {hex} not found.");
            }
            byte[] buffer = array;
            output.Write(buffer);
        }
        else
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new HttpException(400, "Missing code or hash query string arguments.");
            }
            if (!LicenseMan.TryGetLicenseDefinition(text, out var definition))
            {
                throw new HttpException(400, "License " + text + " not found.");
            }
            int? licenseId = definition.Id;
            // Takes the first file linked to the license; a license with no file writes a
            // zero-byte body instead of failing.
            LicenseFiles source2 = LicenseMan.AllLicenseData.LicenseFiles.FirstOrDefault((LicenseFiles l) => l.License_Id == licenseId);
            byte[] array2 = source2?.File_Contents_Bytes;
            output.Write(array2 ?? Array.Empty<byte>());
        }
        // All writes above are synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    private static async Task AddLicenseAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        EnsureCanManageLicenses(apiContext);
        // The body must be a JSON license object; a literal null body deserializes to null and
        // gets 400.
        LicenseInfo licenseInfo = await JsonSerializer.DeserializeAsync(context.Request.InputStream, LicenseApiJsonContext.Default.LicenseInfo, context.CancellationToken);
        if (licenseInfo == null)
        {
            throw new HttpException(400, "Expected license object.");
        }
        await DB.Licenses_ImportLicenseAsync(licenseInfo.Code, licenseInfo.Title, string.Join(',', licenseInfo.Urls ?? Array.Empty<string>()), Enumerable.Empty<ImportLicenseFileEntry>());
    }

    private static async Task UpdateLicenseAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        EnsureCanManageLicenses(apiContext);
        LicenseInfo info = await JsonSerializer.DeserializeAsync(context.Request.InputStream, LicenseApiJsonContext.Default.LicenseInfo, context.CancellationToken);
        if (info == null)
        {
            throw new HttpException(400, "Expected license object.");
        }
        // The license is looked up by code alone, with a null id; no match gives 404.
        Licenses_Extended val = await DB.Licenses_GetLicenseAsync((int?)null, info.Code);
        if (!(val is Licenses_Extended entity))
        {
            throw new HttpException(404, "License not found.");
        }
        List<int> packageIds = null;
        // Names are parsed and resolved to database ids one at a time, so an invalid later name
        // throws 400 after earlier names have already been resolved, and before the license update
        // runs.
        if (info.PackageNames?.Count > 0)
        {
            packageIds = new List<int>();
            foreach (string text in info.PackageNames)
            {
                if (!PackageNameId.TryParse(text, out var val2))
                {
                    throw new HttpException(400, "Invalid package name: " + text);
                }
                packageIds.Add((await val2.EnsureDatabaseIdAsync()).Id.Value);
            }
        }
        List<int> purlDbIds = null;
        if (info.Purls?.Count > 0)
        {
            purlDbIds = new List<int>();
            foreach (string text2 in info.Purls)
            {
                if (!PUrl.TryParse(text2, out var val3))
                {
                    throw new HttpException(400, "Invalid purl: " + text2);
                }
                // Each parsed purl is cast to PackageVersionId to obtain its database id.
                purlDbIds.Add((await ((PackageVersionId)val3).EnsureDatabaseIdAsync()).Id.Value);
            }
        }
        // Each list is sent as comma-separated text, for example purl ids [12, 40] become "12,40";
        // absent or empty lists are passed as null.
        await DB.Licenses_UpdateLicenseDataAsync(entity.License_Id, null, null, (purlDbIds?.Count > 0) ? string.Join(',', purlDbIds) : null, (packageIds?.Count > 0) ? string.Join(',', packageIds) : null, (info.Spdx?.Count > 0) ? string.Join(',', info.Spdx) : null, (info.Urls?.Count > 0) ? string.Join(',', info.Urls) : null);
    }

    private static Task DeleteLicenseAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        EnsureCanManageLicenses(apiContext);
        // The id must parse as an int; a missing or non-numeric value gives 400.
        if (!int.TryParse(context.Request.QueryString["id"], out var licenseId))
        {
            throw new HttpException(400, "Missing required query string argument: id");
        }
        return DB.Licenses_DeleteLicenseAsync(licenseId);
    }

    private static async Task AddLicenseFileAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        EnsureCanManageLicenses(apiContext);
        // An id argument takes precedence; only when it is missing or unparsable is the code
        // looked up, here with the synchronous call.
        int? num = AH.ParseInt(context.Request.QueryString["id"]);
        if (!num.HasValue)
        {
            string text = context.Request.QueryString["code"];
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new HttpException(400, "Missing required query argument: id or code");
            }
            Licenses_Extended val = DB.Licenses_GetLicense((int?)null, text);
            if (!(val is Licenses_Extended val2))
            {
                throw new HttpException(400, "License " + text + " not found.");
            }
            num = val2.License_Id;
        }
        using TemporaryStream licenseFile = new TemporaryStream();
        context.Request.InputStream.CopyTo(licenseFile);
        licenseFile.Position = 0L;
        byte[] hash = LicenseMan.CalculateLicenseFileHash(licenseFile);
        licenseFile.Position = 0L;
        // Any failure from the insert is reported as the same 400 "already associated" message,
        // whatever its cause.
        try
        {
            await DB.Licenses_CreateLicenseFileAsync(num, hash, "Added via API by " + apiContext.UsernameForDownloadRecords + ".", (VarBinaryInput)licenseFile);
        }
        catch
        {
            throw new HttpException(400, "File is already associated with a license.");
        }
    }

    private static Task DeleteLicenseFileAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        EnsureCanManageLicenses(apiContext);
        string text = context.Request.QueryString["hash"];
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new HttpException(400, "Missing required query argument: hash");
        }
        byte[] array;
        try
        {
            // Convert.FromHexString rejects odd-length input or non-hex characters (for example
            // "ABC"), and that is turned into a 400.
            array = Convert.FromHexString(text);
        }
        catch
        {
            throw new HttpException(400, "Invalid hex string for hash argument.");
        }
        return DB.Licenses_DeleteLicenseFileAsync(array);
    }

    private static Task AuditPackageLicensesAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        StandardApiHandler.EnsureMethod(context, "POST");
        // Only the limit check runs here; if it does not throw, the endpoint always answers 400.
        ScaApiHandler.ValidateLimit();
        throw new HttpException(400, "API endpoint is invalid.");
    }
}
