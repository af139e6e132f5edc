-- Log messages (the database messenger, the connector list and page, health and replication
-- health, the diagnostic center): messages stored with their feed and connector.

-- Message_Level as MessageLevel's number; Feed_Id and Connector_Id from the log context.
CREATE OR REPLACE PROCEDURE "LogMessages_AddMessage"("Message" text, "Category" text, "Message_Level" integer, "Details_Bytes" bytea, "Feed_Id" integer, "Connector_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "LogMessages" ("Category_Name", "Connector_Id", "Details_Bytes", "Feed_Id", "Logged_Date", "Message_Level", "Message_Text", "Read_Indicator")
    VALUES ("LogMessages_AddMessage"."Category", "LogMessages_AddMessage"."Connector_Id", "LogMessages_AddMessage"."Details_Bytes", "LogMessages_AddMessage"."Feed_Id",
            now(), coalesce("LogMessages_AddMessage"."Message_Level", 0), coalesce("LogMessages_AddMessage"."Message", ''), false);
END
$$;

-- One message, or every message of a category, or all messages.
CREATE OR REPLACE PROCEDURE "LogMessages_DeleteMessages"("LogMessage_Id" integer DEFAULT NULL, "Category_Name" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "LogMessages" M
     WHERE ("LogMessages_DeleteMessages"."LogMessage_Id" IS NULL OR M."LogMessage_Id" = "LogMessages_DeleteMessages"."LogMessage_Id")
       AND ("LogMessages_DeleteMessages"."Category_Name" IS NULL OR M."Category_Name" = "LogMessages_DeleteMessages"."Category_Name");
END
$$;

CREATE OR REPLACE FUNCTION "LogMessages_GetCategories"()
RETURNS TABLE ("Category_Name" text)
LANGUAGE sql
AS $$
    SELECT DISTINCT M."Category_Name"
      FROM "LogMessages" M
     WHERE M."Category_Name" IS NOT NULL
     ORDER BY M."Category_Name";
$$;

-- The newest messages of each connector logged since MinLogged_Date, at most
-- MAX_MSG_PER_CONNECTOR of each, newest first.
CREATE OR REPLACE FUNCTION "LogMessages_GetConnectorMessages"("MAX_MSG_PER_CONNECTOR" integer, "MinLogged_Date" timestamptz)
RETURNS SETOF "LogMessages"
LANGUAGE sql
AS $$
    SELECT (X.M).*
      FROM (SELECT M, row_number() OVER (PARTITION BY M."Connector_Id" ORDER BY M."Logged_Date" DESC, M."LogMessage_Id" DESC) AS "Row_Number"
              FROM "LogMessages" M
             WHERE M."Connector_Id" IS NOT NULL
               AND M."Logged_Date" >= coalesce("LogMessages_GetConnectorMessages"."MinLogged_Date", '-infinity')) X
     WHERE X."Row_Number" <= coalesce("LogMessages_GetConnectorMessages"."MAX_MSG_PER_CONNECTOR", 2147483647)
     ORDER BY (X.M)."Connector_Id", (X.M)."Logged_Date" DESC, (X.M)."LogMessage_Id" DESC;
$$;

CREATE OR REPLACE FUNCTION "LogMessages_GetMessage"("Message_Id" integer)
RETURNS SETOF "LogMessages"
LANGUAGE sql
AS $$
    SELECT M.*
      FROM "LogMessages" M
     WHERE M."LogMessage_Id" = "LogMessages_GetMessage"."Message_Id";
$$;

CREATE OR REPLACE VIEW "LogMessages_Extended" AS
SELECT M."Category_Name",
       M."Connector_Id",
       C."Connector_Name",
       C."Connector_Url",
       C."FeedType_Name" AS "ConnectorType_Name",
       M."Details_Bytes",
       M."Feed_Id",
       F."Feed_Name",
       F."FeedType_Name",
       M."Logged_Date",
       M."LogMessage_Id",
       M."Message_Level",
       M."Message_Text",
       M."Read_Indicator"
  FROM "LogMessages" M
       LEFT JOIN "Connectors" C
              ON C."Connector_Id" = M."Connector_Id"
       LEFT JOIN "Feeds" F
              ON F."Feed_Id" = M."Feed_Id";

-- The newest messages first. Callers give their limits under either of two sets of names (the
-- health handler: Count, Yes, ErrorType, MinimumSeverity; the replication health handler: the
-- EO_ names; the connector page: Top, Connector_Id): a count, errors only, a category, a least
-- level, a feed and a connector, each ignored when null.
CREATE OR REPLACE FUNCTION "LogMessages_GetMessages"("Count" integer DEFAULT NULL, "Yes" boolean DEFAULT NULL, "ErrorType" text DEFAULT NULL, "MinimumSeverity" integer DEFAULT NULL,
    "Feed_Id" integer DEFAULT NULL, "Connector_Id" integer DEFAULT NULL, "Top" integer DEFAULT NULL, "EO_Count" integer DEFAULT NULL, "EO_ErrorsOnly" boolean DEFAULT NULL,
    "EO_ErrorType" text DEFAULT NULL, "EO_Level" integer DEFAULT NULL, "LimitToCategory" text DEFAULT NULL, "FeedId_Id" integer DEFAULT NULL)
RETURNS SETOF "LogMessages_Extended"
LANGUAGE sql
AS $$
    SELECT M.*
      FROM "LogMessages_Extended" M
     WHERE (coalesce("LogMessages_GetMessages"."ErrorType", "LogMessages_GetMessages"."EO_ErrorType", "LogMessages_GetMessages"."LimitToCategory") IS NULL
            OR M."Category_Name" = coalesce("LogMessages_GetMessages"."ErrorType", "LogMessages_GetMessages"."EO_ErrorType", "LogMessages_GetMessages"."LimitToCategory"))
       AND M."Message_Level" >= coalesce("LogMessages_GetMessages"."MinimumSeverity", "LogMessages_GetMessages"."EO_Level",
                                         CASE WHEN coalesce("LogMessages_GetMessages"."Yes", "LogMessages_GetMessages"."EO_ErrorsOnly", false) THEN 30 END, 0)
       AND (coalesce("LogMessages_GetMessages"."Feed_Id", "LogMessages_GetMessages"."FeedId_Id") IS NULL
            OR M."Feed_Id" = coalesce("LogMessages_GetMessages"."Feed_Id", "LogMessages_GetMessages"."FeedId_Id"))
       AND ("LogMessages_GetMessages"."Connector_Id" IS NULL OR M."Connector_Id" = "LogMessages_GetMessages"."Connector_Id")
     ORDER BY M."Logged_Date" DESC, M."LogMessage_Id" DESC
     LIMIT coalesce("LogMessages_GetMessages"."Count", "LogMessages_GetMessages"."EO_Count", "LogMessages_GetMessages"."Top");
$$;

-- Keeps the newest KeepLogMessage_Count messages.
CREATE OR REPLACE PROCEDURE "LogMessages_PurgeOldMessages"("KeepLogMessage_Count" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "LogMessages" M
     WHERE M."LogMessage_Id" NOT IN (SELECT K."LogMessage_Id"
                                       FROM "LogMessages" K
                                      ORDER BY K."Logged_Date" DESC, K."LogMessage_Id" DESC
                                      LIMIT greatest(coalesce("LogMessages_PurgeOldMessages"."KeepLogMessage_Count", 0), 0));
END
$$;
