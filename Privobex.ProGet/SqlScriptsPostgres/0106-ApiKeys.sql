-- API keys (ProGetApiKey, the personal API key pages): reading, creating or changing, giving a new
-- key text (rotate) and deleting a key, and the log of requests a key made (ApiKeyAccessLogs25).

CREATE OR REPLACE FUNCTION "ApiKeys_GetApiKey"("ApiKey_Id" integer)
RETURNS SETOF "ApiKeys"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ApiKeys" K
     WHERE K."ApiKey_Id" = "ApiKeys_GetApiKey"."ApiKey_Id";
$$;

-- Two result sets: every key, then every key's tasks.
CREATE OR REPLACE FUNCTION "ApiKeys_GetApiKeys"()
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    keys refcursor;
    tasks refcursor;
BEGIN
    OPEN keys FOR SELECT * FROM "ApiKeys" K ORDER BY K."ApiKey_Id";
    RETURN NEXT keys;

    OPEN tasks FOR SELECT * FROM "ApiKeyTasks" T ORDER BY T."ApiKeyTask_Id";
    RETURN NEXT tasks;
END
$$;

-- A null ApiKey_Id creates the key (its id comes back in ApiKey_Id); otherwise the key is changed
-- (a null Disabled_Indicator keeps its current state).
-- Its tasks are replaced by the rows of ApiKeyTasks_Table (Feed_Id, FeedGroup_Id, Task_Id).
CREATE OR REPLACE PROCEDURE "ApiKeys_CreateOrUpdateApiKey"("ApiKey_Text" text, "ApiKey_Description" text, "ApiKey_Configuration" text, "ApiKey_Name" text,
    "ApiKeyTasks_Table" jsonb, "Expiration_Date" timestamptz, "ApiKey_Bytes" bytea, "Disabled_Indicator" boolean, INOUT "ApiKey_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Id" IS NULL THEN
        INSERT INTO "ApiKeys" ("ApiKey_Bytes", "ApiKey_Configuration", "ApiKey_Description", "ApiKey_Name", "ApiKey_Text", "Disabled_Indicator", "Expiration_Date")
        VALUES ("ApiKeys_CreateOrUpdateApiKey"."ApiKey_Bytes", "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Configuration", "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Description",
                "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Name", "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Text", "ApiKeys_CreateOrUpdateApiKey"."Disabled_Indicator",
                "ApiKeys_CreateOrUpdateApiKey"."Expiration_Date")
        RETURNING "ApiKeys"."ApiKey_Id" INTO "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Id";
    ELSE
        UPDATE "ApiKeys" K
           SET "ApiKey_Bytes" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Bytes",
               "ApiKey_Configuration" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Configuration",
               "ApiKey_Description" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Description",
               "ApiKey_Name" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Name",
               "ApiKey_Text" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Text",
               "Disabled_Indicator" = coalesce("ApiKeys_CreateOrUpdateApiKey"."Disabled_Indicator", K."Disabled_Indicator"),
               "Expiration_Date" = "ApiKeys_CreateOrUpdateApiKey"."Expiration_Date"
         WHERE K."ApiKey_Id" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Id";

        DELETE FROM "ApiKeyTasks" T WHERE T."ApiKey_Id" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Id";
    END IF;

    INSERT INTO "ApiKeyTasks" ("ApiKey_Id", "Feed_Id", "FeedGroup_Id", "Task_Id")
    SELECT "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Id", R."Feed_Id", R."FeedGroup_Id", R."Task_Id"
      FROM jsonb_to_recordset(coalesce("ApiKeys_CreateOrUpdateApiKey"."ApiKeyTasks_Table", '[]'::jsonb)) AS R("Feed_Id" integer, "FeedGroup_Id" integer, "Task_Id" integer);
END
$$;

-- Rotation: the key gets a new text (ApiKey_Key) or a new hash (Key_Hash); the other is cleared.
CREATE OR REPLACE PROCEDURE "ApiKeys_UpdateApiKeyText"("ApiKey_Id" integer, "ApiKey_Key" text, "Key_Hash" bytea)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "ApiKeys" K
       SET "ApiKey_Text" = "ApiKeys_UpdateApiKeyText"."ApiKey_Key",
           "ApiKey_Bytes" = "ApiKeys_UpdateApiKeyText"."Key_Hash"
     WHERE K."ApiKey_Id" = "ApiKeys_UpdateApiKeyText"."ApiKey_Id";
END
$$;

CREATE OR REPLACE PROCEDURE "ApiKeys_DeleteApiKey"("ApiKey_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "ApiKeyAccessLogs25" L WHERE L."ApiKey_Id" = "ApiKeys_DeleteApiKey"."ApiKey_Id";
    DELETE FROM "ApiKeyTasks" T WHERE T."ApiKey_Id" = "ApiKeys_DeleteApiKey"."ApiKey_Id";
    DELETE FROM "ApiKeys" K WHERE K."ApiKey_Id" = "ApiKeys_DeleteApiKey"."ApiKey_Id";
END
$$;

-- A request made with the key: logged, and the key's LastUsed_Date set to its date.
CREATE OR REPLACE PROCEDURE "ApiKeys_LogRequest"("ApiKey_Id" integer DEFAULT NULL, "Request_Date" timestamptz DEFAULT NULL, "Request_Url" text DEFAULT NULL,
    "RequestMethod" text DEFAULT NULL, "RequestIPAddress" text DEFAULT NULL, "RequestUserAgent" text DEFAULT NULL, "ResponseStatus_Code" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "ApiKeys_LogRequest"."ApiKey_Id" IS NULL THEN
        RETURN;
    END IF;

    INSERT INTO "ApiKeyAccessLogs25" ("ApiKey_Id", "Request_Address", "Request_Date", "Request_Method", "Request_Url", "Request_UserAgent", "Response_StatusCode")
    VALUES ("ApiKeys_LogRequest"."ApiKey_Id", coalesce("ApiKeys_LogRequest"."RequestIPAddress", ''), coalesce("ApiKeys_LogRequest"."Request_Date", now()),
            coalesce("ApiKeys_LogRequest"."RequestMethod", ''), coalesce("ApiKeys_LogRequest"."Request_Url", ''), "ApiKeys_LogRequest"."RequestUserAgent",
            coalesce("ApiKeys_LogRequest"."ResponseStatus_Code", 0));

    UPDATE "ApiKeys" K
       SET "LastUsed_Date" = coalesce("ApiKeys_LogRequest"."Request_Date", now())
     WHERE K."ApiKey_Id" = "ApiKeys_LogRequest"."ApiKey_Id";
END
$$;
