/*
 * Serves one execution's log as plain text, or as a downloadable attachment. The query carries an
 * execution id, a minimum level and a download flag, the same three values BuildUrl writes. The
 * handler loads the execution, checks a privilege chosen by whether the execution belongs to a
 * feed, and filters the entries by level. It then streams them through WriteEntries, which owns a
 * StreamWriter over the possibly compressed response stream and has WriteEntry format one line per
 * entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;
/// <summary>
/// Returns an execution log.
/// </summary>
[CanonicalUrl("/executions/logs")]
internal sealed class ExecutionLogHandler : SimpleAsyncHandler
{
    public static string BuildUrl(int executionId, MessageLevel level = 0, bool download = false)
    {
        // The level is written as its integer value and the bool as "True" or "False". For
        // example, BuildUrl(5) yields executionId=5&level=0&download=False, which the handler
        // reads back as level 0 with no download.
        return $"/executions/logs?executionId={executionId}&level={(int)level}&download={download}";
    }

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        using var db = new Context();

        // A lookup that returns null, including one for an id that is missing or not a number,
        // ends the request with 400 rather than 404.
        var execution = await db.Executions_GetExecutionAsync(AH.ParseInt(context.Request.QueryString["executionId"]));
        if (execution == null)
            throw new HttpException(400, "The specified executionId is invalid.");

        // An execution with no feed needs the all-feeds view task. One tied to a feed needs the
        // manage task for that specific feed id.
        var privilege = execution.Feed_Id == null ? ProGetSecuredTask.v1_AllFeeds_View : ProGetSecuredTask.v1_Feed_Manage;
        WebUserContext.ValidatePrivileges(privilege, execution.Feed_Id);

        // A missing or unparsable level becomes 0, which includes every entry of level 0 and
        // above.
        var level = AH.ParseInt(context.Request.QueryString["level"]) ?? 0;

        // Only "true", in any letter case, asks for a download. That accepts the "True" that
        // BuildUrl writes.
        var download = string.Equals(context.Request.QueryString["download"], "true", System.StringComparison.OrdinalIgnoreCase);

        if (download)
        {
            context.Response.ContentType = "application/octet-stream";
            // The attachment file name is built from the execution id, so execution 42 downloads
            // as exec-log-42.txt.
            context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"exec-log-{execution.Execution_Id}.txt\"");
        }
        else
        {
            context.Response.ContentType = "text/plain";
        }

        var sensitive = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.v1_LogMessages_Sensitive);

        // The last argument is Yes only when the user holds the sensitive-messages task and the
        // requested level is 0 or below; any positive level passes No. The level filter then runs
        // in memory on the returned sequence.
        var entries = db.Executions_GetLogEntries(execution.Execution_Id, null, null, sensitive && level <= 0 ? YNIndicator.Yes : YNIndicator.No)
            .Where(e => e.LogEntry_Level >= level);

        // Disposing this stream happens after WriteEntries returns, so the writer's flush reaches
        // it before it closes.
        using var stream = context.GetOutputStreamWithCompression();
        WriteEntries(stream, entries);
    }

    private static void WriteEntries(Stream output, IEnumerable<ScopedExecutionLogEntries> entries)
    {
        // leaveOpen keeps the response stream owned by the caller. The 64 KiB buffer batches the
        // many small writes each entry makes.
        using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, bufferSize: 65536, leaveOpen: true);
        foreach (var entry in entries)
            WriteEntry(writer, entry);

        writer.Flush();
    }

    private static void WriteEntry(TextWriter writer, ScopedExecutionLogEntries entry)
    {
        // The prefix is taken from the first band whose upper bound the level does not exceed. A
        // level above Error writes no prefix, so that line starts with the date.
        if (entry.LogEntry_Level <= 0)
            writer.Write("DEBUG: ");
        else if (entry.LogEntry_Level <= (int)MessageLevel.Information)
            writer.Write("INFO : ");
        else if (entry.LogEntry_Level <= (int)MessageLevel.Warning)
            writer.Write("WARN : ");
        else if (entry.LogEntry_Level <= (int)MessageLevel.Error)
            writer.Write("ERROR: ");

        writer.Write(entry.LogEntry_Date.ToString("u"));
        writer.Write(" - ");
        // Entry text is stored as bytes and decoded as UTF-8 before it is written.
        writer.WriteLine(PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text));
    }
}
