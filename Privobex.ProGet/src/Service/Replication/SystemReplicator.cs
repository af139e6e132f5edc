/*
 * Brings vulnerability assessment types and assessments into line between this server and the
 * remote configured under ProGetConfig.Replication. It either sends local records to the remote
 * over HTTP or writes remote records locally, depending on PushChanges. GetSyncStateAsync runs
 * first: it streams the remote list, checks a static cache shared by all instances to see whether
 * anything may have changed, and if so loads local records and fills four queues of type and
 * assessment adds and deletes. ReplicateAsync must come after it on the same instance, because it
 * only drains those queues; each failed item is logged and marks the pass unsuccessful. Log
 * messages are buffered until ReplicateAsync supplies an execution id and log scope, then flushed,
 * and later messages are written directly. The dictionaries are filled with Add, so a second
 * GetSyncStateAsync on one instance throws once a key repeats.
 */
#nullable enable

using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.SimpleHandlers;
using SystemSync = Privobex.ProGet.WebApplication.SimpleHandlers.SystemSync;
using Privobex.Web;
using Microsoft.Data.SqlClient;

namespace Privobex.ProGet.Service.Replication;

/// <summary>
/// Implements ILogSink through Log; every progress and error message in this class passes through
/// the LogInformation, LogWarning and LogError calls on this instance.
/// </summary>
public sealed class SystemReplicator: ILogSink
{
    /// <summary>
    /// Static, so the last known local and remote state numbers are shared by every
    /// SystemReplicator in the process, and every read and write locks on this object. It lets
    /// CheckVulnFeedState skip loading and comparing local records when neither state number has
    /// moved within SystemStateTimeout.
    /// </summary>
    private static EquivalentSystemState KnownSystemStates = new();
    /// <summary>
    /// Once the cache is older than this, a full comparison runs even if neither state number
    /// changed; for example, a cache populated two hours and one minute ago forces one.
    /// </summary>
    private static readonly TimeSpan SystemStateTimeout = TimeSpan.FromHours(2);

    /// <summary>
    /// Guards pendingLogMessages and the choice between buffering and writing, so concurrent Log
    /// calls cannot interleave on the buffer.
    /// </summary>
    private readonly object logLock = new();

    /// <summary>
    /// Holds messages logged before ReplicateAsync supplies an execution id, each with the UTC time
    /// it was logged. ReplicateAsync sets it to null after flushing; by then ExecutionId is set, so
    /// Log no longer reaches the branch that dereferences it.
    /// </summary>
    private List<(IMessage, DateTime)>? pendingLogMessages = [];
    /// <summary>
    /// Log scope passed with every entry; it stays null until ReplicateAsync assigns rootLogScope.
    /// </summary>
    private int? scopeSequence;

    /// <summary>
    /// Remote state filled by ReadRemoteVulnStateAsync, keyed by type name and by PgvdText. The
    /// keys use default ordinal, case-sensitive comparison, so names that differ only in case count
    /// as different records.
    /// </summary>
    private Dictionary<string, SystemSync.AssessmentTypeMetadata> RemoteAssessmentTypes { get; set; } = [];
    private Dictionary<string, SystemSync.AssessmentMetadata> RemoteAssessments { get; set; } = [];

    /// <summary>
    /// Local counterparts filled by ReadLocalVulnState under the same keys, so the comparison can
    /// match records by lookup. LocalComments is keyed by Vulnerability_Id and stays empty unless
    /// PushChanges is true.
    /// </summary>
    private Dictionary<string, PgvdAssessmentTypes> LocalAssessmentTypes { get; set; } = [];
    private Dictionary<string, PgvdAssessments_Extended> LocalAssessments { get; set; } = [];
    private Dictionary<int, PgvdComments26[]> LocalComments { get; set; } = [];

    /// <summary>
    /// Work queues filled by CompareVulnAssessments and drained by ReplicateVulnAssessmentsAsync.
    /// In push mode they hold metadata built from local rows; in pull mode they hold the remote
    /// records themselves.
    /// </summary>
    private Queue<SystemSync.AssessmentTypeMetadata> AssessmentTypeAdds { get; set; } = [];
    private Queue<SystemSync.AssessmentMetadata> AssessmentAdds { get; set; } = [];

    /// <summary>
    /// Delete queues carry only the type name or PgvdText, which is all the delete calls need.
    /// </summary>
    private Queue<string> AssessmentTypeDeletes { get; set; } = [];
    private Queue<string> AssessmentDeletes { get; set; } = [];


    /// <summary>
    /// Both are null until ReplicateAsync runs. Log checks ExecutionId, together with
    /// scopeSequence, to decide whether it can write entries straight away.
    /// </summary>
    private int? ExecutionId { get; set; }
    private DateTime? ExecutionStartDate { get; set; }

    /// <summary>
    /// True when replication is configured as a dry run or IsReplicationInclused is false. In that
    /// case every Push and Pull method still logs its start and end messages but skips the HTTP
    /// request or local write.
    /// </summary>
    private bool DryRun => ProGetConfig.Replication.DryRun || !LicensingInformation.IsReplicationInclused;

    /// <summary>
    /// Once ReplicateAsync has set both ExecutionId and scopeSequence, each message goes straight
    /// to DB.Executions_AddLogEntry as UTF-8 bytes with the current UTC time; before that it is
    /// queued in pendingLogMessages. A null message text is sent as an empty byte array.
    /// </summary>
    public void Log(IMessage message)
    {
        lock (this.logLock)
        {
            if (this.ExecutionId != null && this.scopeSequence != null)
            {
                DB.Executions_AddLogEntry(this.ExecutionId, this.scopeSequence, (int)message.Level, PrivobexLib.UTF8Encoding.GetBytes(message.Message ?? string.Empty), DateTime.UtcNow);
            }
            else
            {
                this.pendingLogMessages!.Add((message, DateTime.UtcNow));
            }
        }
    }

    /// <summary>
    /// First half of a pass and a precondition for ReplicateAsync: it fills the remote dictionaries
    /// and, through CheckVulnFeedState, the local dictionaries and the work queues. It returns true
    /// only when vulnerability assessment replication is enabled and at least one queue has work.
    /// HTTP, version and parsing errors from the remote read propagate to the caller.
    /// </summary>
    public async ValueTask<bool> GetSyncStateAsync(
        CancellationToken cancellationToken
    )
    {
        var sync = false;

        // The remote list is fetched before the cache check because CheckVulnFeedState compares
        // the remote state number it yields.
        await this.GetRemoteStateAsync(cancellationToken);

        if (ProGetConfig.Replication.VulnAssessmentReplicationEnabled)
        {
            sync |= this.CheckVulnFeedState(cancellationToken);
        }

        return sync;
    }

    /// <summary>
    /// Second half of a pass. It processes only the queues that GetSyncStateAsync filled on this
    /// instance, so with empty queues it just logs success. It returns the overall result and the
    /// failure message, which stays null on success.
    /// </summary>
    public async Task<(bool, string?)> ReplicateAsync(
        int executionId,
        int rootLogScope,
        DateTime startTime,
        CancellationToken cancellationToken
    )
    {
        // ExecutionId and scopeSequence are set before the flush, so any Log call from here on
        // writes directly instead of adding to the list being flushed.
        this.ExecutionId = executionId;
        this.scopeSequence = rootLogScope;
        this.ExecutionStartDate = startTime;

        string? lastMessage = null;

        // Buffered entries are written in arrival order with their original timestamps, through
        // one DB.Context for the whole batch.
        using (var db = new DB.Context())
        {
            foreach (var (message, timestamp) in this.pendingLogMessages!)
            {
                await db.Executions_AddLogEntryAsync(executionId, this.scopeSequence, (int)message.Level, PrivobexLib.UTF8Encoding.GetBytes(message.Message ?? string.Empty), timestamp);
            }

            // Setting the list to null marks the buffer as consumed; Log cannot reach the
            // buffering branch again because ExecutionId is now set.
            this.pendingLogMessages = null;
        }

        var success = true;

        // When vulnerability replication is disabled nothing is processed and the pass reports
        // success with a null message.
        if (ProGetConfig.Replication.VulnAssessmentReplicationEnabled)
        {
            // A false result means at least one queued item failed; each of those errors was
            // already logged by ReplicateVulnAssessmentsAsync.
            var vulnSuccess = await this.ReplicateVulnAssessmentsAsync(cancellationToken);

            if (!vulnSuccess)
            {
                success = false;
                lastMessage = "Error: Error replicating vulnerability assessments.";
            }
        }

        if (success)
        {
            this.LogInformation("Replication Complete.");
        }
        else
        {
            this.LogError("Replication failed.  " + lastMessage);
        }

        return (success, lastMessage);
    }

    /// <summary>
    /// Dispatch point for the per-feed comparisons; they append to the queues and never clear them.
    /// </summary>
    private void Compare(
        CancellationToken cancellationToken
    )
    {
        if (ProGetConfig.Replication.VulnAssessmentReplicationEnabled)
        {
            this.CompareVulnAssessments(cancellationToken);
        }
    }

    #region Remote

    /// <summary>
    /// GetClient runs even when vulnerability replication is disabled, so its configuration
    /// requirements apply to every GetSyncStateAsync call, although no request is sent in that
    /// case.
    /// </summary>
    private async Task GetRemoteStateAsync(
        CancellationToken cancellationToken
    )
    {
        using var client = this.GetClient();

        if (ProGetConfig.Replication.VulnAssessmentReplicationEnabled)
        {
            await this.ReadRemoteVulnStateAsync(client, cancellationToken);
        }
    }

    /// <summary>
    /// Builds a client from configuration: a base address without a trailing slash, br listed as an
    /// accepted encoding, the API key header and, when known, the local application version. The
    /// caller owns the returned client and disposes it.
    /// </summary>
    private HttpClient GetClient()
    {
        var client = SDK.CreateHttpClient();

        // RemoteUrl is dereferenced without a null check, so running with no remote URL configured
        // throws here.
        client.BaseAddress = new Uri(ProGetConfig.Replication.RemoteUrl!.TrimEnd('/'));
        // Accepting br lets the server compress the list response, which ReadRemoteVulnStateAsync
        // reads through GetPossiblyCompressedStreamAsync.
        client.DefaultRequestHeaders.AcceptEncoding.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("br"));

        client.DefaultRequestHeaders.Add("X-ApiKey", ProGetConfig.Replication.ApiKey);

        var progetVersion = PrivobexLib.ApplicationVersion;

        // The version header is omitted when ApplicationVersion is null.
        if (progetVersion != null)
            client.DefaultRequestHeaders.Add("X-ProGet-Version", progetVersion.ToString());

        return client;
    }

    /// <summary>
    /// Turns a non-success status into an HttpRequestException whose message is the response body
    /// and which keeps the status code. A successful response is left unread, so the caller can
    /// stream its body.
    /// </summary>
    private static async Task CheckResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken
    )
    {
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException(body, null, response.StatusCode);
        }
    }

    #endregion Remote

    #region Local

    /// <summary>
    /// State number from the remote list's stateNumber property. If the document has none it stays
    /// null, and CheckVulnFeedState then always runs a comparison.
    /// </summary>
    private int? RemoteVulnState { get; set; }

    /// <summary>
    /// Decides whether a full local read and comparison is needed, then does it. Worked case: on
    /// the first call the cache holds null for both states, so either the local state differs or
    /// the remote state is null, and a comparison always runs. When the comparison queues nothing,
    /// the current state numbers and time are stored, so later calls with the same numbers inside
    /// two hours return false without reading local data.
    /// </summary>
    private bool CheckVulnFeedState(CancellationToken cancellationToken)
    {
        var sync = false;

        lock (KnownSystemStates)
        {
            // This branch restarts the two-hour window as soon as it fires, before any comparison.
            // The cached state numbers change only when a comparison comes out empty.
            if (KnownSystemStates.LocalVulnState != ProGetConfig.Replication.VulnSyncState ||
                DateTime.UtcNow.Subtract(KnownSystemStates.PopulatedDate) > SystemStateTimeout)
            {
                KnownSystemStates.PopulatedDate = DateTime.UtcNow;
                sync = true;
            }
            else if (KnownSystemStates.RemoteVulnState == null || KnownSystemStates.RemoteVulnState != this.RemoteVulnState)
            {
                sync = true;
            }
        }

        if (sync)
        {
            // The lock is released before the local read and comparison, so another instance can
            // run the same check at the same time.
            this.ReadLocalVulnState(cancellationToken);
            this.Compare(cancellationToken);

            // When all four queues are empty both sides already match, and returning false tells
            // the caller there is nothing to replicate.
            if (AssessmentTypeAdds.Count <= 0 && AssessmentTypeDeletes.Count <= 0 && AssessmentAdds.Count <= 0 && AssessmentDeletes.Count <= 0)
            {
                sync = false;

                lock (KnownSystemStates)
                {
                    KnownSystemStates.LocalVulnState = ProGetConfig.Replication.VulnSyncState;
                    KnownSystemStates.RemoteVulnState = this.RemoteVulnState;
                    KnownSystemStates.PopulatedDate = DateTime.UtcNow;
                }
            }
        }

        return sync;
    }

    /// <summary>
    /// Loads local types keyed by name and assessments keyed by PgvdId_Text, plus comments grouped
    /// by Vulnerability_Id when pushing, since only the push comparison attaches comments.
    /// Dictionary.Add throws on a repeated key, so two local rows with the same name or PgvdId_Text
    /// abort the check with an ArgumentException.
    /// </summary>
    private void ReadLocalVulnState(CancellationToken cancellationToken)
    {
        foreach (var type in DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(false))
        {
            this.LocalAssessmentTypes.Add(type.AssessmentType_Name, type);

            // Cancellation raises OperationCanceledException as soon as it is seen. The read stops
            // with the dictionaries partly filled, and the exception propagates out of
            // GetSyncStateAsync.
            if (cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        var ass = DB.PgvdAssessments_GetAssessments(null);

        foreach (var a in ass)
        {
            // PgvdId_Text is assumed to be non-null; a null value would make Add throw
            // ArgumentNullException.
            this.LocalAssessments.Add(a.PgvdId_Text!, a);

            if (cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        if (ProGetConfig.Replication.PushChanges == true)
        {
            var coms = DB.PgvdComments_GetComments(null);

            // Each group becomes one array that keeps query order, so the comparison can attach
            // all comments of a vulnerability with one lookup.
            foreach (var co in coms.GroupBy(c => c.Vulnerability_Id))
            {
                this.LocalComments.Add(co.Key, co.ToArray());

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
    }

    #endregion Local

    #region Compare

    /// <summary>
    /// Fills the four queues with a two-way diff. Records that exist only on the authoritative
    /// side, or that differ in a compared field, become adds; records that exist only on the other
    /// side become deletes. PushChanges == true makes this server authoritative; any other value,
    /// including null, makes the remote authoritative. Example in push mode: local types A and B,
    /// remote types B' and C, where B' has a different colour, gives adds A and B and delete C.
    /// </summary>
    private void CompareVulnAssessments(
        CancellationToken cancellationToken
    )
    {
        if (ProGetConfig.Replication.PushChanges == true)
        {
            // We have the authoritative copy of the assessments on this server... remove or update any which don't match or exist on the remote server

            foreach (var (id, type) in this.LocalAssessmentTypes)
            {
                // Types missing on the remote are queued as full metadata built from the local
                // row; the remote receives the same PUT for a new type as for a changed one.
                if (!this.RemoteAssessmentTypes.TryGetValue(id, out var match))
                {
                    // Inactive is the negation of Active_Indicator; PullAssessmentTypeAsync
                    // applies the reverse mapping when writing locally.
                    this.AssessmentTypeAdds.Enqueue(new SystemSync.AssessmentTypeMetadata
                    {
                        Name = type.AssessmentType_Name,
                        SeverityCode = type.Severity_Code,
                        ExpirationDays = type.Expiration_Days,
                        CustomColor = type.Color_Value,
                        AutoAssessRange = type.AutoAssess_CVSS_Range,
                        AutoAssessPvrsRange = type.AutoAssess_Pvrs_Csv,
                        Description = type.Description_Text,
                        Inactive = !type.Active_Indicator
                    });
                }
                else if (!match.Name.Equals(type.AssessmentType_Name) || match.SeverityCode != type.Severity_Code || match.ExpirationDays != type.Expiration_Days || match.CustomColor != type.Color_Value ||
                         match.AutoAssessRange != type.AutoAssess_CVSS_Range || match.AutoAssessPvrsRange != type.AutoAssess_Pvrs_Csv || match.Description != type.Description_Text || match.Inactive != !type.Active_Indicator)
                {
                    // Any difference in one of the listed fields queues the whole local record; a
                    // field not listed in the test never causes an update.
                    this.AssessmentTypeAdds.Enqueue(new SystemSync.AssessmentTypeMetadata
                    {
                        Name = type.AssessmentType_Name,
                        SeverityCode = type.Severity_Code,
                        ExpirationDays = type.Expiration_Days,
                        CustomColor = type.Color_Value,
                        AutoAssessRange = type.AutoAssess_CVSS_Range,
                        AutoAssessPvrsRange = type.AutoAssess_Pvrs_Csv,
                        Description = type.Description_Text,
                        Inactive = !type.Active_Indicator
                    });
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Remote types with no local row of the same name are queued for deletion on the
            // remote, by name.
            foreach (var (key, type) in this.RemoteAssessmentTypes)
            {
                if (!this.LocalAssessmentTypes.TryGetValue(key, out var match))
                {
                    this.AssessmentTypeDeletes.Enqueue(type.Name);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Assessments are matched by PgvdId_Text. Comments are attached from LocalComments by
            // Vulnerability_Id, or sent as an empty array when the vulnerability has none.
            foreach (var (pgvdText, ass) in this.LocalAssessments)
            {
                if (!this.RemoteAssessments.TryGetValue(pgvdText, out var match))
                {
                    // Comments are converted field by field, so the remote receives sequence,
                    // text, date and user name for each one.
                    this.AssessmentAdds.Enqueue(new SystemSync.AssessmentMetadata
                    {
                        PgvdText = ass.PgvdId_Text!,
                        TypeName = ass.AssessmentType_Name!,
                        Date = ass.Assessment_Date,
                        UserName = ass.AssessedBy_User_Name,
                        Expiry = ass.Expiry_Date,
                        Comments = this.LocalComments.TryGetValue(ass.Vulnerability_Id, out var coms) ? [.. coms.Select(c => new SystemSync.CommentMetadata { Sequence = c.Comment_Sequence, Comment = c.Comment_Text, Date = c.Comment_Date, UserName = c.Comment_User_Name })] : []
                    });
                }
                else if (!match.PgvdText.Equals(ass.PgvdId_Text) || match.TypeName != ass.AssessmentType_Name || ass.Assessment_Date > match.Date || match.UserName != ass.AssessedBy_User_Name || match.Expiry != ass.Expiry_Date)
                {
                    // Expiry is compared by value, so an expiry that is set on one side and null
                    // on the other counts as a change.
                    this.AssessmentAdds.Enqueue(new SystemSync.AssessmentMetadata
                    {
                        PgvdText = ass.PgvdId_Text!,
                        TypeName = ass.AssessmentType_Name!,
                        Date = ass.Assessment_Date,
                        UserName = ass.AssessedBy_User_Name,
                        Expiry = ass.Expiry_Date,
                        Comments = this.LocalComments.TryGetValue(ass.Vulnerability_Id, out var coms) ? [.. coms.Select(c => new SystemSync.CommentMetadata { Sequence = c.Comment_Sequence, Comment = c.Comment_Text, Date = c.Comment_Date, UserName = c.Comment_User_Name })] : []
                    });
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Remote assessments with no local row are queued as deletes, by PgvdText.
            foreach (var (key, ass) in this.RemoteAssessments)
            {
                if (!this.LocalAssessments.TryGetValue(key, out var match))
                {
                    this.AssessmentDeletes.Enqueue(ass.PgvdText);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
        else
        {
            // We're the pulling server and we want to match the remote server's assessments:
            // - Add in any missing or different records
            // - Remove any records which don't exist on the remote server

            foreach (var (key, type) in this.RemoteAssessmentTypes)
            {
                // In pull mode the remote record is queued unchanged. This change test compares
                // the same fields as the push path does.
                if (!this.LocalAssessmentTypes.TryGetValue(key, out var match))
                {
                    // Remote-only types are queued as they are, so PullAssessmentTypeAsync finds
                    // no local id and creates them.
                    this.AssessmentTypeAdds.Enqueue(type);
                }
                else if (!type.Name.Equals(match.AssessmentType_Name) || type.SeverityCode != match.Severity_Code || type.ExpirationDays != match.Expiration_Days || type.CustomColor != match.Color_Value || type.AutoAssessRange != match.AutoAssess_CVSS_Range ||
                         type.AutoAssessPvrsRange != match.AutoAssess_Pvrs_Csv || type.Description != match.Description_Text || type.Inactive != !match.Active_Indicator)
                {
                    // A changed type goes through the same queue as a new one;
                    // PullAssessmentTypeAsync tells them apart by looking up the local id.
                    this.AssessmentTypeAdds.Enqueue(type);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Local types with no remote counterpart are queued by name for local deletion.
            foreach (var (name, type) in this.LocalAssessmentTypes)
            {
                if (!this.RemoteAssessmentTypes.TryGetValue(name, out _))
                {
                    this.AssessmentTypeDeletes.Enqueue(type.AssessmentType_Name);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Comments are not compared here either, so a change only in comments does not cause a
            // pull.
            // A copied assessment is dated when it is written (the remote date cannot be stored), so
            // only a remote assessment made after the local copy is pulled again; pushing likewise.
            foreach (var (pgvdText, ass) in this.RemoteAssessments)
            {
                // A missing local assessment is queued together with its remote comments, which
                // PullAssessmentAsync writes after the assessment.
                if (!this.LocalAssessments.TryGetValue(pgvdText, out var match))
                {
                    this.AssessmentAdds.Enqueue(ass);
                }
                else if (!ass.PgvdText.Equals(match.PgvdId_Text) || ass.TypeName != match.AssessmentType_Name || ass.Date > match.Assessment_Date || ass.UserName != match.AssessedBy_User_Name || ass.Expiry != match.Expiry_Date)
                {
                    this.AssessmentAdds.Enqueue(ass);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            foreach (var (key, ass) in this.LocalAssessments)
            {
                if (!this.RemoteAssessments.TryGetValue(key, out _))
                {
                    // Local assessments with no remote counterpart are queued by PgvdId_Text for
                    // PullAssessmentDeleteAsync.
                    this.AssessmentDeletes.Enqueue(ass.PgvdId_Text);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
    }

    #endregion Compare

    #region Replicate

    /// <summary>
    /// Drains the queues in a fixed order: type deletes, type adds, assessment deletes, assessment
    /// adds. Types come before assessments because PullAssessmentAsync looks up each assessment's
    /// type by name and throws when it is missing. Each item is tried on its own: an exception is
    /// logged, success turns false and the loop continues, so one bad record does not stop the
    /// rest. All queues are empty afterwards, whether their items succeeded or not.
    /// </summary>
    private async Task<bool> ReplicateVulnAssessmentsAsync(
        CancellationToken cancellationToken
    )
    {
        var success = true;

        if (ProGetConfig.Replication.PushChanges == true)
        {
            // One client serves every push request in this pass and is disposed when the push
            // branch ends; pull mode needs no client because it only writes locally.
            using var client = this.GetClient();

            if (this.AssessmentTypeDeletes.Count > 0)
            {
                while (this.AssessmentTypeDeletes.TryDequeue(out var ass))
                {
                    // Cancellation is checked outside the try, so it ends the whole pass instead
                    // of being logged as an item failure. A cancellation raised inside an HTTP
                    // call is caught and logged, and the check on the next iteration then throws.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        await this.PushAssessmentTypeDeleteAsync(client, ass, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // ex.ToString() includes the exception type, the message, any inner
                        // exceptions and the stack trace.
                        this.LogError("Error deleting remote assessment type " + ass + ": " + ex.ToString());
                        success = false;
                    }
                }
            }

            if (this.AssessmentTypeAdds.Count > 0)
            {
                while (this.AssessmentTypeAdds.TryDequeue(out var ass))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        await this.PushAssessmentTypeAsync(client, ass, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Error pushing remote assessment type " + ass.Name + ": " + ex.ToString());
                        success = false;
                    }
                }
            }

            if (this.AssessmentDeletes.Count > 0)
            {
                while (this.AssessmentDeletes.TryDequeue(out var ass))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        await this.PushAssessmentDeleteAsync(client, ass, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Error deleting remote assessment type " + ass + ": " + ex.ToString());
                        success = false;
                    }
                }
            }

            if (this.AssessmentAdds.Count > 0)
            {
                while (this.AssessmentAdds.TryDequeue(out var ass))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        await this.PushAssessmentAsync(client, ass, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Error pushing remote assessment " + ass.PgvdText + ": " + ex.ToString());
                        success = false;
                    }
                }
            }
        }
        else
        {
            if (this.AssessmentTypeDeletes.Count > 0)
            {
                // In pull mode local type deletions run before any assessment is written or
                // removed.
                while (this.AssessmentTypeDeletes.TryDequeue(out var ass))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        await this.PullAssessmentTypeDeleteAsync(ass, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Error deleting remote assessment type " + ass + ": " + ex.ToString());
                        success = false;
                    }
                }
            }

            if (this.AssessmentTypeAdds.Count > 0)
            {
                while (this.AssessmentTypeAdds.TryDequeue(out var ass))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        await this.PullAssessmentTypeAsync(ass, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Error pushing remote assessment type " + ass.Name + ": " + ex.ToString());
                        success = false;
                    }
                }
            }

            if (this.AssessmentDeletes.Count > 0)
            {
                while (this.AssessmentDeletes.TryDequeue(out var ass))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        await this.PullAssessmentDeleteAsync(ass, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Error deleting remote assessment type " + ass + ": " + ex.ToString());
                        success = false;
                    }
                }
            }

            if (this.AssessmentAdds.Count > 0)
            {
                while (this.AssessmentAdds.TryDequeue(out var ass))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // If the type name is missing locally, PullAssessmentAsync raises an
                        // HttpException with 404, which is caught here and counted as a failure.
                        await this.PullAssessmentAsync(ass, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Error pushing remote assessment " + ass.PgvdText + ": " + ex.ToString());
                        success = false;
                    }
                }
            }
        }

        return success;
    }

    /// <summary>
    /// Sends a DELETE with the name as an escaped query value; for example, a name containing a
    /// space is sent with %20 in its place. EnsureSuccessStatusCode throws on any non-2xx reply,
    /// and the caller logs it.
    /// </summary>
    private async Task PushAssessmentTypeDeleteAsync(
        HttpClient client,
        string typeName,
        CancellationToken cancellationToken
    )
    {
        this.LogInformation("Deleting Assessment Type " + typeName + " to target...");

        if (!this.DryRun)
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, "/api/system-replication/vulnerability/type?name=" + Uri.EscapeDataString(typeName));

            // ResponseHeadersRead returns as soon as the headers arrive. Only the status is used,
            // and disposing the response releases it without reading the body.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
        }

        this.LogInformation(typeName + " deleted to target.");
    }

    /// <summary>
    /// PUTs the full type as JSON using the SystemSyncJsonContext metadata; the same call serves
    /// new and changed types.
    /// </summary>
    private async Task PushAssessmentTypeAsync(
        HttpClient client,
        SystemSync.AssessmentTypeMetadata type,
        CancellationToken cancellationToken
    )
    {
        this.LogInformation("Updating Assessment Type " + type.Name + " to target...");

        if (!this.DryRun)
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, "/api/system-replication/vulnerability/type");

            request.Content = JsonContent.Create(type, SystemSync.SystemSyncJsonContext.Default.AssessmentTypeMetadata);

            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
        }

        this.LogInformation(type.Name + " updated to target.");
    }

    /// <summary>
    /// Follows the same pattern as the type delete, with the PgvdText in the id query parameter.
    /// </summary>
    private async Task PushAssessmentDeleteAsync(
        HttpClient client,
        string pgvdIdText,
        CancellationToken cancellationToken
    )
    {
        this.LogInformation("Deleting Assessment " + pgvdIdText + " to target...");

        if (!this.DryRun)
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, "/api/system-replication/vulnerability/assessment?id=" + Uri.EscapeDataString(pgvdIdText));

            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
        }

        this.LogInformation(pgvdIdText + " deleted to target.");
    }

    /// <summary>
    /// PUTs the assessment together with its comment array, so comments travel with every
    /// assessment update.
    /// </summary>
    private async Task PushAssessmentAsync(
        HttpClient client,
        SystemSync.AssessmentMetadata ass,
        CancellationToken cancellationToken
    )
    {
        this.LogInformation("Updating Assessment " + ass.PgvdText + " to target...");

        if (!this.DryRun)
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, "/api/system-replication/vulnerability/assessment");

            request.Content = JsonContent.Create(ass, SystemSync.SystemSyncJsonContext.Default.AssessmentMetadata);

            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
        }

        this.LogInformation(ass.PgvdText + " updated to target.");
    }

    /// <summary>
    /// Looks up the local id by exact, case-sensitive name. Single throws InvalidOperationException
    /// when no row or more than one row matches, and the caller logs this as a failed item.
    /// </summary>
    private async Task PullAssessmentTypeDeleteAsync(
        string typeName,
        CancellationToken cancellationToken
    )
    {
        this.LogInformation("Deleting Assessment Type " + typeName + " from target...");

        if (!this.DryRun)
        {
            var types = await DB.PgvdAssessmentTypes_GetPgvdAssessmentTypesAsync(true);

            var id = types!.Single(t => t.AssessmentType_Name.Equals(typeName)).AssessmentType_Id;

            await DB.PgvdAssessmentTypes_DeleteAssessmentTypeAsync(id);
        }

        this.LogInformation(typeName + " deleted from target.");
    }

    /// <summary>
    /// Finds the local id by name, or null when the type is new, and passes it to a single
    /// create-or-update call. Inactive is turned back into the active flag: a remote type with
    /// Inactive false is written with active true.
    /// </summary>
    private async Task PullAssessmentTypeAsync(
        SystemSync.AssessmentTypeMetadata type,
        CancellationToken cancellationToken
    )
    {
        this.LogInformation("Updating Assessment Type " + type.Name + " from target...");

        if (!this.DryRun)
        {
            var types = await DB.PgvdAssessmentTypes_GetPgvdAssessmentTypesAsync(true);
            var id = types.FirstOrDefault(t => t.AssessmentType_Name.Equals(type.Name))?.AssessmentType_Id;

            await DB.PgvdAssessmentTypes_CreateOrUpdateAssessmentTypeAsync(type.Name, type.ExpirationDays, type.SeverityCode, type.CustomColor, type.AutoAssessRange, !type.Inactive, type.AutoAssessPvrsRange, type.Description, id);
        }

        this.LogInformation(type.Name + " updated from target.");
    }

    /// <summary>
    /// Resolves the type name to a local id, then writes the assessment with its expiry in UTC and
    /// its user name, followed by each comment with its sequence and UTC date. The type list is
    /// fetched again on every call, so types written earlier in the same pass are found. A null
    /// Comments array is treated as empty.
    /// </summary>
    private async Task PullAssessmentAsync(
        SystemSync.AssessmentMetadata ass,
        CancellationToken cancellationToken
    )
    {
        this.LogInformation("Updating Assessment " + ass.PgvdText + " from target...");

        if (!this.DryRun)
        {
            var types = await DB.PgvdAssessmentTypes_GetPgvdAssessmentTypesAsync(true);
            var typeId = (types.FirstOrDefault(t => t.AssessmentType_Name.Equals(ass.TypeName)) ?? throw new HttpException(404, "Cannot find assessment type " + ass.TypeName)).AssessmentType_Id;

            await DB.PgvdAssessments_AssessVulnerabilityAsync(ass.PgvdText, null, null, typeId, ass.Expiry?.ToUniversalTime(), ass.UserName);

            foreach (var com in ass.Comments ?? [])
            {
                // Comments are written one at a time. A failure stops the remaining comments of
                // this assessment, but the assessment itself has already been written.
                await DB.PgvdComments_CreateOrUpdateCommentAsync(ass.PgvdText, com.Comment, com.UserName, com.Date.ToUniversalTime(), com.Sequence);
            }
        }

        this.LogInformation(ass.PgvdText + " updated from target.");
    }

    /// <summary>
    /// Calls the same AssessVulnerability routine as PullAssessmentAsync, but synchronously and
    /// with every argument after the PgvdText set to null, including the type id and expiry.
    /// </summary>
    private async Task PullAssessmentDeleteAsync(
        string pgvdIdText,
        CancellationToken cancellationToken
    )
    {
        this.LogInformation("Deleting Assessment " + pgvdIdText + " from target...");

        if (!this.DryRun)
        {
            DB.PgvdAssessments_AssessVulnerability(
                pgvdIdText, null, null, null, null, null
            );
        }

        this.LogInformation(pgvdIdText + " deleted from target.");
    }

    /// <summary>
    /// Holds the state numbers seen when a comparison last found nothing to do, and when they were
    /// stored. PopulatedDate starts at construction, so a fresh cache counts as recent; its null
    /// state numbers are what force the first comparison.
    /// </summary>
    private sealed class EquivalentSystemState
    {
        public int? LocalVulnState { get; set; }
        public int? RemoteVulnState { get; set; }
        public DateTime PopulatedDate { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Parses type, assessment and comment objects from a forward-only JSON reader passed by ref,
    /// so the caller's position moves with it. Each Read method expects the reader on a StartObject
    /// and returns with it on the matching EndObject. Properties may come in any order, unknown
    /// ones are skipped, and a required property still missing at the end raises
    /// InvalidDataException.
    /// </summary>
    public sealed class AssessmentReader
    {
        public SystemSync.AssessmentTypeMetadata ReadAssessmentType(ref Utf8JsonStreamReader reader)
        {
            reader.EnsureType(JsonTokenType.StartObject);

            string? name = null;
            int? expirationDays = null;
            string? severityCode = null;
            int? customColor = null;
            string? autoAssessRange = null;
            string? autoAssessPvrsRange = null;
            string? description = null;

            var inactive = false;

            // Moves from StartObject to the first property name, or straight to EndObject for an
            // empty object, which then fails the name check below.
            reader.ReadAndEnsure();
            while (reader.TokenType != JsonTokenType.EndObject)
            {
                reader.EnsureType(JsonTokenType.PropertyName);

                // The || chain stops at the first ReadProperty whose name matches. That call has
                // already stepped onto and read the value, so ReadAndEnsure then moves to the next
                // property name or to the closing brace.
                if (ReadProperty(ref reader, "name"u8, ref name) ||
                    ReadProperty(ref reader, "expirationDays"u8, ref expirationDays) ||
                    ReadProperty(ref reader, "severityCode"u8, ref severityCode) ||
                    ReadProperty(ref reader, "customColor"u8, ref customColor) ||
                    ReadProperty(ref reader, "autoAssessRange"u8, ref autoAssessRange) ||
                    ReadProperty(ref reader, "autoAssessPvrsRange"u8, ref autoAssessPvrsRange) ||
                    ReadProperty(ref reader, "description"u8, ref description) ||
                    ReadProperty(ref reader, "inactive"u8, ref inactive))
                {
                    reader.ReadAndEnsure();
                }
                else
                {
                    // An unrecognised property is skipped together with its value, so extra fields
                    // do not break parsing.
                    reader.Skip();
                    reader.ReadAndEnsure();
                    continue;
                }
            }

            // Name is the only required field. The other fields stay null when absent, and
            // inactive stays false.
            if (name == null)
                throw new InvalidDataException("Missing required property in state document: name");

            return new SystemSync.AssessmentTypeMetadata()
            {
                Name = name,
                ExpirationDays = expirationDays,
                SeverityCode = severityCode,
                CustomColor = customColor,
                AutoAssessRange = autoAssessRange,
                AutoAssessPvrsRange = autoAssessPvrsRange,
                Description = description,
                Inactive = inactive
            };
        }

        /// <summary>
        /// Uses the same loop as ReadAssessmentType, with a nested comments array handled inline.
        /// pgvdText and typeName are required. A missing date becomes the current UTC time at
        /// parse; a present one is converted with ToUniversalTime.
        /// </summary>
        public SystemSync.AssessmentMetadata ReadAssessment(ref Utf8JsonStreamReader reader)
        {
            reader.EnsureType(JsonTokenType.StartObject);

            string? pgvdText = null;
            string? typeName = null;
            DateTime? date = null;
            string? userName = null;
            DateTime? expiry = null;

            List<SystemSync.CommentMetadata> comments = [];

            reader.ReadAndEnsure();
            while (reader.TokenType != JsonTokenType.EndObject)
            {
                reader.EnsureType(JsonTokenType.PropertyName);

                if (ReadProperty(ref reader, "pgvdText"u8, ref pgvdText) ||
                    ReadProperty(ref reader, "typeName"u8, ref typeName) ||
                    ReadProperty(ref reader, "date"u8, ref date) ||
                    ReadProperty(ref reader, "userName"u8, ref userName) ||
                    ReadProperty(ref reader, "expiry"u8, ref expiry))
                {
                    reader.ReadAndEnsure();
                }
                else if (reader.ValueTextEquals("comments"u8))
                {
                    // Each ReadComment call starts on an element's StartObject and leaves the
                    // reader on its EndObject, so the next Read lands on the following element or
                    // on EndArray. ReadAndEnsure then moves past the array to the next property.
                    reader.ReadAndEnsureType(JsonTokenType.StartArray);

                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        var comment = this.ReadComment(ref reader);
                        comments.Add(comment);
                    }
                    reader.ReadAndEnsure();
                }
                else
                {
                    reader.Skip();
                    reader.ReadAndEnsure();
                    continue;
                }
            }

            if (pgvdText == null)
                throw new InvalidDataException("Missing required property in state document: pgvdText");
            if (typeName == null)
                throw new InvalidDataException("Missing required property in state document: typeName");


            return new SystemSync.AssessmentMetadata()
            {
                PgvdText = pgvdText,
                TypeName = typeName,
                Date = date?.ToUniversalTime() ?? DateTime.UtcNow,
                UserName = userName,
                Expiry = expiry,
                Comments = [.. comments]
            };
        }

        /// <summary>
        /// sequence and comment are required, and the date follows the same rule as the assessment
        /// date. userName may stay null.
        /// </summary>
        public SystemSync.CommentMetadata ReadComment(ref Utf8JsonStreamReader reader)
        {
            reader.EnsureType(JsonTokenType.StartObject);

            int? sequence = null;
            string? comment = null;
            DateTime? date = null;
            string? userName = null;

            reader.ReadAndEnsure();
            while (reader.TokenType != JsonTokenType.EndObject)
            {
                reader.EnsureType(JsonTokenType.PropertyName);

                if (ReadProperty(ref reader, "sequence"u8, ref sequence) ||
                    ReadProperty(ref reader, "comment"u8, ref comment) ||
                    ReadProperty(ref reader, "date"u8, ref date) ||
                    ReadProperty(ref reader, "userName"u8, ref userName))
                {
                    reader.ReadAndEnsure();
                }
                else
                {
                    reader.Skip();
                    reader.ReadAndEnsure();
                    continue;
                }
            }

            if (!sequence.HasValue)
                throw new InvalidDataException("Missing required property in state document: sequence");
            if (comment == null)
                throw new InvalidDataException("Missing required property in state document: comment");

            return new SystemSync.CommentMetadata()
            {
                Sequence = sequence.Value,
                Comment = comment,
                Date = date?.ToUniversalTime() ?? DateTime.UtcNow,
                UserName = userName
            };
        }

        /// <summary>
        /// Each overload tests the current property name against the expected UTF-8 bytes and, on a
        /// match, steps onto the value and reads it with the typed getter. Returning false leaves
        /// the reader untouched, so the next overload in the chain can test the same name.
        /// </summary>
        private static bool ReadProperty(ref Utf8JsonStreamReader reader, ReadOnlySpan<byte> propertyName, ref string? value)
        {
            if (reader.ValueTextEquals(propertyName))
            {
                reader.Read();
                value = reader.GetString();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dates come back as read; the callers convert them to UTC.
        /// </summary>
        private static bool ReadProperty(ref Utf8JsonStreamReader reader, ReadOnlySpan<byte> propertyName, ref DateTime? value)
        {
            if (reader.ValueTextEquals(propertyName))
            {
                reader.Read();
                value = reader.GetDateTime();
                return true;
            }

            return false;
        }

        private static bool ReadProperty(ref Utf8JsonStreamReader reader, ReadOnlySpan<byte> propertyName, ref bool value)
        {
            if (reader.ValueTextEquals(propertyName))
            {
                reader.Read();
                value = reader.GetBoolean();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads expirationDays, customColor and sequence.
        /// </summary>
        private static bool ReadProperty(ref Utf8JsonStreamReader reader, ReadOnlySpan<byte> propertyName, ref int? value)
        {
            if (reader.ValueTextEquals(propertyName))
            {
                reader.Read();
                value = reader.GetInt32();
                return true;
            }

            return false;
        }

    }

    /// <summary>
    /// Fetches the remote list and streams it into RemoteVulnState and the two remote dictionaries
    /// without buffering the whole document. The response is checked in this order before any of
    /// the body is parsed: a 404 gets its own message, then any other failure status, then the
    /// presence of the version header and its major version.
    /// </summary>
    private async Task ReadRemoteVulnStateAsync(
        HttpClient client,
        CancellationToken cancellationToken
    )
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/system-replication/vulnerability/list");

        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        // The 404 case is handled before CheckResponseAsync, so the caller gets a message naming
        // the missing replication API instead of the raw body.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new HttpRequestException("Server replied with 404; replication API v3 is not enabled or not supported on the remote server.", null, response.StatusCode);

        await CheckResponseAsync(response, cancellationToken);

        // Multiple header values are joined before parsing; a missing or unparseable header throws
        // HttpRequestException.
        if (!response.Headers.TryGetValues("X-ProGet-Version", out var versionHeaders) || !Version.TryParse(string.Join(string.Empty, versionHeaders), out var remoteVersion))
            throw new HttpRequestException("Missing X-ProGet-Version header.");

        // Only the major numbers must match: majors 3 and 3 pass whatever the minor numbers are,
        // while majors 3 and 4 throw. If the local ApplicationVersion is null, the comparison is
        // against null and always throws.
        if (remoteVersion.Major != PrivobexLib.ApplicationVersion?.Major)
            throw new HttpRequestException($"System replication between different major versions is not supported.\nClient version: {PrivobexLib.ApplicationVersion}\nServer version: {remoteVersion}");

        var reader = new AssessmentReader();

        using var stream = await response.GetPossiblyCompressedStreamAsync(cancellationToken);

        var r = new Utf8JsonStreamReader(stream);

        r.ReadAndEnsureType(JsonTokenType.StartObject);

        // Root properties may appear in any order; the loop ends at the closing brace or when the
        // stream runs out.
        while (r.Read() && r.TokenType != JsonTokenType.EndObject)
        {
            r.EnsureType(JsonTokenType.PropertyName);
            if (r.ValueTextEquals("stateNumber"u8))
            {
                r.ReadAndEnsureType(JsonTokenType.Number);

                this.RemoteVulnState = r.GetInt32();
            }
            else if (r.ValueTextEquals("assessmentTypes"u8))
            {
                r.ReadAndEnsureType(JsonTokenType.StartArray);

                while(r.Read() && r.TokenType != JsonTokenType.EndArray)
                {
                    // ReadAssessmentType leaves r on the type's EndObject, so the Read in the loop
                    // condition moves to the next element.
                    var type = reader.ReadAssessmentType(ref r);

                    // A repeated type name in the remote list makes Add throw, which fails the
                    // whole read.
                    this.RemoteAssessmentTypes.Add(type.Name, type);
                    // Cancellation is checked after each parsed element, so a long list can be
                    // abandoned partway through.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            else if (r.ValueTextEquals("assessments"u8))
            {
                r.ReadAndEnsureType(JsonTokenType.StartArray);

                while (r.Read() && r.TokenType != JsonTokenType.EndArray)
                {
                    var ass = reader.ReadAssessment(ref r);

                    // A repeated PgvdText fails the read in the same way as a repeated type name.
                    this.RemoteAssessments.Add(ass.PgvdText, ass);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            else
            {
                // An unknown root property is logged by name and skipped instead of failing the
                // read.
                this.LogWarning("Unexpected property \"" + r.GetString() + "\" on root state object.");
                r.Skip();
            }
        }
    }

    #endregion Replicate
}
