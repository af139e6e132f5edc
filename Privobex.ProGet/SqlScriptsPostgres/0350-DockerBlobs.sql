-- Container registry blobs (DockerFeed, the /v2/ blob endpoints): resumable uploads, the blob
-- records of a feed (or of the common blob storage, a null Feed_Id), downloads and layer scans.

-- An upload is one row from its start to its completion; each chunk records the bytes received so
-- far, the storage's resume data and the partial SHA-256 state.
CREATE OR REPLACE PROCEDURE "DockerBlobs_StartUpload"("FeedIdOrNullIfUsingCommonBlobStorage" integer, "Upload_Id" text)
LANGUAGE sql
AS $$
    INSERT INTO "DockerBlobUploads" ("BytesReceived_Count", "Feed_Id", "LatestChunkReceived_Date", "Upload_Id")
    VALUES (0, "DockerBlobs_StartUpload"."FeedIdOrNullIfUsingCommonBlobStorage", now(), "DockerBlobs_StartUpload"."Upload_Id");
$$;

CREATE OR REPLACE PROCEDURE "DockerBlobs_RecordChunkUpload"("FeedIdOrNullIfUsingCommonBlobStorage" integer, "Upload_Id" text, "BytesWritten" bigint, "Additional_Data" bytea, "HashState" bytea)
LANGUAGE sql
AS $$
    UPDATE "DockerBlobUploads" U
       SET "BytesReceived_Count" = "DockerBlobs_RecordChunkUpload"."BytesWritten",
           "AdditionalData_Bytes" = "DockerBlobs_RecordChunkUpload"."Additional_Data",
           "HashState_Bytes" = "DockerBlobs_RecordChunkUpload"."HashState",
           "LatestChunkReceived_Date" = now()
     WHERE U."Upload_Id" = "DockerBlobs_RecordChunkUpload"."Upload_Id";
$$;

-- Uploads of one feed, or one upload by id; both null gives every upload.
CREATE OR REPLACE FUNCTION "DockerBlobs_GetUploads"("Feed_Id" integer DEFAULT NULL, "Upload_Id" text DEFAULT NULL)
RETURNS SETOF "DockerBlobUploads"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerBlobUploads" U
     WHERE ("DockerBlobs_GetUploads"."Feed_Id" IS NULL OR U."Feed_Id" = "DockerBlobs_GetUploads"."Feed_Id")
       AND ("DockerBlobs_GetUploads"."Upload_Id" IS NULL OR U."Upload_Id" = "DockerBlobs_GetUploads"."Upload_Id")
     ORDER BY U."DockerBlobUpload_Id";
$$;

-- A completed (or abandoned) upload leaves no row.
CREATE OR REPLACE PROCEDURE "DockerBlobs_CompleteUpload"("FeedIdOrNullIfUsingCommonBlobStorage" integer, "Upload_Id" text)
LANGUAGE sql
AS $$
    DELETE FROM "DockerBlobUploads" U WHERE U."Upload_Id" = "DockerBlobs_CompleteUpload"."Upload_Id";
$$;

-- One row per digest and storage (feed, or null for the common storage). A blob stored again keeps
-- its id and counts; a null media type keeps the one known, and a blob once pushed (not cached)
-- stays so. The id comes back in DockerBlob_Id.
CREATE OR REPLACE PROCEDURE "DockerBlobs_CreateOrUpdateBlob"("FeedIdOrNullIfUsingCommonBlobStorage" integer, "Blob_Digest" text, "BytesReceived_Count" bigint, "Media_Type" text,
    "Cached_Indicator" boolean DEFAULT NULL, INOUT "DockerBlob_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "DockerBlobs" B
       SET "Blob_Size" = "DockerBlobs_CreateOrUpdateBlob"."BytesReceived_Count",
           "MediaType_Name" = coalesce("DockerBlobs_CreateOrUpdateBlob"."Media_Type", B."MediaType_Name"),
           "Cached_Indicator" = B."Cached_Indicator" AND coalesce("DockerBlobs_CreateOrUpdateBlob"."Cached_Indicator", false)
     WHERE B."Blob_Digest" = "DockerBlobs_CreateOrUpdateBlob"."Blob_Digest"
       AND B."Feed_Id" IS NOT DISTINCT FROM "DockerBlobs_CreateOrUpdateBlob"."FeedIdOrNullIfUsingCommonBlobStorage"
    RETURNING B."DockerBlob_Id" INTO "DockerBlobs_CreateOrUpdateBlob"."DockerBlob_Id";

    IF NOT FOUND THEN
        INSERT INTO "DockerBlobs" ("Blob_Digest", "Blob_Size", "Cached_Indicator", "Download_Count", "Feed_Id", "MediaType_Name")
        VALUES ("DockerBlobs_CreateOrUpdateBlob"."Blob_Digest", "DockerBlobs_CreateOrUpdateBlob"."BytesReceived_Count",
                coalesce("DockerBlobs_CreateOrUpdateBlob"."Cached_Indicator", false), 0,
                "DockerBlobs_CreateOrUpdateBlob"."FeedIdOrNullIfUsingCommonBlobStorage", "DockerBlobs_CreateOrUpdateBlob"."Media_Type")
        RETURNING "DockerBlobs"."DockerBlob_Id" INTO "DockerBlobs_CreateOrUpdateBlob"."DockerBlob_Id";
    END IF;
END
$$;

-- The blob of a digest wherever it is stored (a feed or the common storage).
CREATE OR REPLACE FUNCTION "DockerBlobs_GetBlob"("DockerBlob_Digest" text)
RETURNS SETOF "DockerBlobs"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerBlobs" B
     WHERE B."Blob_Digest" = "DockerBlobs_GetBlob"."DockerBlob_Digest"
     ORDER BY B."DockerBlob_Id"
     LIMIT 1;
$$;

CREATE OR REPLACE FUNCTION "DockerBlobs_GetBlobFromId"("Blob_Id" integer)
RETURNS SETOF "DockerBlobs"
LANGUAGE sql
AS $$
    SELECT * FROM "DockerBlobs" B WHERE B."DockerBlob_Id" = "DockerBlobs_GetBlobFromId"."Blob_Id";
$$;

-- The blobs of a feed (a null feed: of every storage), all or of one digest.
CREATE OR REPLACE FUNCTION "DockerBlobs_GetBlobs"("Feed_Id" integer, "Blob_Digest" text DEFAULT NULL)
RETURNS SETOF "DockerBlobs"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerBlobs" B
     WHERE ("DockerBlobs_GetBlobs"."Feed_Id" IS NULL OR B."Feed_Id" = "DockerBlobs_GetBlobs"."Feed_Id")
       AND ("DockerBlobs_GetBlobs"."Blob_Digest" IS NULL OR B."Blob_Digest" = "DockerBlobs_GetBlobs"."Blob_Digest")
     ORDER BY B."DockerBlob_Id";
$$;

-- A download through a feed counts on the feed's blob or on the common storage's.
CREATE OR REPLACE PROCEDURE "DockerBlobs_IncrementDownloadCount"("Feed_Id" integer, "Blob_Digest" text)
LANGUAGE sql
AS $$
    UPDATE "DockerBlobs" B
       SET "Download_Count" = B."Download_Count" + 1,
           "LastRequested_Date" = now()
     WHERE B."Blob_Digest" = "DockerBlobs_IncrementDownloadCount"."Blob_Digest"
       AND (B."Feed_Id" = "DockerBlobs_IncrementDownloadCount"."Feed_Id" OR B."Feed_Id" IS NULL);
$$;

-- The blob of one storage (a null feed: the common storage), with its scan data.
CREATE OR REPLACE PROCEDURE "DockerBlobs_DeleteBlob"("Feed_Id" integer, "Blob_Digest" text)
LANGUAGE sql
AS $$
    DELETE FROM "DockerBlobInfos" I
     USING "DockerBlobs" B
     WHERE I."DockerBlob_Id" = B."DockerBlob_Id"
       AND B."Blob_Digest" = "DockerBlobs_DeleteBlob"."Blob_Digest"
       AND B."Feed_Id" IS NOT DISTINCT FROM "DockerBlobs_DeleteBlob"."Feed_Id";
    DELETE FROM "DockerBlobPackages" P
     USING "DockerBlobs" B
     WHERE P."DockerBlob_Id" = B."DockerBlob_Id"
       AND B."Blob_Digest" = "DockerBlobs_DeleteBlob"."Blob_Digest"
       AND B."Feed_Id" IS NOT DISTINCT FROM "DockerBlobs_DeleteBlob"."Feed_Id";
    DELETE FROM "DockerBlobs" B
     WHERE B."Blob_Digest" = "DockerBlobs_DeleteBlob"."Blob_Digest"
       AND B."Feed_Id" IS NOT DISTINCT FROM "DockerBlobs_DeleteBlob"."Feed_Id";
$$;

-- A layer scan: its result (null when the layer held no package database) and the package
-- versions found (PackageEntries: DatabasePath_Text, PackageVersion_Id) replace the earlier ones.
CREATE OR REPLACE PROCEDURE "DockerBlobs_RecordScanData"("DockerBlob_Id" integer, "BlobInfo_Configuration" text, "PackageEntries" jsonb)
LANGUAGE sql
AS $$
    UPDATE "DockerBlobs" B SET "LastScan_Date" = now() WHERE B."DockerBlob_Id" = "DockerBlobs_RecordScanData"."DockerBlob_Id";

    DELETE FROM "DockerBlobInfos" I WHERE I."DockerBlob_Id" = "DockerBlobs_RecordScanData"."DockerBlob_Id";
    INSERT INTO "DockerBlobInfos" ("BlobInfo_Configuration", "DockerBlob_Id")
    SELECT "DockerBlobs_RecordScanData"."BlobInfo_Configuration", "DockerBlobs_RecordScanData"."DockerBlob_Id"
     WHERE "DockerBlobs_RecordScanData"."BlobInfo_Configuration" IS NOT NULL;

    DELETE FROM "DockerBlobPackages" P WHERE P."DockerBlob_Id" = "DockerBlobs_RecordScanData"."DockerBlob_Id";
    INSERT INTO "DockerBlobPackages" ("DatabasePath_Text", "DockerBlob_Id", "PackageVersion_Id")
    SELECT DISTINCT ON (R."PackageVersion_Id") R."DatabasePath_Text", "DockerBlobs_RecordScanData"."DockerBlob_Id", R."PackageVersion_Id"
      FROM jsonb_to_recordset(coalesce("DockerBlobs_RecordScanData"."PackageEntries", '[]'::jsonb)) AS R("DatabasePath_Text" text, "PackageVersion_Id" integer);
$$;
