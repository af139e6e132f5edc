-- The notifiers' custom variables (/administration/notifiers/variables), global or of a feed, and
-- the retention of notifications. Value types: S scalar, V vector, M map.

-- A new variable when Variable_Id is null, whose id then comes back in it.
CREATE OR REPLACE PROCEDURE "Variables_CreateOrUpdateVariable"("Variable_Name" text, "ValueType_Code" text, "Variable_Value" bytea, "Feed_Id" integer DEFAULT NULL,
    "Sensitive_Indicator" boolean DEFAULT NULL, "EvaluateVariables_Indicator" boolean DEFAULT NULL, INOUT "Variable_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Variables_CreateOrUpdateVariable"."Variable_Id" IS NULL THEN
        INSERT INTO "Variables" ("EvaluateVariables_Indicator", "Feed_Id", "Sensitive_Indicator", "ValueType_Code", "Variable_Name", "Variable_Value")
        VALUES (coalesce("Variables_CreateOrUpdateVariable"."EvaluateVariables_Indicator", false), "Variables_CreateOrUpdateVariable"."Feed_Id",
                coalesce("Variables_CreateOrUpdateVariable"."Sensitive_Indicator", false), coalesce("Variables_CreateOrUpdateVariable"."ValueType_Code", 'S'),
                "Variables_CreateOrUpdateVariable"."Variable_Name", coalesce("Variables_CreateOrUpdateVariable"."Variable_Value", '\x'::bytea))
        RETURNING "Variables"."Variable_Id" INTO "Variables_CreateOrUpdateVariable"."Variable_Id";
    ELSE
        UPDATE "Variables" V
           SET "EvaluateVariables_Indicator" = coalesce("Variables_CreateOrUpdateVariable"."EvaluateVariables_Indicator", V."EvaluateVariables_Indicator"),
               "Feed_Id" = "Variables_CreateOrUpdateVariable"."Feed_Id",
               "Sensitive_Indicator" = coalesce("Variables_CreateOrUpdateVariable"."Sensitive_Indicator", V."Sensitive_Indicator"),
               "ValueType_Code" = coalesce("Variables_CreateOrUpdateVariable"."ValueType_Code", V."ValueType_Code"),
               "Variable_Name" = "Variables_CreateOrUpdateVariable"."Variable_Name",
               "Variable_Value" = coalesce("Variables_CreateOrUpdateVariable"."Variable_Value", V."Variable_Value")
         WHERE V."Variable_Id" = "Variables_CreateOrUpdateVariable"."Variable_Id";
    END IF;
END
$$;

CREATE OR REPLACE FUNCTION "Variables_GetVariable"("Variable_Id" integer)
RETURNS SETOF "Variables"
LANGUAGE sql
AS $$
    SELECT * FROM "Variables" V WHERE V."Variable_Id" = "Variables_GetVariable"."Variable_Id";
$$;

CREATE OR REPLACE PROCEDURE "Variables_DeleteVariable"("Variable_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "Variables" V WHERE V."Variable_Id" = "Variables_DeleteVariable"."Variable_Id";
END
$$;

-- Keeps the newest KeepNotification_Count notifications.
CREATE OR REPLACE PROCEDURE "Notifications_PurgeOldNotifications"("KeepNotification_Count" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "Notifications" N
     WHERE N."Notification_Id" NOT IN (SELECT K."Notification_Id" FROM "Notifications" K ORDER BY K."Notification_Id" DESC LIMIT greatest("Notifications_PurgeOldNotifications"."KeepNotification_Count", 0));
END
$$;
