-- Connectors: the connector list and pages, /api/management/connectors, the connectors of a feed
-- (Feed.Connectors) and the feeds of a connector.

-- The connectors of one feed in the feed's order, or every connector by name.
CREATE OR REPLACE FUNCTION "Connectors_GetConnectors"("Feed_Id" integer DEFAULT NULL)
RETURNS SETOF "Connectors"
LANGUAGE sql
AS $$
    SELECT C.*
      FROM "Connectors" C
           LEFT JOIN "FeedConnectors" FC
                  ON FC."Connector_Id" = C."Connector_Id"
                 AND FC."Feed_Id" = "Connectors_GetConnectors"."Feed_Id"
     WHERE "Connectors_GetConnectors"."Feed_Id" IS NULL
        OR FC."Feed_Id" IS NOT NULL
     ORDER BY FC."Sequence_Number", C."Connector_Name";
$$;

-- By id, or else by name (matched without regard to case).
CREATE OR REPLACE FUNCTION "Connectors_GetConnector"("Connector_Id" integer, "Connector_Name" text DEFAULT NULL)
RETURNS SETOF "Connectors"
LANGUAGE sql
AS $$
    SELECT C.*
      FROM "Connectors" C
     WHERE C."Connector_Id" = "Connectors_GetConnector"."Connector_Id"
        OR ("Connectors_GetConnector"."Connector_Id" IS NULL AND lower(C."Connector_Name") = lower("Connectors_GetConnector"."Connector_Name"))
     LIMIT 1;
$$;

-- Updates the connector Connector_Id, or else the connector of that name, or creates it; the id
-- comes back in Connector_Id. A new connector has status U (not yet tested).
CREATE OR REPLACE PROCEDURE "Connectors_CreateOrUpdateConnector"("FeedType_Name" text, "Connector_Name" text, "Connector_Url" text, "ConnectorConfiguration_Xml" text, INOUT "Connector_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Connectors_CreateOrUpdateConnector"."Connector_Id" IS NULL THEN
        SELECT C."Connector_Id" INTO "Connectors_CreateOrUpdateConnector"."Connector_Id"
          FROM "Connectors" C
         WHERE lower(C."Connector_Name") = lower("Connectors_CreateOrUpdateConnector"."Connector_Name");
    END IF;

    IF "Connectors_CreateOrUpdateConnector"."Connector_Id" IS NULL THEN
        INSERT INTO "Connectors" ("Connector_Name", "Connector_Url", "ConnectorConfiguration_Xml", "FeedType_Name", "Status_Code")
        VALUES ("Connectors_CreateOrUpdateConnector"."Connector_Name", "Connectors_CreateOrUpdateConnector"."Connector_Url",
                "Connectors_CreateOrUpdateConnector"."ConnectorConfiguration_Xml", "Connectors_CreateOrUpdateConnector"."FeedType_Name", 'U')
        RETURNING "Connectors"."Connector_Id" INTO "Connectors_CreateOrUpdateConnector"."Connector_Id";
    ELSE
        UPDATE "Connectors" C
           SET "Connector_Name" = coalesce("Connectors_CreateOrUpdateConnector"."Connector_Name", C."Connector_Name"),
               "Connector_Url" = coalesce("Connectors_CreateOrUpdateConnector"."Connector_Url", C."Connector_Url"),
               "ConnectorConfiguration_Xml" = coalesce("Connectors_CreateOrUpdateConnector"."ConnectorConfiguration_Xml", C."ConnectorConfiguration_Xml"),
               "FeedType_Name" = coalesce("Connectors_CreateOrUpdateConnector"."FeedType_Name", C."FeedType_Name")
         WHERE C."Connector_Id" = "Connectors_CreateOrUpdateConnector"."Connector_Id";
    END IF;
END
$$;

-- Removes the connector with its feed links, cached responses, index files and scheduled tasks.
CREATE OR REPLACE PROCEDURE "Connectors_DeleteConnector"("Connector_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "FeedConnectors" T WHERE T."Connector_Id" = "Connectors_DeleteConnector"."Connector_Id";
    DELETE FROM "ConnectorResponses" T WHERE T."Connector_Id" = "Connectors_DeleteConnector"."Connector_Id";
    DELETE FROM "ConnectorIndexFiles" T WHERE T."Connector_Id" = "Connectors_DeleteConnector"."Connector_Id";
    DELETE FROM "ScheduledTasks" T WHERE T."Connector_Id" = "Connectors_DeleteConnector"."Connector_Id";
    DELETE FROM "Connectors" T WHERE T."Connector_Id" = "Connectors_DeleteConnector"."Connector_Id";
END
$$;

CREATE OR REPLACE FUNCTION "Connectors_GetFeeds"("Connector_Id" integer)
RETURNS SETOF "FeedConnectors_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedConnectors_Extended" FC
     WHERE FC."Connector_Id" = "Connectors_GetFeeds"."Connector_Id"
     ORDER BY FC."Feed_Name";
$$;

-- The connector metadata cache (Connector.GetCachedResponseAsync, ConnectorCacheCheckRunner and
-- the metadata cache pages): responses keyed by connector and the hash of the request URL.

CREATE OR REPLACE VIEW "ConnectorResponses_Slim" AS
SELECT R."Connector_Id",
       R."ConnectorResponse_Id",
       R."Content_Length",
       R."Content_Type",
       R."LastUsed_Date",
       R."Populated_Date",
       R."Request_Count",
       R."Request_Hash",
       R."Request_Url"
  FROM "ConnectorResponses" R;

-- The cached responses (without their content) of one connector, or of all.
CREATE OR REPLACE FUNCTION "Connectors_GetCachedResponses"("Connector_Id" integer DEFAULT NULL)
RETURNS SETOF "ConnectorResponses_Slim"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ConnectorResponses_Slim" R
     WHERE "Connectors_GetCachedResponses"."Connector_Id" IS NULL
        OR R."Connector_Id" = "Connectors_GetCachedResponses"."Connector_Id"
     ORDER BY R."Connector_Id", R."LastUsed_Date" DESC;
$$;

-- The cached response of a URL; reading it counts as a use.
CREATE OR REPLACE FUNCTION "Connectors_GetCachedResponse"("Connector_Id" integer, "Url_Hash" bytea)
RETURNS SETOF "ConnectorResponses"
LANGUAGE sql
AS $$
    UPDATE "ConnectorResponses" R
       SET "Request_Count" = R."Request_Count" + 1,
           "LastUsed_Date" = now()
     WHERE R."ConnectorResponse_Id" = (SELECT X."ConnectorResponse_Id"
                                         FROM "ConnectorResponses" X
                                        WHERE X."Connector_Id" = "Connectors_GetCachedResponse"."Connector_Id"
                                          AND X."Request_Hash" = "Connectors_GetCachedResponse"."Url_Hash"
                                        ORDER BY X."Populated_Date" DESC
                                        LIMIT 1)
    RETURNING R.*;
$$;

-- Stores a freshly fetched response (Connector_Hash the URL hash, Connector_Url the URL bytes,
-- Compressed_Data the content), replacing the one cached for that URL.
CREATE OR REPLACE PROCEDURE "Connectors_UpdateCachedResponse"("Connector_Id" integer, "Connector_Hash" bytea, "Connector_Url" bytea, "Content_Type" text, "UncompressedLength" integer, "Compressed_Data" bytea)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "ConnectorResponses" R
       SET "Content_Bytes" = coalesce("Connectors_UpdateCachedResponse"."Compressed_Data", '\x'::bytea),
           "Content_Length" = coalesce("Connectors_UpdateCachedResponse"."UncompressedLength", 0),
           "Content_Type" = coalesce("Connectors_UpdateCachedResponse"."Content_Type", ''),
           "Request_Url" = coalesce("Connectors_UpdateCachedResponse"."Connector_Url", R."Request_Url"),
           "Populated_Date" = now(),
           "LastUsed_Date" = now()
     WHERE R."Connector_Id" = "Connectors_UpdateCachedResponse"."Connector_Id"
       AND R."Request_Hash" = "Connectors_UpdateCachedResponse"."Connector_Hash";

    IF NOT FOUND THEN
        INSERT INTO "ConnectorResponses" ("Connector_Id", "Content_Bytes", "Content_Length", "Content_Type", "LastUsed_Date", "Populated_Date", "Request_Count", "Request_Hash", "Request_Url")
        VALUES ("Connectors_UpdateCachedResponse"."Connector_Id", coalesce("Connectors_UpdateCachedResponse"."Compressed_Data", '\x'::bytea),
                coalesce("Connectors_UpdateCachedResponse"."UncompressedLength", 0), coalesce("Connectors_UpdateCachedResponse"."Content_Type", ''), now(), now(), 0,
                "Connectors_UpdateCachedResponse"."Connector_Hash", coalesce("Connectors_UpdateCachedResponse"."Connector_Url", '\x'::bytea));
    END IF;
END
$$;

-- Removes a cached response, unless it was refreshed or used since it was read (Populated_Date and
-- Request_Count, when given, must still match).
CREATE OR REPLACE PROCEDURE "Connectors_DeleteCachedResponse"("ConnectorResponse_Id" integer, "Populated_Date" timestamptz DEFAULT NULL, "Request_Count" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "ConnectorResponses" R
     WHERE R."ConnectorResponse_Id" = "Connectors_DeleteCachedResponse"."ConnectorResponse_Id"
       AND ("Connectors_DeleteCachedResponse"."Populated_Date" IS NULL OR R."Populated_Date" = "Connectors_DeleteCachedResponse"."Populated_Date")
       AND ("Connectors_DeleteCachedResponse"."Request_Count" IS NULL OR R."Request_Count" = "Connectors_DeleteCachedResponse"."Request_Count");
END
$$;
