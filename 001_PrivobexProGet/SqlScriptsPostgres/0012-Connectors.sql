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
