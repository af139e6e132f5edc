-- Scheduled tasks (ScheduledJobDispatchRunner creates the missing ones at service start, per
-- system, feed and connector, and queues an execution when a task's cron expression is due).

CREATE OR REPLACE VIEW "ScheduledTasks_Extended" AS
SELECT S."Active_Indicator",
       C."FeedType_Name" AS "Connector_FeedType_Name",
       S."Connector_Id",
       C."Connector_Name",
       C."Connector_Url",
       S."CronExpression_Text",
       F."Active_Indicator" AS "Feed_Active_Indicator",
       S."Feed_Id",
       F."Feed_Name",
       F."FeedType_Name",
       E."Execution_Id" AS "LastExecution_Id",
       E."ExecutionRunState_Code" AS "LastExecution_RunState_Code",
       E."Start_Date" AS "LastExecution_Start_Date",
       E."ExecutionStatus_Code" AS "LastExecution_Status_Code",
       S."ScheduledTask_Id",
       S."ScheduledTaskType_Code"
  FROM "ScheduledTasks" S
       LEFT JOIN "Feeds" F
              ON F."Feed_Id" = S."Feed_Id"
       LEFT JOIN "Connectors" C
              ON C."Connector_Id" = S."Connector_Id"
       LEFT JOIN LATERAL (SELECT X."Execution_Id", X."ExecutionRunState_Code", X."Start_Date", X."ExecutionStatus_Code"
                            FROM "Executions" X
                           WHERE X."ScheduledTask_Id" = S."ScheduledTask_Id"
                           ORDER BY X."Execution_Id" DESC
                           LIMIT 1) E
              ON true;

-- Every task, or those of the type code Value0.
CREATE OR REPLACE FUNCTION "ScheduledTasks_GetScheduledTasks"("Value0" text DEFAULT NULL)
RETURNS SETOF "ScheduledTasks_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ScheduledTasks_Extended" S
     WHERE "ScheduledTasks_GetScheduledTasks"."Value0" IS NULL
        OR S."ScheduledTaskType_Code" = "ScheduledTasks_GetScheduledTasks"."Value0"
     ORDER BY S."ScheduledTask_Id";
$$;

-- Creates the task of a type for the system (no feed or connector), one feed or one connector,
-- unless it exists already. The type and cron expression come as ScheduledTaskType_Code and
-- DefaultCronExpression (or Type_Code and Cron); Value2 (or Enabled_Indicator) says whether it is
-- active (it is when neither is given).
CREATE OR REPLACE PROCEDURE "ScheduledTasks_CreateScheduledTask"("ScheduledTaskType_Code" text DEFAULT NULL, "DefaultCronExpression" text DEFAULT NULL, "Value2" boolean DEFAULT NULL,
    "Feed_Id" integer DEFAULT NULL, "Connector_Id" integer DEFAULT NULL, "Value5" text DEFAULT NULL, "Type_Code" text DEFAULT NULL, "Cron" text DEFAULT NULL,
    "Enabled_Indicator" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    type_code text := coalesce("ScheduledTasks_CreateScheduledTask"."ScheduledTaskType_Code", "ScheduledTasks_CreateScheduledTask"."Type_Code");
BEGIN
    IF EXISTS (SELECT 1
                 FROM "ScheduledTasks" S
                WHERE S."ScheduledTaskType_Code" = type_code
                  AND S."Feed_Id" IS NOT DISTINCT FROM "ScheduledTasks_CreateScheduledTask"."Feed_Id"
                  AND S."Connector_Id" IS NOT DISTINCT FROM "ScheduledTasks_CreateScheduledTask"."Connector_Id") THEN
        RETURN;
    END IF;

    INSERT INTO "ScheduledTasks" ("Active_Indicator", "Connector_Id", "CronExpression_Text", "Feed_Id", "ScheduledTaskType_Code")
    VALUES (coalesce("ScheduledTasks_CreateScheduledTask"."Value2", "ScheduledTasks_CreateScheduledTask"."Enabled_Indicator", true),
            "ScheduledTasks_CreateScheduledTask"."Connector_Id",
            coalesce("ScheduledTasks_CreateScheduledTask"."DefaultCronExpression", "ScheduledTasks_CreateScheduledTask"."Cron", "ScheduledTasks_CreateScheduledTask"."Value5"),
            "ScheduledTasks_CreateScheduledTask"."Feed_Id", type_code);
END
$$;

-- Sets the cron expression (ScheduledTask_Text or CronExpression) and the active state (Checked or
-- Active_Indicator); null arguments keep the current value.
CREATE OR REPLACE PROCEDURE "ScheduledTasks_UpdateScheduledTask"("ScheduledTask_Id" integer, "ScheduledTask_Text" text DEFAULT NULL, "Checked" boolean DEFAULT NULL,
    "CronExpression" text DEFAULT NULL, "Active_Indicator" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "ScheduledTasks" S
       SET "CronExpression_Text" = coalesce(nullif("ScheduledTasks_UpdateScheduledTask"."ScheduledTask_Text", ''), nullif("ScheduledTasks_UpdateScheduledTask"."CronExpression", ''), S."CronExpression_Text"),
           "Active_Indicator" = coalesce("ScheduledTasks_UpdateScheduledTask"."Checked", "ScheduledTasks_UpdateScheduledTask"."Active_Indicator", S."Active_Indicator")
     WHERE S."ScheduledTask_Id" = "ScheduledTasks_UpdateScheduledTask"."ScheduledTask_Id";
END
$$;
