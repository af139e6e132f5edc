-- Feeds: the feed list, creating a feed (Feed.CreateNewFeed), its settings (the feed management
-- pages and /api/management/feeds), deleting it, its connectors, alternate names and feed groups.

CREATE OR REPLACE VIEW "FeedConnectors_Extended" AS
SELECT FC."Connector_Id",
       C."Connector_Name",
       C."Connector_Url",
       C."ConnectorConfiguration_Xml",
       F."Active_Indicator" AS "Feed_Active_Indicator",
       FC."Feed_Id",
       F."Feed_Name",
       F."FeedType_Name",
       C."IndexUpdated_Date",
       C."LastTest_Date",
       C."Package_Count",
       FC."Sequence_Number",
       C."Status_Code"
  FROM "FeedConnectors" FC
       INNER JOIN "Feeds" F
               ON F."Feed_Id" = FC."Feed_Id"
       INNER JOIN "Connectors" C
               ON C."Connector_Id" = FC."Connector_Id";

-- By id, or else by name (names and alternate names match without regard to case).
CREATE OR REPLACE FUNCTION "Feeds_GetFeed"("Feed_Id" integer DEFAULT NULL, "Feed_Name" text DEFAULT NULL)
RETURNS SETOF "Feeds"
LANGUAGE sql
AS $$
    SELECT F.*
      FROM "Feeds" F
     WHERE F."Feed_Id" = "Feeds_GetFeed"."Feed_Id"
        OR ("Feeds_GetFeed"."Feed_Id" IS NULL
            AND (lower(F."Feed_Name") = lower("Feeds_GetFeed"."Feed_Name")
                 OR F."Feed_Id" IN (SELECT A."Feed_Id"
                                      FROM "FeedAlternateNames" A
                                     WHERE lower(A."Alternate_Feed_Name") = lower("Feeds_GetFeed"."Feed_Name"))))
     ORDER BY (lower(F."Feed_Name") = lower("Feeds_GetFeed"."Feed_Name")) DESC
     LIMIT 1;
$$;

-- A new feed is active and caches connector packages; its id comes back in Feed_Id (a given
-- Feed_Id creates the feed under that id, as an import does).
CREATE OR REPLACE PROCEDURE "Feeds_CreateFeed"("Feed_Name" text, "FeedType_Name" text, "FeedConfiguration_Xml" text, INOUT "Feed_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Feeds_CreateFeed"."Feed_Id" IS NULL THEN
        INSERT INTO "Feeds" ("Active_Indicator", "Cache_Connectors_Indicator", "Feed_Name", "FeedConfiguration_Xml", "FeedType_Name")
        VALUES (true, true, "Feeds_CreateFeed"."Feed_Name", "Feeds_CreateFeed"."FeedConfiguration_Xml", "Feeds_CreateFeed"."FeedType_Name")
        RETURNING "Feeds"."Feed_Id" INTO "Feeds_CreateFeed"."Feed_Id";
    ELSE
        INSERT INTO "Feeds" ("Active_Indicator", "Cache_Connectors_Indicator", "Feed_Id", "Feed_Name", "FeedConfiguration_Xml", "FeedType_Name")
        VALUES (true, true, "Feeds_CreateFeed"."Feed_Id", "Feeds_CreateFeed"."Feed_Name", "Feeds_CreateFeed"."FeedConfiguration_Xml", "Feeds_CreateFeed"."FeedType_Name");
        -- keep the identity ahead of the id given explicitly
        PERFORM setval(pg_get_serial_sequence('"Feeds"', 'Feed_Id'), (SELECT max(F."Feed_Id") FROM "Feeds" F));
    END IF;
END
$$;

-- Changes only the properties given: a null argument keeps the current value, an empty text
-- clears an optional one (e.g. PackageStoreConfiguration_Xml '' goes back to the default store).
-- Enabled_Indicator is another name for Active_Indicator, StoragePath_Text for FeedPathOverride_Text.
CREATE OR REPLACE PROCEDURE "Feeds_SetFeedProperty"("Feed_Id" integer DEFAULT NULL, "Feed_Name" text DEFAULT NULL, "Feed_Description" text DEFAULT NULL,
    "Active_Indicator" boolean DEFAULT NULL, "CacheConnectors_Indicator" boolean DEFAULT NULL, "FeedType_Name" text DEFAULT NULL, "DropPath_Text" text DEFAULT NULL,
    "FeedPathOverride_Text" text DEFAULT NULL, "PackageStoreConfiguration_Xml" text DEFAULT NULL, "AllowUnknownLicenses_Indicator" text DEFAULT NULL,
    "Enabled_Indicator" boolean DEFAULT NULL, "FeedConfiguration_Xml" text DEFAULT NULL, "ReplicationConfiguration_Xml" text DEFAULT NULL,
    "StoragePath_Text" text DEFAULT NULL, "AllowNoncompliant_Indicator" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Feeds" F
       SET "Feed_Name" = coalesce(nullif("Feeds_SetFeedProperty"."Feed_Name", ''), F."Feed_Name"),
           "Feed_Description" = CASE WHEN "Feeds_SetFeedProperty"."Feed_Description" IS NULL THEN F."Feed_Description" ELSE nullif("Feeds_SetFeedProperty"."Feed_Description", '') END,
           "Active_Indicator" = coalesce("Feeds_SetFeedProperty"."Active_Indicator", "Feeds_SetFeedProperty"."Enabled_Indicator", F."Active_Indicator"),
           "Cache_Connectors_Indicator" = coalesce("Feeds_SetFeedProperty"."CacheConnectors_Indicator", F."Cache_Connectors_Indicator"),
           "FeedType_Name" = coalesce(nullif("Feeds_SetFeedProperty"."FeedType_Name", ''), F."FeedType_Name"),
           "DropPath_Text" = CASE WHEN "Feeds_SetFeedProperty"."DropPath_Text" IS NULL THEN F."DropPath_Text" ELSE nullif("Feeds_SetFeedProperty"."DropPath_Text", '') END,
           "FeedPathOverride_Text" = CASE WHEN coalesce("Feeds_SetFeedProperty"."FeedPathOverride_Text", "Feeds_SetFeedProperty"."StoragePath_Text") IS NULL THEN F."FeedPathOverride_Text"
                                          ELSE nullif(coalesce("Feeds_SetFeedProperty"."FeedPathOverride_Text", "Feeds_SetFeedProperty"."StoragePath_Text"), '') END,
           "PackageStoreConfiguration_Xml" = CASE WHEN "Feeds_SetFeedProperty"."PackageStoreConfiguration_Xml" IS NULL THEN F."PackageStoreConfiguration_Xml"
                                                  ELSE nullif("Feeds_SetFeedProperty"."PackageStoreConfiguration_Xml", '') END,
           "AllowUnknownLicenses_Indicator" = CASE WHEN nullif("Feeds_SetFeedProperty"."AllowUnknownLicenses_Indicator", '') IS NULL THEN F."AllowUnknownLicenses_Indicator"
                                                   ELSE "Feeds_SetFeedProperty"."AllowUnknownLicenses_Indicator"::boolean END,
           "FeedConfiguration_Xml" = CASE WHEN "Feeds_SetFeedProperty"."FeedConfiguration_Xml" IS NULL THEN F."FeedConfiguration_Xml"
                                          ELSE nullif("Feeds_SetFeedProperty"."FeedConfiguration_Xml", '') END,
           "ReplicationConfiguration_Xml" = CASE WHEN "Feeds_SetFeedProperty"."ReplicationConfiguration_Xml" IS NULL THEN F."ReplicationConfiguration_Xml"
                                                 ELSE nullif("Feeds_SetFeedProperty"."ReplicationConfiguration_Xml", '') END,
           "AllowNoncompliant_Indicator" = coalesce("Feeds_SetFeedProperty"."AllowNoncompliant_Indicator", F."AllowNoncompliant_Indicator")
     WHERE F."Feed_Id" = "Feeds_SetFeedProperty"."Feed_Id";
END
$$;

CREATE OR REPLACE PROCEDURE "Feeds_SetLastSyncDate"("Feed_Id" integer, "StartTime" timestamptz)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Feeds" F
       SET "LastSync_Date" = "Feeds_SetLastSyncDate"."StartTime"
     WHERE F."Feed_Id" = "Feeds_SetLastSyncDate"."Feed_Id";
END
$$;

-- Removes the feed with everything that belongs to it: its package versions and per-type package
-- data, connectors links, rules, scheduled tasks, privileges and the rest. Executions and log
-- messages stay as history.
CREATE OR REPLACE PROCEDURE "Feeds_DeleteFeed"("Feed_Id" integer)
LANGUAGE plpgsql
AS $$
DECLARE
    feed_id integer := "Feeds_DeleteFeed"."Feed_Id";
BEGIN
    DELETE FROM "AssetItemMetadata" M WHERE M."AssetItem_Id" IN (SELECT A."AssetItem_Id" FROM "AssetItems" A WHERE A."Feed_Id" = feed_id);
    DELETE FROM "AssetItemOldVersions" O WHERE O."AssetItem_Id" IN (SELECT A."AssetItem_Id" FROM "AssetItems" A WHERE A."Feed_Id" = feed_id);
    DELETE FROM "AssetItems" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "ApiKeyTasks" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "ApkFeedPackageVersions" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "ChunkedUploadParts" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "ChunkedUploads" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "CondaFeedPackageVersions" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "DeletedPackages" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "DeletedPackages23" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "DockerBlobUploads" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "DockerBlobs" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "DockerRepositories" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "EventOccurrences" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedAlternateNames" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedConnectors" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedPackageContainerScanners" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedPackageStats" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedPackageVersionAnalyses" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedPackageVersionStats" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedPackageVersions" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedPackages" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedPolicies" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedRetentionRules23" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "FeedUsageInstructions" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "MavenFeedPackageReleaseVersions" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "Notifiers" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "NpmFeedPackageTags" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "NuGetFeedPackageVersions" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "NuGetPackageSymbols23" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "NuGetSymbolPackageVersions23" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "PackageDeployments" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "PackageInstallInstructions" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "Privileges" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "ProGetLicensingViolations" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "ProjectFeeds" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "ReplicationClients" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "RpmRepositoryData" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "RubyGemFeedPackages" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "ScheduledTasks" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "UniversalFeedPackageVersions" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "Variables" T WHERE T."Feed_Id" = feed_id;
    DELETE FROM "Feeds" T WHERE T."Feed_Id" = feed_id;
END
$$;

-- Group_Id null takes the feed out of its group.
CREATE OR REPLACE PROCEDURE "Feeds_SetFeedGroup"("Feed_Id" integer, "Group_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Feeds" F
       SET "FeedGroup_Id" = "Feeds_SetFeedGroup"."Group_Id"
     WHERE F."Feed_Id" = "Feeds_SetFeedGroup"."Feed_Id";
END
$$;

-- The connectors of one feed (by id or name) in their order, or the links of every feed.
CREATE OR REPLACE FUNCTION "Feeds_GetFeedConnectors"("Feed_Id" integer DEFAULT NULL, "Feed_Name" text DEFAULT NULL)
RETURNS SETOF "FeedConnectors_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedConnectors_Extended" FC
     WHERE ("Feeds_GetFeedConnectors"."Feed_Id" IS NULL OR FC."Feed_Id" = "Feeds_GetFeedConnectors"."Feed_Id")
       AND ("Feeds_GetFeedConnectors"."Feed_Name" IS NULL OR lower(FC."Feed_Name") = lower("Feeds_GetFeedConnectors"."Feed_Name"))
     ORDER BY FC."Feed_Id", FC."Sequence_Number";
$$;

-- The connector goes last in the feed's order; adding it twice changes nothing.
CREATE OR REPLACE PROCEDURE "Feeds_AddFeedConnector"("Feed_Id" integer, "Connector_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "FeedConnectors" ("Connector_Id", "Feed_Id", "Sequence_Number")
    SELECT "Feeds_AddFeedConnector"."Connector_Id", "Feeds_AddFeedConnector"."Feed_Id", coalesce(max(FC."Sequence_Number"), 0) + 1
      FROM "FeedConnectors" FC
     WHERE FC."Feed_Id" = "Feeds_AddFeedConnector"."Feed_Id"
    ON CONFLICT ON CONSTRAINT "PK__FeedConnectors" DO NOTHING;
END
$$;

CREATE OR REPLACE PROCEDURE "Feeds_DeleteFeedConnector"("Feed_Id" integer, "Connector_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "FeedConnectors" FC
     WHERE FC."Feed_Id" = "Feeds_DeleteFeedConnector"."Feed_Id"
       AND FC."Connector_Id" = "Feeds_DeleteFeedConnector"."Connector_Id";
END
$$;

CREATE OR REPLACE FUNCTION "Feeds_GetAlternateNames"()
RETURNS SETOF "FeedAlternateNames"
LANGUAGE sql
AS $$
    SELECT * FROM "FeedAlternateNames" ORDER BY "Feed_Id", "Alternate_Feed_Name";
$$;

-- Value1 is the feed's alternate names, separated by commas, semicolons or line breaks; they
-- replace the feed's current ones (a name another feed already has is taken over).
CREATE OR REPLACE PROCEDURE "Feeds_SetAlternateNames"("Feed_Id" integer, "Value1" text)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "FeedAlternateNames" A WHERE A."Feed_Id" = "Feeds_SetAlternateNames"."Feed_Id";

    INSERT INTO "FeedAlternateNames" ("Alternate_Feed_Name", "Feed_Id")
    SELECT DISTINCT trim(S.name), "Feeds_SetAlternateNames"."Feed_Id"
      FROM regexp_split_to_table(coalesce("Feeds_SetAlternateNames"."Value1", ''), '[,;\r\n]+') AS S(name)
     WHERE trim(S.name) <> ''
    ON CONFLICT ON CONSTRAINT "PK__FeedAlternateNames"
    DO UPDATE SET "Feed_Id" = EXCLUDED."Feed_Id";
END
$$;

-- Feed groups (administration pages, /api/management/feeds, SCA projects).

CREATE OR REPLACE FUNCTION "FeedGroups_GetGroups"()
RETURNS SETOF "FeedGroups"
LANGUAGE sql
AS $$
    SELECT * FROM "FeedGroups" ORDER BY "FeedGroup_Name";
$$;

-- Renames the group FeedGroup_Id, or creates the group (a group of that name is reused); the id
-- comes back in FeedGroup_Id. Value1 is the user who creates it.
CREATE OR REPLACE PROCEDURE "FeedGroups_CreateOrUpdateGroup"("FeedGroup_Name" text DEFAULT NULL, "Value1" text DEFAULT NULL, INOUT "FeedGroup_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "FeedGroups_CreateOrUpdateGroup"."FeedGroup_Id" IS NOT NULL THEN
        UPDATE "FeedGroups" G
           SET "FeedGroup_Name" = "FeedGroups_CreateOrUpdateGroup"."FeedGroup_Name"
         WHERE G."FeedGroup_Id" = "FeedGroups_CreateOrUpdateGroup"."FeedGroup_Id";
        RETURN;
    END IF;

    SELECT G."FeedGroup_Id" INTO "FeedGroups_CreateOrUpdateGroup"."FeedGroup_Id"
      FROM "FeedGroups" G
     WHERE lower(G."FeedGroup_Name") = lower("FeedGroups_CreateOrUpdateGroup"."FeedGroup_Name");

    IF "FeedGroups_CreateOrUpdateGroup"."FeedGroup_Id" IS NULL THEN
        INSERT INTO "FeedGroups" ("CreatedBy_User_Name", "CreatedOn_Date", "FeedGroup_Name")
        VALUES (coalesce("FeedGroups_CreateOrUpdateGroup"."Value1", 'SYSTEM'), now(), "FeedGroups_CreateOrUpdateGroup"."FeedGroup_Name")
        RETURNING "FeedGroups"."FeedGroup_Id" INTO "FeedGroups_CreateOrUpdateGroup"."FeedGroup_Id";
    END IF;
END
$$;

-- The group's feeds and projects become exactly the ids in Value1 (feeds) and Value2 (projects),
-- comma-separated; a null list leaves that side as it is.
CREATE OR REPLACE PROCEDURE "FeedGroups_SetGroupMembership"("FeedGroup_Id" integer, "Value1" text, "Value2" text)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "FeedGroups_SetGroupMembership"."Value1" IS NOT NULL THEN
        UPDATE "Feeds" F
           SET "FeedGroup_Id" = CASE WHEN F."Feed_Id"::text = ANY (SELECT trim(S.id) FROM unnest(string_to_array("FeedGroups_SetGroupMembership"."Value1", ',')) AS S(id))
                                     THEN "FeedGroups_SetGroupMembership"."FeedGroup_Id" END
         WHERE F."FeedGroup_Id" = "FeedGroups_SetGroupMembership"."FeedGroup_Id"
            OR F."Feed_Id"::text = ANY (SELECT trim(S.id) FROM unnest(string_to_array("FeedGroups_SetGroupMembership"."Value1", ',')) AS S(id));
    END IF;

    IF "FeedGroups_SetGroupMembership"."Value2" IS NOT NULL THEN
        UPDATE "Projects" P
           SET "FeedGroup_Id" = CASE WHEN P."Project_Id"::text = ANY (SELECT trim(S.id) FROM unnest(string_to_array("FeedGroups_SetGroupMembership"."Value2", ',')) AS S(id))
                                     THEN "FeedGroups_SetGroupMembership"."FeedGroup_Id" END
         WHERE P."FeedGroup_Id" = "FeedGroups_SetGroupMembership"."FeedGroup_Id"
            OR P."Project_Id"::text = ANY (SELECT trim(S.id) FROM unnest(string_to_array("FeedGroups_SetGroupMembership"."Value2", ',')) AS S(id));
    END IF;
END
$$;

-- The group's feeds and projects are left without a group; privileges on the group go with it.
CREATE OR REPLACE PROCEDURE "FeedGroups_DeleteGroup"("FeedGroup_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Feeds" F SET "FeedGroup_Id" = NULL WHERE F."FeedGroup_Id" = "FeedGroups_DeleteGroup"."FeedGroup_Id";
    UPDATE "Projects" P SET "FeedGroup_Id" = NULL WHERE P."FeedGroup_Id" = "FeedGroups_DeleteGroup"."FeedGroup_Id";
    DELETE FROM "Privileges" P WHERE P."FeedGroup_Id" = "FeedGroups_DeleteGroup"."FeedGroup_Id";
    DELETE FROM "ApiKeyTasks" T WHERE T."FeedGroup_Id" = "FeedGroups_DeleteGroup"."FeedGroup_Id";
    DELETE FROM "FeedGroups" G WHERE G."FeedGroup_Id" = "FeedGroups_DeleteGroup"."FeedGroup_Id";
END
$$;
