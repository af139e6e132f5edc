-- The last health (integrity) report of each feed and the storage each feed takes up, with the
-- routines that keep them (Data/Tables.cs FeedHealthReports and FeedStorageStats).

CREATE TABLE IF NOT EXISTS "FeedHealthReports"
(
    "Created_Date" timestamptz NOT NULL,
    "ErrorsDetected_Indicator" boolean NOT NULL,
    "Feed_Id" integer NOT NULL,
    "Report_Xml" text NOT NULL,
    "WarningsDetected_Indicator" boolean NOT NULL,
    CONSTRAINT "PK__FeedHealthReports" PRIMARY KEY ("Feed_Id")
);

CREATE TABLE IF NOT EXISTS "FeedStorageStats"
(
    "Cache_Size" bigint NOT NULL DEFAULT 0,
    "DeletedItems_Size" bigint NOT NULL DEFAULT 0,
    "Feed_Id" integer NOT NULL,
    "Feed_Size" bigint NOT NULL DEFAULT 0,
    "Manifests_Size" bigint NOT NULL DEFAULT 0,
    "OldVersions_Size" bigint NOT NULL DEFAULT 0,
    CONSTRAINT "PK__FeedStorageStats" PRIMARY KEY ("Feed_Id")
);

-- The last report of one feed, or of every feed.
CREATE OR REPLACE FUNCTION "Feeds_GetHealth"("Feed_Id" integer DEFAULT NULL)
RETURNS SETOF "FeedHealthReports"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedHealthReports" H
     WHERE "Feeds_GetHealth"."Feed_Id" IS NULL OR H."Feed_Id" = "Feeds_GetHealth"."Feed_Id"
     ORDER BY H."Feed_Id";
$$;

-- Replaces the feed's report: Value1 (or LastFeedHealthCheck_Data) is the report, Value2 and
-- Value3 (or the LastFeedHealthCheck_* indicators) whether it found errors and warnings.
CREATE OR REPLACE PROCEDURE "Feeds_RecordHealth"("Feed_Id" integer, "Value1" text DEFAULT NULL, "Value2" boolean DEFAULT NULL, "Value3" boolean DEFAULT NULL,
    "LastFeedHealthCheck_Data" text DEFAULT NULL, "LastFeedHealthCheck_ErrorsDetected_Indicator" boolean DEFAULT NULL,
    "LastFeedHealthCheck_WarningsDetected_Indicator" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "FeedHealthReports" ("Created_Date", "ErrorsDetected_Indicator", "Feed_Id", "Report_Xml", "WarningsDetected_Indicator")
    VALUES (now(),
            coalesce("Feeds_RecordHealth"."Value2", "Feeds_RecordHealth"."LastFeedHealthCheck_ErrorsDetected_Indicator", false),
            "Feeds_RecordHealth"."Feed_Id",
            coalesce("Feeds_RecordHealth"."Value1", "Feeds_RecordHealth"."LastFeedHealthCheck_Data", ''),
            coalesce("Feeds_RecordHealth"."Value3", "Feeds_RecordHealth"."LastFeedHealthCheck_WarningsDetected_Indicator", false))
    ON CONFLICT ON CONSTRAINT "PK__FeedHealthReports"
    DO UPDATE SET "Created_Date" = EXCLUDED."Created_Date",
                  "ErrorsDetected_Indicator" = EXCLUDED."ErrorsDetected_Indicator",
                  "Report_Xml" = EXCLUDED."Report_Xml",
                  "WarningsDetected_Indicator" = EXCLUDED."WarningsDetected_Indicator";
END
$$;

-- Every feed's sizes (zero for a feed not measured yet).
CREATE OR REPLACE FUNCTION "Feeds_GetFeedSizes"()
RETURNS SETOF "FeedStorageStats"
LANGUAGE sql
AS $$
    SELECT coalesce(S."Cache_Size", 0), coalesce(S."DeletedItems_Size", 0), F."Feed_Id", coalesce(S."Feed_Size", 0), coalesce(S."Manifests_Size", 0), coalesce(S."OldVersions_Size", 0)
      FROM "Feeds" F
           LEFT JOIN "FeedStorageStats" S
                  ON S."Feed_Id" = F."Feed_Id"
     ORDER BY F."Feed_Id";
$$;

-- A file of Delta_Size bytes added to the feed (negative when removed); cached ones count in
-- Cache_Size too.
CREATE OR REPLACE PROCEDURE "Feeds_IncrementSize"("Feed_Id" integer, "Delta_Size" bigint, "Cached_Indicator" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "FeedStorageStats" ("Cache_Size", "Feed_Id", "Feed_Size")
    VALUES (greatest(CASE WHEN coalesce("Feeds_IncrementSize"."Cached_Indicator", false) THEN coalesce("Feeds_IncrementSize"."Delta_Size", 0) ELSE 0 END, 0),
            "Feeds_IncrementSize"."Feed_Id", greatest(coalesce("Feeds_IncrementSize"."Delta_Size", 0), 0))
    ON CONFLICT ON CONSTRAINT "PK__FeedStorageStats"
    DO UPDATE SET "Feed_Size" = greatest("FeedStorageStats"."Feed_Size" + coalesce("Feeds_IncrementSize"."Delta_Size", 0), 0),
                  "Cache_Size" = greatest("FeedStorageStats"."Cache_Size"
                                          + CASE WHEN coalesce("Feeds_IncrementSize"."Cached_Indicator", false) THEN coalesce("Feeds_IncrementSize"."Delta_Size", 0) ELSE 0 END, 0);
END
$$;

-- Measures every feed again from what the database records: package versions (all, cached,
-- their manifests) and asset files (current, deleted, old versions); Docker feeds by their blobs.
CREATE OR REPLACE PROCEDURE "Feeds_RecalculateSizes"()
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "FeedStorageStats" S WHERE S."Feed_Id" NOT IN (SELECT F."Feed_Id" FROM "Feeds" F);

    INSERT INTO "FeedStorageStats" ("Cache_Size", "DeletedItems_Size", "Feed_Id", "Feed_Size", "Manifests_Size", "OldVersions_Size")
    SELECT coalesce(P.cache_size, 0) + coalesce(D.cache_size, 0),
           coalesce(A.deleted_size, 0),
           F."Feed_Id",
           coalesce(P.feed_size, 0) + coalesce(A.feed_size, 0) + coalesce(D.feed_size, 0),
           coalesce(P.manifests_size, 0),
           coalesce(O.old_size, 0)
      FROM "Feeds" F
           LEFT JOIN (SELECT FPV."Feed_Id",
                             sum(FPV."Package_Size") AS feed_size,
                             sum(CASE WHEN FPV."Cached_Indicator" THEN FPV."Package_Size" ELSE 0 END) AS cache_size,
                             sum(coalesce(octet_length(FPV."Manifest_Bytes"), 0)) AS manifests_size
                        FROM "FeedPackageVersions" FPV
                       GROUP BY FPV."Feed_Id") P
                  ON P."Feed_Id" = F."Feed_Id"
           LEFT JOIN (SELECT AI."Feed_Id",
                             sum(CASE WHEN AI."Deleted_Date" IS NULL THEN coalesce(AI."AssetItem_Size", 0) ELSE 0 END) AS feed_size,
                             sum(CASE WHEN AI."Deleted_Date" IS NOT NULL THEN coalesce(AI."AssetItem_Size", 0) ELSE 0 END) AS deleted_size
                        FROM "AssetItems" AI
                       WHERE NOT AI."Directory_Indicator"
                       GROUP BY AI."Feed_Id") A
                  ON A."Feed_Id" = F."Feed_Id"
           LEFT JOIN (SELECT AI."Feed_Id", sum(OV."AssetItem_Size") AS old_size
                        FROM "AssetItemOldVersions" OV
                             INNER JOIN "AssetItems" AI
                                     ON AI."AssetItem_Id" = OV."AssetItem_Id"
                       GROUP BY AI."Feed_Id") O
                  ON O."Feed_Id" = F."Feed_Id"
           LEFT JOIN (SELECT B."Feed_Id",
                             sum(B."Blob_Size") AS feed_size,
                             sum(CASE WHEN B."Cached_Indicator" THEN B."Blob_Size" ELSE 0 END) AS cache_size
                        FROM "DockerBlobs" B
                       WHERE B."Feed_Id" IS NOT NULL
                       GROUP BY B."Feed_Id") D
                  ON D."Feed_Id" = F."Feed_Id"
    ON CONFLICT ON CONSTRAINT "PK__FeedStorageStats"
    DO UPDATE SET "Cache_Size" = EXCLUDED."Cache_Size",
                  "DeletedItems_Size" = EXCLUDED."DeletedItems_Size",
                  "Feed_Size" = EXCLUDED."Feed_Size",
                  "Manifests_Size" = EXCLUDED."Manifests_Size",
                  "OldVersions_Size" = EXCLUDED."OldVersions_Size";
END
$$;
