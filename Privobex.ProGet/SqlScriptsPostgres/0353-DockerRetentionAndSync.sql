-- Container images for retention rules and the feed's size (DockerFeed as IRetentionFeed), caching
-- (a cached image made local), edge-node statistics and feed replication (FeedSyncHandler).

-- The images of a feed with their size and when last used (downloaded, else published).
CREATE OR REPLACE FUNCTION "DockerImages_GetRetentionDataImages"("Feed_Id" integer)
RETURNS TABLE ("Cached_Indicator" boolean, "DockerImage_Id" integer, "DockerRepository_Id" integer, "Download_Count" bigint, "Feed_Id" integer, "Image_Digest" text,
    "Image_Size" bigint, "LastUsed_Date" timestamptz, "ManifestJson_Bytes" bytea, "Published_Date" timestamptz, "Repository_Name" text)
LANGUAGE sql
AS $$
    SELECT I."Cached_Indicator", I."DockerImage_Id", I."DockerRepository_Id", I."Download_Count", I."Feed_Id", I."Image_Digest",
           I."DockerImage_Size", coalesce(I."LastDownload_Date", I."Published_Date"), I."ManifestJson_Bytes", I."Published_Date", I."Repository_Name"
      FROM "DockerImages_Extended" I
     WHERE I."Feed_Id" = "DockerImages_GetRetentionDataImages"."Feed_Id"
     ORDER BY I."DockerImage_Id";
$$;

-- The tags of a feed, each marked when a Helm chart names it.
CREATE OR REPLACE FUNCTION "DockerImages_GetRetentionDataTags"("Feed_Id" integer)
RETURNS TABLE ("Created_Date" timestamptz, "DockerImage_Id" integer, "DockerRepository_Id" integer, "Feed_Id" integer, "ReferencedByHelmChart_Indicator" boolean, "Tag_Name" text)
LANGUAGE sql
AS $$
    SELECT T."Created_Date", T."DockerImage_Id", T."DockerRepository_Id", R."Feed_Id",
           EXISTS (SELECT 1 FROM "HelmChartDockerImages23" H WHERE H."DockerRepository_Id" = T."DockerRepository_Id" AND H."Tag_Name" = T."Tag_Name"),
           T."Tag_Name"
      FROM "DockerRepositoryTags" T
           INNER JOIN "DockerRepositories" R ON R."DockerRepository_Id" = T."DockerRepository_Id"
     WHERE R."Feed_Id" = "DockerImages_GetRetentionDataTags"."Feed_Id"
     ORDER BY T."DockerImage_Id", T."Tag_Name";
$$;

-- A cached image (and its layer blobs) becomes local.
CREATE OR REPLACE PROCEDURE "DockerImages_PullCached"("DockerImage_Id" integer)
LANGUAGE sql
AS $$
    UPDATE "DockerImages" I SET "Cached_Indicator" = false WHERE I."DockerImage_Id" = "DockerImages_PullCached"."DockerImage_Id";
    UPDATE "DockerBlobs" B
       SET "Cached_Indicator" = false
      FROM "DockerImageLayers" L
     WHERE L."DockerBlob_Id" = B."DockerBlob_Id"
       AND L."DockerImage_Id" = "DockerImages_PullCached"."DockerImage_Id";
$$;

CREATE OR REPLACE PROCEDURE "DockerImages_SetPublishedDate"("Feed_Id" integer, "Repository_Name" text, "Image_Digest" text, "Published_Date" timestamptz)
LANGUAGE sql
AS $$
    UPDATE "DockerImages" I
       SET "Published_Date" = "DockerImages_SetPublishedDate"."Published_Date"
      FROM "DockerRepositories" R
     WHERE R."DockerRepository_Id" = I."DockerRepository_Id"
       AND R."Feed_Id" = "DockerImages_SetPublishedDate"."Feed_Id"
       AND lower(R."Repository_Name") = lower("DockerImages_SetPublishedDate"."Repository_Name")
       AND I."Image_Digest" = "DockerImages_SetPublishedDate"."Image_Digest";
$$;

-- A replicated tag: points the tag of a repository at the image of that digest (nothing when the
-- image is not there).
CREATE OR REPLACE PROCEDURE "DockerImages_CreateOrUpdateTag"("Feed_Id" integer, "Repository_Name" text, "Tag_Name" text, "Image_Digest" text, "Comments_Text" text, "Created_Date" timestamptz)
LANGUAGE sql
AS $$
    INSERT INTO "DockerRepositoryTags" ("Comments_Text", "Created_Date", "DockerImage_Id", "DockerRepository_Id", "Tag_Name")
    SELECT "DockerImages_CreateOrUpdateTag"."Comments_Text", coalesce("DockerImages_CreateOrUpdateTag"."Created_Date", now()), I."DockerImage_Id", I."DockerRepository_Id", "DockerImages_CreateOrUpdateTag"."Tag_Name"
      FROM "DockerImages" I
           INNER JOIN "DockerRepositories" R ON R."DockerRepository_Id" = I."DockerRepository_Id"
     WHERE R."Feed_Id" = "DockerImages_CreateOrUpdateTag"."Feed_Id"
       AND lower(R."Repository_Name") = lower("DockerImages_CreateOrUpdateTag"."Repository_Name")
       AND I."Image_Digest" = "DockerImages_CreateOrUpdateTag"."Image_Digest"
    ON CONFLICT ("DockerRepository_Id", "Tag_Name") DO UPDATE
       SET "DockerImage_Id" = EXCLUDED."DockerImage_Id",
           "Comments_Text" = EXCLUDED."Comments_Text",
           "Created_Date" = EXCLUDED."Created_Date";
$$;

-- The images of a feed whose download statistics an edge node publishes.
CREATE OR REPLACE FUNCTION "DockerImages_GetEdgeNodeData"("Feed_Id" integer)
RETURNS SETOF "DockerImages"
LANGUAGE sql
AS $$
    SELECT I.*
      FROM "DockerImages" I
           INNER JOIN "DockerRepositories" R ON R."DockerRepository_Id" = I."DockerRepository_Id"
     WHERE R."Feed_Id" = "DockerImages_GetEdgeNodeData"."Feed_Id"
     ORDER BY I."DockerImage_Id";
$$;

-- Four result sets for replicating a feed: its repositories, images, tags, and the blobs of its
-- storage.
CREATE OR REPLACE FUNCTION "DockerImages_GetFeedSyncData"("Feed_Id" integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    repositories refcursor;
    images refcursor;
    tags refcursor;
    blobs refcursor;
BEGIN
    OPEN repositories FOR SELECT * FROM "DockerRepositories" R WHERE R."Feed_Id" = "DockerImages_GetFeedSyncData"."Feed_Id" ORDER BY R."DockerRepository_Id";
    RETURN NEXT repositories;

    OPEN images FOR
    SELECT I.* FROM "DockerImages" I INNER JOIN "DockerRepositories" R ON R."DockerRepository_Id" = I."DockerRepository_Id"
     WHERE R."Feed_Id" = "DockerImages_GetFeedSyncData"."Feed_Id" ORDER BY I."DockerImage_Id";
    RETURN NEXT images;

    OPEN tags FOR
    SELECT T.* FROM "DockerRepositoryTags" T INNER JOIN "DockerRepositories" R ON R."DockerRepository_Id" = T."DockerRepository_Id"
     WHERE R."Feed_Id" = "DockerImages_GetFeedSyncData"."Feed_Id" ORDER BY T."DockerRepository_Id", T."Tag_Name";
    RETURN NEXT tags;

    OPEN blobs FOR SELECT * FROM "DockerBlobs" B WHERE B."Feed_Id" = "DockerImages_GetFeedSyncData"."Feed_Id" ORDER BY B."DockerBlob_Id";
    RETURN NEXT blobs;
END
$$;
