/*
 * Serves one execution's log as plain text, either inline or as a file download. The executionId
 * query value selects the execution, and an unknown one answers 400. The caller needs
 * ManageExecutions for an execution with no feed, or ManageFeedExecutions for that feed otherwise.
 * Entries below the requested level are dropped, and the rest are written one per line through a
 * compression-aware output stream. BuildUrl produces the query string this handler reads.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

[CanonicalUrl("/executions/logs")]
internal sealed class ExecutionLogHandler : SimpleAsyncHandler
{
    /// <summary>
    /// The level is written as its integer, which matches the ParseInt read below. The download
    /// flag is written by bool formatting as True or False, and the case-insensitive comparison
    /// accepts that.
    /// </summary>
    public static string BuildUrl(int executionId, MessageLevel level = default, bool download = false) => $"/executions/logs?executionId={executionId}&level={(int)level}&download={download}";

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        using var db = new DB.Context();

        var execution = await db.Executions_GetExecutionAsync(context.Request.QueryString["executionId"].ParseInt()) ?? throw new HttpException(400, "The specified executionId is invalid.");

        var task = execution.Feed_Id == null ? ProGetSecuredTask.ManageExecutions : ProGetSecuredTask.ManageFeedExecutions;
        WebUserContext.ValidatePrivileges(task, execution.Feed_Id);

        // A missing or unparsable level becomes 0, which keeps every entry whose level is zero or
        // higher.
        var minimumLevel = context.Request.QueryString["level"].ParseInt() ?? 0;

        var download = string.Equals(context.Request.QueryString["download"], "true", StringComparison.OrdinalIgnoreCase);
        if (download)
        {
            context.Response.ContentType = "application/octet-stream";
            context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"exec-log-{execution.Execution_Id}.txt\"");
        }
        else
        {
            context.Response.ContentType = "text/plain";
        }

        var isFullAccess = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageExecutions);
        // The highlyAnonymousViewMode flag is Yes only for users with the global ManageExecutions
        // privilege who asked for no level filter. For example, level=10 from such a user gives
        // No. The Where is lazy, so entries are filtered while WriteEntries enumerates them.
        IEnumerable<ScopedExecutionLogEntries>? entries = db.Executions_GetLogEntries(
            executionId: execution.Execution_Id,
            feedId: null,
            sinceEntryId: null,
            highlyAnonymousViewMode: (isFullAccess && minimumLevel <= 0) ? YNIndicator.Yes : YNIndicator.No
        ).Where(e => e.LogEntry_Level >= minimumLevel);

        using var output = context.GetOutputStreamWithCompression();
        WriteEntries(output, entries);
    }

    private static void WriteEntries(Stream output, IEnumerable<ScopedExecutionLogEntries> entries)
    {
        // leaveOpen is true, so disposing the writer does not close the output stream. That stream
        // is disposed by the using in ProcessRequestAsync.
        using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 65536, true))
        {
            foreach (var entry in entries)
                WriteEntry(writer, entry);
            writer.Flush();
        }
    }

    private static void WriteEntry(TextWriter writer, ScopedExecutionLogEntries entry)
    {
        // The prefix comes from the first band whose upper bound the level does not exceed. Levels
        // above Error get no prefix at all.
        if (entry.LogEntry_Level <= (int)MessageLevel.Debug)
            writer.Write("DEBUG: ");
        else if (entry.LogEntry_Level <= (int)MessageLevel.Information)
            writer.Write("INFO : ");
        else if (entry.LogEntry_Level <= (int)MessageLevel.Warning)
            writer.Write("WARN : ");
        else if (entry.LogEntry_Level <= (int)MessageLevel.Error)
            writer.Write("ERROR: ");

        // The "u" format writes the universal sortable pattern, which ends in Z.
        writer.Write(entry.LogEntry_Date.ToString("u"));
        writer.Write(" - ");
        // Entry text is held as bytes and decoded as UTF-8 here.
        writer.WriteLine(PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text));
    }
}
