/*
 * Serves the receiving side of system replication for vulnerability assessments under
 * /api/system-replication/. ProcessRequestAsync checks the license, the API key's permission, the
 * replication configuration and the major version, then routes on the normalized trailing path to
 * one of three operations. The GET list operation streams the local assessment types and the
 * assessments, each with its comments, as one JSON object. PUT and DELETE operations create,
 * update or remove a single assessment or assessment type sent by the peer. The writes are refused
 * when assessment replication is disabled or when this instance is set to push changes.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.PageFree;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.SystemSync;

[CanonicalRegexUrl(@"\A/api/system-replication/(?<1>.*)")]   
internal sealed partial class SystemSyncHandler(string relativeUrl) : ProGetApiKeySecuredHandler, IPageFreeRegexHandler
{
    /// <summary>
    /// Property names are encoded once as JsonEncodedText, so Utf8JsonWriter can reuse the UTF-8
    /// bytes on every write instead of re-encoding the strings for each object.
    /// </summary>
    public static class Names
    {
        public static readonly System.Text.Json.JsonEncodedText StateNumber = System.Text.Json.JsonEncodedText.Encode("stateNumber");
        public static readonly System.Text.Json.JsonEncodedText AssessmentTypes = System.Text.Json.JsonEncodedText.Encode("assessmentTypes");
        public static readonly System.Text.Json.JsonEncodedText Assessments = System.Text.Json.JsonEncodedText.Encode("assessments");
        public static readonly System.Text.Json.JsonEncodedText Name = System.Text.Json.JsonEncodedText.Encode("name");
        public static readonly System.Text.Json.JsonEncodedText Blocked = System.Text.Json.JsonEncodedText.Encode("blocked");
        public static readonly System.Text.Json.JsonEncodedText ExpirationDays = System.Text.Json.JsonEncodedText.Encode("expirationDays");
        public static readonly System.Text.Json.JsonEncodedText SeverityCode = System.Text.Json.JsonEncodedText.Encode("severityCode");
        public static readonly System.Text.Json.JsonEncodedText CustomColor = System.Text.Json.JsonEncodedText.Encode("customColor");
        public static readonly System.Text.Json.JsonEncodedText AutoAssessRange = System.Text.Json.JsonEncodedText.Encode("autoAssessRange");
        public static readonly System.Text.Json.JsonEncodedText PgvdText = System.Text.Json.JsonEncodedText.Encode("pgvdText");
        public static readonly System.Text.Json.JsonEncodedText TypeName = System.Text.Json.JsonEncodedText.Encode("typeName");
        public static readonly System.Text.Json.JsonEncodedText Date = System.Text.Json.JsonEncodedText.Encode("date");
        public static readonly System.Text.Json.JsonEncodedText UserName = System.Text.Json.JsonEncodedText.Encode("userName");
        public static readonly System.Text.Json.JsonEncodedText Expiry = System.Text.Json.JsonEncodedText.Encode("expiry");
        public static readonly System.Text.Json.JsonEncodedText Comments = System.Text.Json.JsonEncodedText.Encode("comments");
        public static readonly System.Text.Json.JsonEncodedText Sequence = System.Text.Json.JsonEncodedText.Encode("sequence");
        public static readonly System.Text.Json.JsonEncodedText Comment = System.Text.Json.JsonEncodedText.Encode("comment");
    }

    /// <summary>
    /// Same pattern as the CanonicalRegexUrl attribute. Singleline lets the dot match newlines, so
    /// group 1 captures everything after the prefix, and Create passes it to the constructor as
    /// relativeUrl.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A/api/system-replication/(?<1>.*)", System.Text.RegularExpressions.RegexOptions.Singleline)]
    public static partial System.Text.RegularExpressions.Regex UrlRegex();
    protected override async Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        // The checks run in order: license, then key permission, then instance configuration. All
        // three reject with 403 before any header or path is read.
        if (!LicensingInformation.IsReplicationInclused)
        {
            throw new HttpException(403, "System replication requires a ProGet Enterprise license.");
        }
        if (!apiContext.CanManageSettings())
        {
            throw new HttpException(403, "API Key does not have permission to manage ProGet settings.");
        }
        // Compared with true, so the request is rejected both when IncomingReplication is false
        // and when it is null.
        if (ProGetConfig.Replication.IncomingReplication != true)
        {
            throw new HttpException(403, "System replication is not configured in this instance.");
        }

        // A missing header parses as null and fails TryParse, so it gets the same 400 as a
        // malformed value.
        if (!Version.TryParse(context.Request.Headers["X-ProGet-Version"], out var apiVersion))
        {
            throw new HttpException(400, "Missing X-ProGet-Version header.");
        }

        // Only the major parts must match: client 24.0.3 against server 24.0.1 passes, while 23.x
        // is rejected. If ApplicationVersion is null, the lifted comparison is unequal and the
        // request is also rejected.
        if (apiVersion.Major != PrivobexLib.ApplicationVersion?.Major)
        {
            throw new HttpException(400, $"""
                System replication between different major versions is not supported.
                Client version: {apiVersion}
                Server version: {PrivobexLib.ApplicationVersion}
                """);
        }

        // Normalizes the route, so "/Vulnerability/List/" becomes "vulnerability/list" and matches
        // the first case.
        var target = relativeUrl.Trim('/').ToLowerInvariant();
        // The sync time is stamped before dispatch, so a request that is later rejected by an
        // operation or hits the 404 default still updates it.
        ProGetConfig.Replication.LastSyncDate = DateTime.UtcNow;
        switch (target)
        {
            case "vulnerability/list":
                await ListVulnerabilityAssessmentsAsync(context);
                break;
            case "vulnerability/assessment":
                await SaveVulnerabilityAssessmentsAsync(context);
                break;
            case "vulnerability/type":
                await SaveAssessmentTypesAsync(context);
                break;
            default:
                throw new HttpException(404, $"Unknown endpoint: {target}");
        }
    }

    public async Task ListVulnerabilityAssessmentsAsync(AhHttpContext context)
    {
        // Only GET is accepted here. Unlike the two write endpoints, listing is allowed whatever
        // the PushChanges setting is.
        context.Request.EnsureMethod("GET");

        if(!ProGetConfig.Replication.VulnAssessmentReplicationEnabled)
        {
            throw new HttpException(403, "Vulnerability assessment replication is disabled.");
        }

        context.Response.ContentType = "application/json";

        // The writer is declared after the stream, so it is disposed first. Disposing
        // Utf8JsonWriter flushes its buffered bytes into the stream before the stream itself is
        // closed.
        using var outputStream = context.GetOutputStreamWithCompression();
        using var writer = new System.Text.Json.Utf8JsonWriter(outputStream);
        writer.WriteStartObject();

        // The peer receives the local VulnSyncState as stateNumber at the top of the object,
        // before both arrays.
        writer.WriteNumber(Names.StateNumber, ProGetConfig.Replication.VulnSyncState);
        
        writer.WritePropertyName(Names.AssessmentTypes);
        writer.WriteStartArray();
        // The same GetPgvdAssessmentTypes(true) set is used by the write endpoints to resolve type
        // names, so listed names are the ones those endpoints can match.
        foreach (var t in await DB.PgvdAssessmentTypes_GetPgvdAssessmentTypesAsync(true))
        {
            writer.WriteStartObject();
            writer.WriteString(Names.Name, t.AssessmentType_Name);
            writer.WriteString(Names.SeverityCode, t.Severity_Code);
            writer.WriteNumber(Names.CustomColor, t.Color_Value);
            writer.WriteString(Names.AutoAssessRange, t.AutoAssess_CVSS_Range);
            
            // A type with no expiration omits expirationDays entirely rather than writing null.
            if (t.Expiration_Days != null)
            {
                writer.WriteNumber(Names.ExpirationDays, t.Expiration_Days.Value);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();


        writer.WritePropertyName(Names.Assessments);
        writer.WriteStartArray();

        // Both tables are loaded fully into memory through synchronous calls before the join.
        IList<Tables.PgvdAssessments_Extended> assessments = DB.PgvdAssessments_GetAssessments();
        IList<Tables.PgvdComments26> comments = DB.PgvdComments_GetComments();

        // GroupJoin is an outer join: an assessment with no matching comments still appears, with
        // an empty comments array. Within a group, comments keep the order returned by
        // GetComments. Assessments are emitted oldest first by Assessment_Date.
        var assessmentInfo = assessments.GroupJoin(comments, a => a.Vulnerability_Id, c => c.Vulnerability_Id, (a, ac) => new { a, ac })
            .OrderBy(a => a.a.Assessment_Date)
            .Select(ac => new { Assessment = ac.a, Comments = ac.ac.ToList() });

        foreach (var assess in assessmentInfo)
        {
            writer.WriteStartObject();
            writer.WriteString(Names.PgvdText, assess.Assessment.PgvdId_Text);
            writer.WriteString(Names.TypeName, assess.Assessment.AssessmentType_Name);
            // Dates are converted to UTC, and Utf8JsonWriter writes them in ISO 8601 form. A value
            // whose Kind is Unspecified is treated as local time by ToUniversalTime.
            writer.WriteString(Names.Date, assess.Assessment.Assessment_Date.ToUniversalTime());

            // Expiry is only written when the assessment has one, so readers must treat it as
            // optional.
            if (assess.Assessment.Expiry_Date != null)
            {
                writer.WriteString(Names.Expiry, assess.Assessment.Expiry_Date.Value.ToUniversalTime());
            }
            
            writer.WriteString(Names.UserName, assess.Assessment.AssessedBy_User_Name);

            writer.WritePropertyName(Names.Comments);
            writer.WriteStartArray();
            foreach (var c in assess.Comments)
            {
                writer.WriteStartObject();
                writer.WriteNumber(Names.Sequence, c.Comment_Sequence);
                writer.WriteString(Names.Comment, c.Comment_Text);
                writer.WriteString(Names.Date, c.Comment_Date.ToUniversalTime());
                writer.WriteString(Names.UserName, c.Comment_User_Name);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();

        // Stamped again once the whole response body has been written.
        ProGetConfig.Replication.LastSyncDate = DateTime.UtcNow;
    }

    public async Task SaveVulnerabilityAssessmentsAsync(AhHttpContext context)
    {
        context.Request.EnsureMethod("PUT", "DELETE");
        if (!ProGetConfig.Replication.VulnAssessmentReplicationEnabled)
        {
            throw new HttpException(403, "Vulnerability assessment replication is disabled.");
        }
        // An instance configured to push changes refuses incoming writes with 400. The same guard
        // is repeated in SaveAssessmentTypesAsync.
        if (ProGetConfig.Replication.PushChanges == true)
        {
            throw new HttpException(400, "System replication not configured to pull changes");
        }

        if (context.Request.HttpMethod == "PUT")
        {
            // The source-generated SystemSyncJsonContext is used for deserializing. A body that
            // deserializes to null is turned into a 400.
            var ass = System.Text.Json.JsonSerializer.Deserialize(context.Request.InputStream, SystemSyncJsonContext.Default.AssessmentMetadata) ?? throw new HttpException(400, "Invalid request body, could not parse package metadata JSON.");
            // If the vulnerability is not known locally, the PUT does nothing and still completes
            // without error.
            if (VulnerabilityMan.TryGetVulnerability(ass.PgvdText, out _))
            {
                // The type name is matched with string.Equals, which is ordinal and
                // case-sensitive, so "Ignore" does not match "ignore". An unmatched name yields
                // 404 before anything is saved.
                var typId = DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(true).FirstOrDefault(t => t.AssessmentType_Name.Equals(ass.TypeName))?.AssessmentType_Id ?? throw new HttpException(404, $"Cannot find assessment type {ass.TypeName}");
                // The assessment is saved before its comments. A null Expiry stays null, and a
                // present one is converted to UTC.
                await DB.PgvdAssessments_AssessVulnerabilityAsync(ass.PgvdText, AssessmentType_Id: typId, AssessedBy_User_Name: ass.UserName, Expiry_Date: ass.Expiry?.ToUniversalTime());
                // A payload without a comments array is treated as having no comments.
                var comments = ass.Comments ?? [];
                foreach (var c in comments)
                {
                    // Each comment carries its own sequence number from the payload, which is
                    // passed through unchanged along with its UTC date.
                    await DB.PgvdComments_CreateOrUpdateCommentAsync(ass.PgvdText, c.Comment, c.UserName, c.Date.ToUniversalTime(), c.Sequence);
                }
            }
        }
        else
        {
            // DELETE identifies the vulnerability by the id query parameter, not by a request
            // body.
            var pgvdId = context.Request.QueryString["id"];
            if (string.IsNullOrWhiteSpace(pgvdId))
            {
                throw new HttpException(400, "Vulnerability ID required");
            }
            pgvdId = Uri.UnescapeDataString(pgvdId);

            // Deleting is a no-op when the vulnerability is unknown or has no global assessment,
            // so repeating the same DELETE is harmless.
            if (VulnerabilityMan.GetVulnerability(pgvdId) is not ProGetVulnerability v || v.GlobalAssessmentId == null)
            {
                return;
            }

            await DB.PgvdAssessments_DeleteAssessmentAsync(v.GlobalAssessmentId);
        }
    }

    public async Task SaveAssessmentTypesAsync(AhHttpContext context)
    {
        context.Request.EnsureMethod("PUT", "DELETE");
        if (!ProGetConfig.Replication.VulnAssessmentReplicationEnabled)
        {
            throw new HttpException(403, "Vulnerability assessment replication is disabled.");
        }
        if (ProGetConfig.Replication.PushChanges == true)
        {
            throw new HttpException(400, "System replication not configured to pull changes");
        }

        if (context.Request.HttpMethod == "PUT")
        {
            var assessmentType = System.Text.Json.JsonSerializer.Deserialize(context.Request.InputStream, SystemSyncJsonContext.Default.AssessmentTypeMetadata) ?? throw new HttpException(400, "Invalid request body, could not parse package metadata JSON.");
            var assessmentTypes = await DB.PgvdAssessmentTypes_GetPgvdAssessmentTypesAsync(true);
            // The id is null when no existing type has this name and is the existing type's id
            // otherwise. The name comparison is ordinal and case-sensitive.
            int? id = assessmentTypes.FirstOrDefault(t => t.AssessmentType_Name.Equals(assessmentType.Name))?.AssessmentType_Id;
            // The payload's Inactive flag is negated, because the call takes an active flag in its
            // place.
            await DB.PgvdAssessmentTypes_CreateOrUpdateAssessmentTypeAsync(assessmentType.Name, assessmentType.ExpirationDays, assessmentType.SeverityCode, assessmentType.CustomColor, assessmentType.AutoAssessRange, !assessmentType.Inactive, assessmentType.AutoAssessPvrsRange, assessmentType.Description, id);
        }
        else
        {
            var name = context.Request.QueryString["name"];
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new HttpException(400, "Name required");
            }
            name = Uri.UnescapeDataString(name);
            var assessmentTypes = await DB.PgvdAssessmentTypes_GetPgvdAssessmentTypesAsync(true);
            // Single requires exactly one type with this name and throws when none or several
            // match, so an unknown name does not fail quietly as it does for assessments.
            int id = assessmentTypes.Single(t => t.AssessmentType_Name.Equals(name)).AssessmentType_Id;
            await DB.PgvdAssessmentTypes_DeleteAssessmentTypeAsync(id);
        }
    }

    /// <summary>
    /// Group 1 holds the path after /api/system-replication/, which ProcessRequestAsync later trims
    /// and lowercases.
    /// </summary>
    public static IHttpAsyncHandler Create(System.Text.RegularExpressions.Match match) => new SystemSyncHandler(match.Groups[1].Value);
}
