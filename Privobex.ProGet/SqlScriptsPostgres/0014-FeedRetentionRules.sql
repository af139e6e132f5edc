-- Retention rules of a feed (administration retention pages, FeedCleanup scheduled task and
-- RunRetentionRulesExecution): numbered per feed by Sequence_Number.

CREATE OR REPLACE VIEW "FeedRetentionRules_Extended" AS
SELECT R."Active_Indicator",
       R."Feed_Id",
       F."Feed_Name",
       R."FeedRetention_Configuration",
       F."FeedType_Name",
       R."LastDeleted_Count",
       R."LastDeleted_Date",
       R."LastDeleted_Execution_Id",
       E."ExecutionRunState_Code" AS "LastDeleted_ExecutionRunState_Code",
       E."ExecutionStatus_Code" AS "LastDeleted_ExecutionStatus_Code",
       R."ModifiedBy_User_Name",
       R."ModifiedOn_Date",
       R."Sequence_Number"
  FROM "FeedRetentionRules23" R
       INNER JOIN "Feeds" F
               ON F."Feed_Id" = R."Feed_Id"
       LEFT JOIN "Executions" E
              ON E."Execution_Id" = R."LastDeleted_Execution_Id";

-- The rules of one feed in order, or of every feed when Feed_Id is null.
CREATE OR REPLACE FUNCTION "FeedRetentionRules_GetRules"("Feed_Id" integer)
RETURNS SETOF "FeedRetentionRules_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedRetentionRules_Extended" R
     WHERE "FeedRetentionRules_GetRules"."Feed_Id" IS NULL
        OR R."Feed_Id" = "FeedRetentionRules_GetRules"."Feed_Id"
     ORDER BY R."Feed_Id", R."Sequence_Number";
$$;

-- Without a Sequence_Number the rule is added after the feed's last one (active unless
-- Active_Indicator is N); with one, that rule is changed (null arguments keep their value). The
-- number comes back in Sequence_Number.
CREATE OR REPLACE PROCEDURE "FeedRetentionRules_CreateOrUpdateRule"("Feed_Id" integer, "FeedRetention_Configuration" text DEFAULT NULL, "Active_Indicator" boolean DEFAULT NULL, INOUT "Sequence_Number" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "FeedRetentionRules_CreateOrUpdateRule"."Sequence_Number" IS NULL THEN
        INSERT INTO "FeedRetentionRules23" ("Active_Indicator", "Feed_Id", "FeedRetention_Configuration", "ModifiedOn_Date", "Sequence_Number")
        SELECT coalesce("FeedRetentionRules_CreateOrUpdateRule"."Active_Indicator", true), "FeedRetentionRules_CreateOrUpdateRule"."Feed_Id",
               coalesce("FeedRetentionRules_CreateOrUpdateRule"."FeedRetention_Configuration", ''), now(), coalesce(max(R."Sequence_Number"), 0) + 1
          FROM "FeedRetentionRules23" R
         WHERE R."Feed_Id" = "FeedRetentionRules_CreateOrUpdateRule"."Feed_Id"
        RETURNING "FeedRetentionRules23"."Sequence_Number" INTO "FeedRetentionRules_CreateOrUpdateRule"."Sequence_Number";
    ELSE
        UPDATE "FeedRetentionRules23" R
           SET "Active_Indicator" = coalesce("FeedRetentionRules_CreateOrUpdateRule"."Active_Indicator", R."Active_Indicator"),
               "FeedRetention_Configuration" = coalesce("FeedRetentionRules_CreateOrUpdateRule"."FeedRetention_Configuration", R."FeedRetention_Configuration"),
               "ModifiedOn_Date" = now()
         WHERE R."Feed_Id" = "FeedRetentionRules_CreateOrUpdateRule"."Feed_Id"
           AND R."Sequence_Number" = "FeedRetentionRules_CreateOrUpdateRule"."Sequence_Number";
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "FeedRetentionRules_DeleteRule"("Feed_Id" integer, "Sequence_Number" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "FeedRetentionRules23" R
     WHERE R."Feed_Id" = "FeedRetentionRules_DeleteRule"."Feed_Id"
       AND R."Sequence_Number" = "FeedRetentionRules_DeleteRule"."Sequence_Number";
END
$$;

-- What the last run of the rule deleted, and in which execution.
CREATE OR REPLACE PROCEDURE "FeedRetentionRules_SetLastDeletedExecution"("Feed_Id" integer, "Sequence_Number" integer, "LastDeleted_Execution_Id" integer, "LastDeleted_Count" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "FeedRetentionRules23" R
       SET "LastDeleted_Execution_Id" = "FeedRetentionRules_SetLastDeletedExecution"."LastDeleted_Execution_Id",
           "LastDeleted_Count" = "FeedRetentionRules_SetLastDeletedExecution"."LastDeleted_Count",
           "LastDeleted_Date" = now()
     WHERE R."Feed_Id" = "FeedRetentionRules_SetLastDeletedExecution"."Feed_Id"
       AND R."Sequence_Number" = "FeedRetentionRules_SetLastDeletedExecution"."Sequence_Number";
END
$$;
