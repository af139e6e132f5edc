-- An execution's log entries in order: of one scope (Scope_Sequence) or of all, after SinceEntry_Id,
-- at LogLevel or above, without debug entries when ExcludeDebug_Indicator is Y. Feed_Id,
-- HighlyAnonymousViewMode_Indicator and ScopeSeq do not narrow the rows.
CREATE OR REPLACE FUNCTION "Executions_GetLogEntries"("Execution_Id" integer, "Scope_Sequence" integer DEFAULT NULL, "Feed_Id" integer DEFAULT NULL,
    "SinceEntry_Id" integer DEFAULT NULL, "HighlyAnonymousViewMode_Indicator" boolean DEFAULT NULL, "LogLevel" integer DEFAULT NULL,
    "ExcludeDebug_Indicator" boolean DEFAULT NULL, "ScopeSeq" text DEFAULT NULL)
RETURNS SETOF "ScopedExecutionLogEntries"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ScopedExecutionLogEntries" L
     WHERE L."Execution_Id" = "Executions_GetLogEntries"."Execution_Id"
       AND ("Executions_GetLogEntries"."Scope_Sequence" IS NULL OR L."Scope_Sequence" = "Executions_GetLogEntries"."Scope_Sequence")
       AND L."LogEntry_Sequence" > coalesce("Executions_GetLogEntries"."SinceEntry_Id", 0)
       AND L."LogEntry_Level" >= coalesce("Executions_GetLogEntries"."LogLevel", 0)
       AND (NOT coalesce("Executions_GetLogEntries"."ExcludeDebug_Indicator", false) OR L."LogEntry_Level" > 0)
     ORDER BY L."LogEntry_Sequence";
$$;
