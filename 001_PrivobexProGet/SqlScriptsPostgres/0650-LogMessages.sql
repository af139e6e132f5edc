-- The diagnostic center's log messages: written by DatabaseErrorMessenger, listed and deleted by
-- the log pages, purged by the execution log retention job. Levels are MessageLevel values
-- (0 debug, 10 information, 20 warning, 30 error).

CREATE OR REPLACE VIEW "LogMessages_Extended" AS
SELECT L."Category_Name",
       L."Connector_Id",
       C."Connector_Name",
       C."Connector_Url",
       C."FeedType_Name" AS "ConnectorType_Name",
       L."Details_Bytes",
       L."Feed_Id",
       F."Feed_Name",
       F."FeedType_Name",
       L."Logged_Date",
       L."LogMessage_Id",
       L."Message_Level",
       L."Message_Text",
       L."Read_Indicator"
  FROM "LogMessages" L
       LEFT JOIN "Connectors" C
              ON C."Connector_Id" = L."Connector_Id"
       LEFT JOIN "Feeds" F
              ON F."Feed_Id" = L."Feed_Id";

-- Message, Category, then the level (Value2), the details (Value3, UTF-8), the feed (Value4) and
-- the connector (Value5) of the message's context.
CREATE OR REPLACE PROCEDURE "LogMessages_AddMessage"("Message" text, "Category" text, "Value2" integer, "Value3" bytea, "Value4" integer, "Value5" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "LogMessages" ("Category_Name", "Connector_Id", "Details_Bytes", "Feed_Id", "Logged_Date", "Message_Level", "Message_Text", "Read_Indicator")
    VALUES ("LogMessages_AddMessage"."Category", "LogMessages_AddMessage"."Value5", "LogMessages_AddMessage"."Value3", "LogMessages_AddMessage"."Value4",
            now(), coalesce("LogMessages_AddMessage"."Value2", 10), coalesce("LogMessages_AddMessage"."Message", ''), false);
END
$$;

CREATE OR REPLACE FUNCTION "LogMessages_GetMessage"("Message_Id" integer)
RETURNS SETOF "LogMessages"
LANGUAGE sql
AS $$
    SELECT * FROM "LogMessages" L WHERE L."LogMessage_Id" = "LogMessages_GetMessage"."Message_Id";
$$;

-- The newest first, filtered by whichever arguments are given; callers name the same filters
-- differently: the row count (Count, Top, EO_Count), errors only (Yes, EO_ErrorsOnly), the
-- category (Value2, EO_ErrorType, LimitToCategory), the lowest level (MinimumSeverity, EO_Level)
-- and the feed (Feed_Id, FeedId_Id).
CREATE OR REPLACE FUNCTION "LogMessages_GetMessages"("Count" integer DEFAULT NULL, "Yes" boolean DEFAULT NULL, "Value2" text DEFAULT NULL,
    "MinimumSeverity" integer DEFAULT NULL, "Feed_Id" integer DEFAULT NULL, "Connector_Id" integer DEFAULT NULL, "Top" integer DEFAULT NULL,
    "EO_Count" integer DEFAULT NULL, "EO_ErrorsOnly" boolean DEFAULT NULL, "EO_ErrorType" text DEFAULT NULL, "EO_Level" integer DEFAULT NULL,
    "LimitToCategory" text DEFAULT NULL, "FeedId_Id" integer DEFAULT NULL)
RETURNS SETOF "LogMessages_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "LogMessages_Extended" L
     WHERE (NOT coalesce("LogMessages_GetMessages"."Yes", "LogMessages_GetMessages"."EO_ErrorsOnly", false) OR L."Message_Level" >= 30)
       AND L."Message_Level" >= coalesce("LogMessages_GetMessages"."MinimumSeverity", "LogMessages_GetMessages"."EO_Level", 0)
       AND (coalesce("LogMessages_GetMessages"."Value2", "LogMessages_GetMessages"."EO_ErrorType", "LogMessages_GetMessages"."LimitToCategory") IS NULL
            OR L."Category_Name" = coalesce("LogMessages_GetMessages"."Value2", "LogMessages_GetMessages"."EO_ErrorType", "LogMessages_GetMessages"."LimitToCategory"))
       AND (coalesce("LogMessages_GetMessages"."Feed_Id", "LogMessages_GetMessages"."FeedId_Id") IS NULL
            OR L."Feed_Id" = coalesce("LogMessages_GetMessages"."Feed_Id", "LogMessages_GetMessages"."FeedId_Id"))
       AND ("LogMessages_GetMessages"."Connector_Id" IS NULL OR L."Connector_Id" = "LogMessages_GetMessages"."Connector_Id")
     ORDER BY L."LogMessage_Id" DESC
     LIMIT coalesce("LogMessages_GetMessages"."Count", "LogMessages_GetMessages"."Top", "LogMessages_GetMessages"."EO_Count");
$$;

-- The distinct categories, one row each.
CREATE OR REPLACE FUNCTION "LogMessages_GetCategories"()
RETURNS TABLE ("Category_Name" text)
LANGUAGE sql
AS $$
    SELECT DISTINCT L."Category_Name" FROM "LogMessages" L WHERE L."Category_Name" IS NOT NULL ORDER BY 1;
$$;

-- The newest MAX_MSG_PER_CONNECTOR messages of each connector logged since Value1.
CREATE OR REPLACE FUNCTION "LogMessages_GetConnectorMessages"("MAX_MSG_PER_CONNECTOR" integer, "Value1" timestamptz)
RETURNS SETOF "LogMessages"
LANGUAGE sql
AS $$
    SELECT "Category_Name", "Connector_Id", "Details_Bytes", "Feed_Id", "Logged_Date", "LogMessage_Id", "Message_Level", "Message_Text", "Read_Indicator"
      FROM (SELECT L.*, row_number() OVER (PARTITION BY L."Connector_Id" ORDER BY L."LogMessage_Id" DESC) AS n
              FROM "LogMessages" L
             WHERE L."Connector_Id" IS NOT NULL
               AND L."Logged_Date" >= coalesce("LogMessages_GetConnectorMessages"."Value1", '-infinity')) M
     WHERE M.n <= coalesce("LogMessages_GetConnectorMessages"."MAX_MSG_PER_CONNECTOR", 30)
     ORDER BY M."LogMessage_Id" DESC;
$$;

-- One message by id, or every message when no id is given (Value1, a category, narrows that).
CREATE OR REPLACE PROCEDURE "LogMessages_DeleteMessages"("LogMessage_Id" integer DEFAULT NULL, "Value1" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "LogMessages" L
     WHERE ("LogMessages_DeleteMessages"."LogMessage_Id" IS NULL OR L."LogMessage_Id" = "LogMessages_DeleteMessages"."LogMessage_Id")
       AND ("LogMessages_DeleteMessages"."Value1" IS NULL OR L."Category_Name" = "LogMessages_DeleteMessages"."Value1");
END
$$;

-- Keeps the newest KeepLogMessage_Count messages.
CREATE OR REPLACE PROCEDURE "LogMessages_PurgeOldMessages"("KeepLogMessage_Count" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "LogMessages" L
     WHERE L."LogMessage_Id" NOT IN (SELECT K."LogMessage_Id" FROM "LogMessages" K ORDER BY K."LogMessage_Id" DESC LIMIT greatest("LogMessages_PurgeOldMessages"."KeepLogMessage_Count", 0));
END
$$;
