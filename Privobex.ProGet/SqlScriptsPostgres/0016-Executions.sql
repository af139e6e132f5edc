-- Executions: queued by pages and runners, run by ExecutionDispatcherRunner, with their scoped
-- logs. Mode codes: O manual, T scheduled task, S feed sync, V system replication. Run states: P
-- pending, X executing, C completed. Status codes: N none yet, S success, W warning, E error,
-- C canceled. Log levels are MessageLevel values (0 debug, 10 information, 20 warning, 30 error).

CREATE OR REPLACE VIEW "Executions_Extended" AS
SELECT E."CanceledBy_User_Name",
       E."CanceledOn_Date",
       E."Connector_Id",
       C."Connector_Name",
       C."Connector_Url",
       E."CreatedBy_User_Name",
       E."CreatedOn_Date",
       E."End_Date",
       E."Execution_Configuration",
       E."Execution_Id",
       E."ExecutionMode_Code",
       E."ExecutionRunState_Code",
       E."ExecutionStatus_Code",
       E."ExecutionType_Name",
       E."Feed_Id",
       F."Feed_Name",
       E."FeedReplication_Id",
       F."FeedType_Name",
       E."ScheduledTask_Id",
       S."ScheduledTaskType_Code",
       E."Start_Date"
  FROM "Executions" E
       LEFT JOIN "Connectors" C
              ON C."Connector_Id" = E."Connector_Id"
       LEFT JOIN "Feeds" F
              ON F."Feed_Id" = E."Feed_Id"
       LEFT JOIN "ScheduledTasks" S
              ON S."ScheduledTask_Id" = E."ScheduledTask_Id";

-- Queues an execution; its id comes back in Execution_Id. It is pending (P) unless a run state
-- is given, starts at Start_Date (now when none), and is a manual one (O) unless a mode is given
-- (T with a scheduled task). Execution_Description becomes the type name shown in the lists.
CREATE OR REPLACE PROCEDURE "Executions_CreateExecution"("Start_Date" timestamptz DEFAULT NULL, "ExecutionMode_Code" text DEFAULT NULL, "ExecutionRunState_Code" text DEFAULT NULL,
    "Execution_Description" text DEFAULT NULL, "Execution_Configuration" text DEFAULT NULL, "ScheduledTask_Id" integer DEFAULT NULL, "Feed_Id" integer DEFAULT NULL,
    "Connector_Id" integer DEFAULT NULL, "FeedReplication_Id" integer DEFAULT NULL, "NotifyUser_Id" integer DEFAULT NULL, "Notify_Code" text DEFAULT NULL,
    "Retry_Count" integer DEFAULT NULL, INOUT "Execution_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "Executions" ("Connector_Id", "CreatedBy_User_Name", "CreatedOn_Date", "Execution_Configuration", "ExecutionMode_Code", "ExecutionRunState_Code",
                              "ExecutionStatus_Code", "ExecutionType_Name", "Feed_Id", "FeedReplication_Id", "ScheduledTask_Id", "Start_Date")
    VALUES ("Executions_CreateExecution"."Connector_Id",
            'SYSTEM',
            now(),
            "Executions_CreateExecution"."Execution_Configuration",
            coalesce("Executions_CreateExecution"."ExecutionMode_Code", CASE WHEN "Executions_CreateExecution"."ScheduledTask_Id" IS NOT NULL THEN 'T' ELSE 'O' END),
            coalesce("Executions_CreateExecution"."ExecutionRunState_Code", 'P'),
            'N',
            "Executions_CreateExecution"."Execution_Description",
            "Executions_CreateExecution"."Feed_Id",
            "Executions_CreateExecution"."FeedReplication_Id",
            "Executions_CreateExecution"."ScheduledTask_Id",
            coalesce("Executions_CreateExecution"."Start_Date", now()))
    RETURNING "Executions"."Execution_Id" INTO "Executions_CreateExecution"."Execution_Id";
END
$$;

CREATE OR REPLACE FUNCTION "Executions_GetExecution"("Execution_Id" integer)
RETURNS SETOF "Executions_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "Executions_Extended" E WHERE E."Execution_Id" = "Executions_GetExecution"."Execution_Id";
$$;

-- The newest first, filtered by whichever arguments are given; callers name the same filters
-- differently: the row count (RemoveLogs_Count, TopRows, EO_Count, PageNumber_Indicator), the
-- scheduled task (ScheduledTask_Id, ScheduledTaskType_Id), the run state (Value2,
-- ExecutionStatuses, ExecutionRunState_Code), the status (Value3, ExecutionStatus_Code), the mode
-- (Value4, StatusCode_lisp, ExecutionMode_Code, EO_ExecutionType_Code), the feed replication
-- (FeedReplication_Id, Replication_Id, EO_FeedReplication_Id) and the feed (ThisFeed_Id, Feed_Id,
-- EO_Feed_Id).
CREATE OR REPLACE FUNCTION "Executions_GetExecutions"("RemoveLogs_Count" integer DEFAULT NULL, "ScheduledTask_Id" integer DEFAULT NULL, "Value2" text DEFAULT NULL,
    "Value3" text DEFAULT NULL, "Value4" text DEFAULT NULL, "FeedReplication_Id" integer DEFAULT NULL, "ThisFeed_Id" integer DEFAULT NULL,
    "StatusCode_lisp" text DEFAULT NULL, "Feed_Id" integer DEFAULT NULL, "Replication_Id" integer DEFAULT NULL, "ExecutionStatuses" text DEFAULT NULL,
    "TopRows" integer DEFAULT NULL, "ScheduledTaskType_Id" integer DEFAULT NULL, "ExecutionRunState_Code" text DEFAULT NULL, "ExecutionStatus_Code" text DEFAULT NULL,
    "ExecutionMode_Code" text DEFAULT NULL, "PageNumber_Indicator" integer DEFAULT NULL, "EO_Count" integer DEFAULT NULL, "EO_ExecutionType_Code" text DEFAULT NULL,
    "EO_FeedReplication_Id" integer DEFAULT NULL, "EO_Feed_Id" integer DEFAULT NULL)
RETURNS SETOF "Executions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "Executions_Extended" E
     WHERE E."ScheduledTask_Id" IS NOT DISTINCT FROM coalesce("Executions_GetExecutions"."ScheduledTask_Id", "Executions_GetExecutions"."ScheduledTaskType_Id", E."ScheduledTask_Id")
       AND E."ExecutionRunState_Code" = coalesce("Executions_GetExecutions"."Value2", "Executions_GetExecutions"."ExecutionStatuses", "Executions_GetExecutions"."ExecutionRunState_Code", E."ExecutionRunState_Code")
       AND E."ExecutionStatus_Code" = coalesce("Executions_GetExecutions"."Value3", "Executions_GetExecutions"."ExecutionStatus_Code", E."ExecutionStatus_Code")
       AND E."ExecutionMode_Code" = coalesce("Executions_GetExecutions"."Value4", "Executions_GetExecutions"."StatusCode_lisp", "Executions_GetExecutions"."ExecutionMode_Code",
                                             "Executions_GetExecutions"."EO_ExecutionType_Code", E."ExecutionMode_Code")
       AND E."FeedReplication_Id" IS NOT DISTINCT FROM coalesce("Executions_GetExecutions"."FeedReplication_Id", "Executions_GetExecutions"."Replication_Id",
                                                                "Executions_GetExecutions"."EO_FeedReplication_Id", E."FeedReplication_Id")
       AND E."Feed_Id" IS NOT DISTINCT FROM coalesce("Executions_GetExecutions"."ThisFeed_Id", "Executions_GetExecutions"."Feed_Id", "Executions_GetExecutions"."EO_Feed_Id", E."Feed_Id")
     ORDER BY E."Execution_Id" DESC
     LIMIT coalesce("Executions_GetExecutions"."RemoveLogs_Count", "Executions_GetExecutions"."TopRows", "Executions_GetExecutions"."EO_Count", "Executions_GetExecutions"."PageNumber_Indicator");
$$;

-- What the dispatcher looks at: pending executions and running ones (to see cancel requests).
CREATE OR REPLACE FUNCTION "Executions_GetExecutionsForDispatcher"()
RETURNS SETOF "Executions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "Executions_Extended" E
     WHERE E."ExecutionRunState_Code" IN ('P', 'X')
     ORDER BY E."Start_Date", E."Execution_Id";
$$;

CREATE OR REPLACE PROCEDURE "Executions_BeginExecution"("Execution_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Executions" E
       SET "ExecutionRunState_Code" = 'X',
           "Start_Date" = now()
     WHERE E."Execution_Id" = "Executions_BeginExecution"."Execution_Id";
END
$$;

-- Without a Status_Code the status is C for a canceled execution, else E, W or S by the highest
-- level logged.
CREATE OR REPLACE PROCEDURE "Executions_CompleteExecution"("Execution_Id" integer, "Status_Code" text)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Executions" E
       SET "ExecutionRunState_Code" = 'C',
           "End_Date" = now(),
           "ExecutionStatus_Code" = coalesce("Executions_CompleteExecution"."Status_Code",
                                             CASE WHEN E."CanceledOn_Date" IS NOT NULL THEN 'C' END,
                                             (SELECT CASE WHEN max(L."LogEntry_Level") >= 30 THEN 'E' WHEN max(L."LogEntry_Level") >= 20 THEN 'W' ELSE 'S' END
                                                FROM "ScopedExecutionLogEntries" L
                                               WHERE L."Execution_Id" = E."Execution_Id"))
     WHERE E."Execution_Id" = "Executions_CompleteExecution"."Execution_Id";
END
$$;

-- At service start: executions left running by a stopped service end in error.
CREATE OR REPLACE PROCEDURE "Executions_FailRunningExecutions"()
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Executions" E
       SET "ExecutionRunState_Code" = 'C',
           "ExecutionStatus_Code" = 'E',
           "End_Date" = now()
     WHERE E."ExecutionRunState_Code" = 'X';
END
$$;

CREATE OR REPLACE PROCEDURE "Executions_DeleteExecution"("Exec_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "ScopedExecutionLogEntries" L WHERE L."Execution_Id" = "Executions_DeleteExecution"."Exec_Id";
    DELETE FROM "ScopedExecutionLogs" L WHERE L."Execution_Id" = "Executions_DeleteExecution"."Exec_Id";
    DELETE FROM "Executions" E WHERE E."Execution_Id" = "Executions_DeleteExecution"."Exec_Id";
END
$$;

-- Opens a log scope named Value1 (UTF-8 bytes) under the scope Execution_Sequence (none for the
-- root scope) of the execution Execution_Id; the new scope's sequence number comes back in the
-- Execution_Id argument, which is the one the caller reads.
CREATE OR REPLACE PROCEDURE "Executions_CreateLogScope"(INOUT "Execution_Id" integer DEFAULT NULL, "Value1" bytea DEFAULT NULL, "Execution_Sequence" integer DEFAULT NULL,
    "Execution_Date" timestamptz DEFAULT NULL, "Value4" text DEFAULT NULL, "Scope_Configuration" bytea DEFAULT NULL, "Completed" timestamptz DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    execution_id integer := "Executions_CreateLogScope"."Execution_Id";
BEGIN
    INSERT INTO "ScopedExecutionLogs" ("End_Date", "Execution_Id", "Parent_Scope_Sequence", "Scope_Name", "Scope_Sequence", "Start_Date")
    SELECT "Executions_CreateLogScope"."Completed", execution_id, "Executions_CreateLogScope"."Execution_Sequence",
           coalesce("Executions_CreateLogScope"."Value1", '\x'::bytea), coalesce(max(L."Scope_Sequence"), 0) + 1,
           coalesce("Executions_CreateLogScope"."Execution_Date", now())
      FROM "ScopedExecutionLogs" L
     WHERE L."Execution_Id" = execution_id
    RETURNING "ScopedExecutionLogs"."Scope_Sequence" INTO "Executions_CreateLogScope"."Execution_Id";
END
$$;

CREATE OR REPLACE PROCEDURE "Executions_CompleteLogScope"("Execution_Id" integer, "Execution_Sequence" integer, "Execution_Date" timestamptz)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "ScopedExecutionLogs" L
       SET "End_Date" = coalesce("Executions_CompleteLogScope"."Execution_Date", now())
     WHERE L."Execution_Id" = "Executions_CompleteLogScope"."Execution_Id"
       AND L."Scope_Sequence" = "Executions_CompleteLogScope"."Execution_Sequence";
END
$$;

-- One log entry (Value2 the level, Value3 the UTF-8 text) in a scope of the execution; the scope
-- keeps the highest level logged in it.
CREATE OR REPLACE PROCEDURE "Executions_AddLogEntry"("Execution_Id" integer, "Scope_Sequence" integer, "Value2" integer, "Value3" bytea, "Execution_Date" timestamptz)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "ScopedExecutionLogEntries" ("Execution_Id", "LogEntry_Date", "LogEntry_Level", "LogEntry_Sequence", "LogEntry_Text", "Scope_Sequence")
    SELECT "Executions_AddLogEntry"."Execution_Id", coalesce("Executions_AddLogEntry"."Execution_Date", now()), coalesce("Executions_AddLogEntry"."Value2", 10),
           coalesce(max(L."LogEntry_Sequence"), 0) + 1, coalesce("Executions_AddLogEntry"."Value3", '\x'::bytea), "Executions_AddLogEntry"."Scope_Sequence"
      FROM "ScopedExecutionLogEntries" L
     WHERE L."Execution_Id" = "Executions_AddLogEntry"."Execution_Id";

    UPDATE "ScopedExecutionLogs" L
       SET "HighestLogEntry_Level" = greatest(L."HighestLogEntry_Level", coalesce("Executions_AddLogEntry"."Value2", 10))
     WHERE L."Execution_Id" = "Executions_AddLogEntry"."Execution_Id"
       AND L."Scope_Sequence" = "Executions_AddLogEntry"."Scope_Sequence";
END
$$;

CREATE OR REPLACE FUNCTION "Executions_GetExecutionLogScopes"("Execution_Id" integer)
RETURNS SETOF "ScopedExecutionLogs"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ScopedExecutionLogs" L
     WHERE L."Execution_Id" = "Executions_GetExecutionLogScopes"."Execution_Id"
     ORDER BY L."Scope_Sequence";
$$;

-- The entries after MinEntrySeq, in order; debug entries only when IncludeDebug_Indicator is Y.
CREATE OR REPLACE FUNCTION "Executions_GetPartialExecutionLog"("Execution_Id" integer DEFAULT NULL, "MinEntrySeq" integer DEFAULT NULL, "IncludeDebug_Indicator" boolean DEFAULT NULL)
RETURNS SETOF "ScopedExecutionLogEntries"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ScopedExecutionLogEntries" L
     WHERE L."Execution_Id" = "Executions_GetPartialExecutionLog"."Execution_Id"
       AND L."LogEntry_Sequence" > coalesce("Executions_GetPartialExecutionLog"."MinEntrySeq", 0)
       AND (coalesce("Executions_GetPartialExecutionLog"."IncludeDebug_Indicator", false) OR L."LogEntry_Level" > 0)
     ORDER BY L."LogEntry_Sequence";
$$;

-- A cancel request: a pending execution ends at once as canceled; a running one is marked and the
-- dispatcher stops it (it then completes with status C).
CREATE OR REPLACE PROCEDURE "Executions_CancelExecution"("Execution_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Executions" E
       SET "CanceledOn_Date" = now(),
           "ExecutionRunState_Code" = CASE WHEN E."ExecutionRunState_Code" = 'P' THEN 'C' ELSE E."ExecutionRunState_Code" END,
           "ExecutionStatus_Code" = CASE WHEN E."ExecutionRunState_Code" = 'P' THEN 'C' ELSE E."ExecutionStatus_Code" END,
           "End_Date" = CASE WHEN E."ExecutionRunState_Code" = 'P' THEN now() ELSE E."End_Date" END
     WHERE E."Execution_Id" = "Executions_CancelExecution"."Execution_Id"
       AND E."ExecutionRunState_Code" IN ('P', 'X');
END
$$;
