-- API keys: creating one (ProGetApiKey.CreateOrUpdateApiKey) and logging each API call made with one.

-- Creates a key (no ApiKey_Id) or replaces every stored value of the key ApiKey_Id, tasks too
-- (a null Disabled_Indicator keeps the key's current state); the id comes back in ApiKey_Id.
CREATE OR REPLACE PROCEDURE "ApiKeys_CreateOrUpdateApiKey"("ApiKey_Text" text, "ApiKey_Description" text, "ApiKey_Configuration" text, "ApiKey_Name" text,
    "ApiKeyTasks_Table" jsonb, "Expiration_Date" timestamptz, "ApiKey_Bytes" bytea, "Disabled_Indicator" boolean, INOUT "ApiKey_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Id" IS NULL THEN
        INSERT INTO "ApiKeys" ("ApiKey_Text", "ApiKey_Description", "ApiKey_Configuration", "ApiKey_Name", "Expiration_Date", "ApiKey_Bytes", "Disabled_Indicator")
        VALUES ("ApiKeys_CreateOrUpdateApiKey"."ApiKey_Text", "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Description", "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Configuration",
                "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Name", "ApiKeys_CreateOrUpdateApiKey"."Expiration_Date", "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Bytes",
                "ApiKeys_CreateOrUpdateApiKey"."Disabled_Indicator")
        RETURNING "ApiKeys"."ApiKey_Id" INTO "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Id";
    ELSE
        UPDATE "ApiKeys" K
           SET "ApiKey_Text" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Text",
               "ApiKey_Description" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Description",
               "ApiKey_Configuration" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Configuration",
               "ApiKey_Name" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Name",
               "Expiration_Date" = "ApiKeys_CreateOrUpdateApiKey"."Expiration_Date",
               "ApiKey_Bytes" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Bytes",
               "Disabled_Indicator" = coalesce("ApiKeys_CreateOrUpdateApiKey"."Disabled_Indicator", K."Disabled_Indicator")
         WHERE K."ApiKey_Id" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Id";

        DELETE FROM "ApiKeyTasks" T
         WHERE T."ApiKey_Id" = "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Id";
    END IF;

    INSERT INTO "ApiKeyTasks" ("ApiKey_Id", "Feed_Id", "FeedGroup_Id", "Task_Id")
    SELECT "ApiKeys_CreateOrUpdateApiKey"."ApiKey_Id", R."Feed_Id", R."FeedGroup_Id", R."Task_Id"
      FROM jsonb_to_recordset(coalesce("ApiKeys_CreateOrUpdateApiKey"."ApiKeyTasks_Table", '[]'::jsonb)) AS R("Feed_Id" integer, "FeedGroup_Id" integer, "Task_Id" integer);
END
$$;

-- One API call made with a key (ProGetApiKeySecuredHandler, the native API); the key's last use
-- is that call's date.
CREATE OR REPLACE PROCEDURE "ApiKeys_LogRequest"("ApiKey_Id" integer DEFAULT NULL, "Request_Date" timestamptz DEFAULT NULL, "Request_Url" text DEFAULT NULL,
    "RequestMethod" text DEFAULT NULL, "RequestIPAddress" text DEFAULT NULL, "RequestUserAgent" text DEFAULT NULL, "ResponseStatus_Code" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "ApiKeyAccessLogs25" ("ApiKey_Id", "Request_Address", "Request_Date", "Request_Method", "Request_Url", "Request_UserAgent", "Response_StatusCode")
    VALUES ("ApiKeys_LogRequest"."ApiKey_Id", coalesce("ApiKeys_LogRequest"."RequestIPAddress", ''), coalesce("ApiKeys_LogRequest"."Request_Date", now()),
            "ApiKeys_LogRequest"."RequestMethod", "ApiKeys_LogRequest"."Request_Url", "ApiKeys_LogRequest"."RequestUserAgent", "ApiKeys_LogRequest"."ResponseStatus_Code");

    UPDATE "ApiKeys" K
       SET "LastUsed_Date" = coalesce("ApiKeys_LogRequest"."Request_Date", now())
     WHERE K."ApiKey_Id" = "ApiKeys_LogRequest"."ApiKey_Id";
END
$$;
