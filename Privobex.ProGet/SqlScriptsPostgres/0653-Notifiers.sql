-- Notifiers as the edit and delete pages keep them, and the dispatch results NotifierMan records
-- (codes: S success, F failure, or the notifier's own result code).

-- Value0 the configuration (persisted XML), Value1 the feed (none for every feed), Value2 active;
-- a new notifier when Notifier_Id is null, whose id then comes back in it.
CREATE OR REPLACE PROCEDURE "Notifiers_CreateOrUpdateNotifier"("Value0" text, "Value1" integer DEFAULT NULL, "Value2" boolean DEFAULT NULL, INOUT "Notifier_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Notifiers_CreateOrUpdateNotifier"."Notifier_Id" IS NULL THEN
        INSERT INTO "Notifiers" ("Active_Indicator", "CreatedBy_User_Name", "CreatedOn_Date", "Feed_Id", "ModifiedBy_User_Name", "ModifiedOn_Date", "Notifier_Configuration")
        VALUES (coalesce("Notifiers_CreateOrUpdateNotifier"."Value2", true), 'SYSTEM', now(), "Notifiers_CreateOrUpdateNotifier"."Value1", 'SYSTEM', now(), "Notifiers_CreateOrUpdateNotifier"."Value0")
        RETURNING "Notifiers"."Notifier_Id" INTO "Notifiers_CreateOrUpdateNotifier"."Notifier_Id";
    ELSE
        UPDATE "Notifiers" N
           SET "Active_Indicator" = coalesce("Notifiers_CreateOrUpdateNotifier"."Value2", N."Active_Indicator"),
               "Feed_Id" = "Notifiers_CreateOrUpdateNotifier"."Value1",
               "ModifiedOn_Date" = now(),
               "Notifier_Configuration" = "Notifiers_CreateOrUpdateNotifier"."Value0"
         WHERE N."Notifier_Id" = "Notifiers_CreateOrUpdateNotifier"."Notifier_Id";
    END IF;
END
$$;

CREATE OR REPLACE FUNCTION "Notifiers_GetNotifier"("Notifier_Id" integer)
RETURNS SETOF "Notifiers"
LANGUAGE sql
AS $$
    SELECT * FROM "Notifiers" N WHERE N."Notifier_Id" = "Notifiers_GetNotifier"."Notifier_Id";
$$;

CREATE OR REPLACE PROCEDURE "Notifiers_DeleteNotifier"("Notifier_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "NotifierDispatches" D WHERE D."Notifier_Id" = "Notifiers_DeleteNotifier"."Notifier_Id";
    DELETE FROM "Notifiers" N WHERE N."Notifier_Id" = "Notifiers_DeleteNotifier"."Notifier_Id";
END
$$;

-- One dispatch: when (UtcNow), its result code and details (Value3, UTF-8).
CREATE OR REPLACE PROCEDURE "Notifiers_AddDispatchResults"("Notifier_Id" integer, "UtcNow" timestamptz, "Result_Code" text, "Value3" bytea)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "NotifierDispatches" ("Details_Bytes", "Dispatch_Date", "Notifier_Id", "Result_Code")
    VALUES ("Notifiers_AddDispatchResults"."Value3", coalesce("Notifiers_AddDispatchResults"."UtcNow", now()), "Notifiers_AddDispatchResults"."Notifier_Id", "Notifiers_AddDispatchResults"."Result_Code");
END
$$;

CREATE OR REPLACE FUNCTION "Notifiers_GetDispatch"("Dispatch_Id" integer)
RETURNS SETOF "NotifierDispatches"
LANGUAGE sql
AS $$
    SELECT * FROM "NotifierDispatches" D WHERE D."NotifierDispatch_Id" = "Notifiers_GetDispatch"."Dispatch_Id";
$$;

-- The newest first; Value0, a result code, narrows them.
CREATE OR REPLACE FUNCTION "Notifiers_GetDispatches"("Value0" text DEFAULT NULL)
RETURNS SETOF "NotifierDispatches"
LANGUAGE sql
AS $$
    SELECT *
      FROM "NotifierDispatches" D
     WHERE "Notifiers_GetDispatches"."Value0" IS NULL OR D."Result_Code" = "Notifiers_GetDispatches"."Value0"
     ORDER BY D."NotifierDispatch_Id" DESC;
$$;

-- Keeps the newest KeepDispatchResult_Count dispatches.
CREATE OR REPLACE PROCEDURE "Notifiers_PurgeOldDispatchResults"("KeepDispatchResult_Count" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "NotifierDispatches" D
     WHERE D."NotifierDispatch_Id" NOT IN (SELECT K."NotifierDispatch_Id" FROM "NotifierDispatches" K ORDER BY K."NotifierDispatch_Id" DESC LIMIT greatest("Notifiers_PurgeOldDispatchResults"."KeepDispatchResult_Count", 0));
END
$$;
