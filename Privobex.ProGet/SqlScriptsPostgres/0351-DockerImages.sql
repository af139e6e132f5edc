-- Container repositories, images (manifests) and tags (DockerFeed, the /v2/ manifest and tag
-- endpoints, the containers pages and /api/containers). Repository names match without regard to
-- case, tags and digests exactly.

-- An image with its repository and feed, its size (config blob and layers), the distro its layer
-- scans found (the topmost scanned layer's), and the Helm charts that name one of its tags.
CREATE OR REPLACE VIEW "DockerImages_Extended" AS
SELECT (SELECT BI."BlobInfo_Configuration"
          FROM "DockerImageLayers" L
               INNER JOIN "DockerBlobInfos" BI ON BI."DockerBlob_Id" = L."DockerBlob_Id"
         WHERE L."DockerImage_Id" = I."DockerImage_Id"
         ORDER BY L."Layer_Sequence" DESC
         LIMIT 1) AS "BlobInfo_Configuration",
       I."Cached_Indicator",
       I."Canonical_Tag_Name",
       CB."Blob_Digest" AS "ContainerConfigBlob_Digest",
       I."ContainerConfigBlob_Id",
       I."DockerImage_Id",
       (coalesce(CB."Blob_Size", 0) + coalesce((SELECT sum(B."Blob_Size")
                                                  FROM "DockerImageLayers" L
                                                       INNER JOIN "DockerBlobs" B ON B."DockerBlob_Id" = L."DockerBlob_Id"
                                                 WHERE L."DockerImage_Id" = I."DockerImage_Id"), 0))::bigint AS "DockerImage_Size",
       NULL::integer AS "DockerImage_Vulnerability_Count",
       I."DockerRepository_Id",
       I."Download_Count",
       R."Feed_Id",
       (SELECT count(*)
          FROM "HelmChartDockerImages23" H
               INNER JOIN "DockerRepositoryTags" T ON T."DockerRepository_Id" = H."DockerRepository_Id" AND T."Tag_Name" = H."Tag_Name"
         WHERE T."DockerImage_Id" = I."DockerImage_Id")::integer AS "HelmChartCount",
       I."Image_Digest",
       I."ImageType_Code",
       I."LastDownload_Date",
       (SELECT max(B."LastScan_Date")
          FROM "DockerImageLayers" L
               INNER JOIN "DockerBlobs" B ON B."DockerBlob_Id" = L."DockerBlob_Id"
         WHERE L."DockerImage_Id" = I."DockerImage_Id") AS "LastScan_Date",
       I."ManifestJson_Bytes",
       I."Published_Date",
       R."Repository_Name"
  FROM "DockerImages" I
       INNER JOIN "DockerRepositories" R ON R."DockerRepository_Id" = I."DockerRepository_Id"
       LEFT JOIN "DockerBlobs" CB ON CB."DockerBlob_Id" = I."ContainerConfigBlob_Id";

-- A repository with the count, downloads and cached state of its images, and its latest image
-- (the last published) with the tag shown for it (its canonical tag, else its last tag by name).
CREATE OR REPLACE VIEW "DockerRepositories_Extended" AS
SELECT S."Cached_Indicator",
       R."DockerRepository_Id",
       S."Download_Count",
       R."Feed_Id",
       R."FullDescription_Text",
       (SELECT count(*) FROM "HelmChartDockerImages23" H WHERE H."DockerRepository_Id" = R."DockerRepository_Id")::integer AS "HelmChartCount",
       S."Image_Count",
       LI."Canonical_Tag_Name" AS "Latest_Canonical_Tag_Name",
       LI."DockerImage_Id" AS "Latest_DockerImage_Id",
       LI."Published_Date" AS "Latest_Published_Date",
       coalesce(LI."Canonical_Tag_Name", (SELECT max(T."Tag_Name") FROM "DockerRepositoryTags" T WHERE T."DockerImage_Id" = LI."DockerImage_Id")) AS "Latest_Tag_Name",
       R."Modified_Date",
       R."Repository_Name",
       R."RepositoryIcon_Url",
       R."ShortDescription_Text",
       S."Updated_Date"
  FROM "DockerRepositories" R
       LEFT JOIN LATERAL (SELECT bool_and(I."Cached_Indicator") AS "Cached_Indicator",
                                 sum(I."Download_Count")::integer AS "Download_Count",
                                 count(*)::integer AS "Image_Count",
                                 max(I."Published_Date") AS "Updated_Date"
                            FROM "DockerImages" I
                           WHERE I."DockerRepository_Id" = R."DockerRepository_Id") S ON true
       LEFT JOIN LATERAL (SELECT I.*
                            FROM "DockerImages" I
                           WHERE I."DockerRepository_Id" = R."DockerRepository_Id"
                           ORDER BY I."Published_Date" DESC, I."DockerImage_Id" DESC
                           LIMIT 1) LI ON true;

-- A tag with its image, repository and feed.
CREATE OR REPLACE VIEW "DockerRepositoryTags_Extended" AS
SELECT F."Active_Indicator",
       I."Cached_Indicator",
       I."Canonical_Tag_Name",
       T."Comments_Text",
       T."Created_Date",
       T."CreatedBy_User_Name",
       T."DockerImage_Id",
       I."DockerImage_Size",
       I."DockerImage_Vulnerability_Count",
       T."DockerRepository_Id",
       I."Download_Count",
       F."Feed_Description",
       I."Feed_Id",
       F."Feed_Name",
       F."FeedType_Name",
       (SELECT count(*) FROM "HelmChartDockerImages23" H WHERE H."DockerRepository_Id" = T."DockerRepository_Id" AND H."Tag_Name" = T."Tag_Name")::integer AS "HelmChartCount",
       I."Image_Digest",
       I."Published_Date",
       I."Repository_Name",
       T."Tag_Name"
  FROM "DockerRepositoryTags" T
       INNER JOIN "DockerImages_Extended" I ON I."DockerImage_Id" = T."DockerImage_Id"
       INNER JOIN "Feeds" F ON F."Feed_Id" = I."Feed_Id";

-- The id of the repository of a feed by name; a missing one is created.
CREATE OR REPLACE FUNCTION "DockerImages_EnsureRepository"("Feed_Id" integer, "Repository_Name" text)
RETURNS integer
LANGUAGE plpgsql
AS $$
DECLARE
    id integer;
BEGIN
    SELECT R."DockerRepository_Id" INTO id
      FROM "DockerRepositories" R
     WHERE R."Feed_Id" = "DockerImages_EnsureRepository"."Feed_Id"
       AND lower(R."Repository_Name") = lower("DockerImages_EnsureRepository"."Repository_Name")
     ORDER BY R."DockerRepository_Id"
     LIMIT 1;

    IF id IS NULL THEN
        INSERT INTO "DockerRepositories" ("Feed_Id", "Modified_Date", "Repository_Name")
        VALUES ("DockerImages_EnsureRepository"."Feed_Id", now(), "DockerImages_EnsureRepository"."Repository_Name")
        RETURNING "DockerRepositories"."DockerRepository_Id" INTO id;
    END IF;

    RETURN id;
END
$$;

-- Stores a manifest as an image of a repository (created when new), tagging it when Tag is given.
-- An image already stored (same repository and digest) keeps its id, counts and date, takes the new
-- manifest bytes, and is no longer cached once pushed. The id comes back in DockerImage_Id.
CREATE OR REPLACE PROCEDURE "DockerImages_CreateImage"("Feed_Id" integer DEFAULT NULL, "Repository_Name" text DEFAULT NULL, "Tag" text DEFAULT NULL, "Manifest_Digest" text DEFAULT NULL,
    "ManifestJson_Bytes" bytea DEFAULT NULL, "Cached_Indicator" boolean DEFAULT NULL, "ContainerConfigBlob_Id" integer DEFAULT NULL, "Download_Count" integer DEFAULT NULL,
    "Published_Date" timestamptz DEFAULT NULL, "CanonicalTag_Name" text DEFAULT NULL, INOUT "DockerImage_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    repository_id integer := "DockerImages_EnsureRepository"("DockerImages_CreateImage"."Feed_Id", "DockerImages_CreateImage"."Repository_Name");
BEGIN
    UPDATE "DockerImages" I
       SET "ManifestJson_Bytes" = "DockerImages_CreateImage"."ManifestJson_Bytes",
           "Cached_Indicator" = I."Cached_Indicator" AND coalesce("DockerImages_CreateImage"."Cached_Indicator", false),
           "ContainerConfigBlob_Id" = coalesce("DockerImages_CreateImage"."ContainerConfigBlob_Id", I."ContainerConfigBlob_Id"),
           "Canonical_Tag_Name" = coalesce("DockerImages_CreateImage"."CanonicalTag_Name", I."Canonical_Tag_Name")
     WHERE I."DockerRepository_Id" = repository_id
       AND I."Image_Digest" = "DockerImages_CreateImage"."Manifest_Digest"
    RETURNING I."DockerImage_Id" INTO "DockerImages_CreateImage"."DockerImage_Id";

    IF NOT FOUND THEN
        INSERT INTO "DockerImages" ("Cached_Indicator", "Canonical_Tag_Name", "ContainerConfigBlob_Id", "DockerRepository_Id", "Download_Count", "Image_Digest", "ManifestJson_Bytes", "Published_Date")
        VALUES (coalesce("DockerImages_CreateImage"."Cached_Indicator", false), "DockerImages_CreateImage"."CanonicalTag_Name", "DockerImages_CreateImage"."ContainerConfigBlob_Id",
                repository_id, coalesce("DockerImages_CreateImage"."Download_Count", 0), "DockerImages_CreateImage"."Manifest_Digest", "DockerImages_CreateImage"."ManifestJson_Bytes",
                coalesce("DockerImages_CreateImage"."Published_Date", now()))
        RETURNING "DockerImages"."DockerImage_Id" INTO "DockerImages_CreateImage"."DockerImage_Id";
    END IF;

    IF "DockerImages_CreateImage"."Tag" IS NOT NULL THEN
        INSERT INTO "DockerRepositoryTags" ("Created_Date", "DockerImage_Id", "DockerRepository_Id", "Tag_Name")
        VALUES (now(), "DockerImages_CreateImage"."DockerImage_Id", repository_id, "DockerImages_CreateImage"."Tag")
        ON CONFLICT ("DockerRepository_Id", "Tag_Name") DO UPDATE
           SET "DockerImage_Id" = EXCLUDED."DockerImage_Id",
               "Created_Date" = EXCLUDED."Created_Date"
         WHERE "DockerRepositoryTags"."DockerImage_Id" <> EXCLUDED."DockerImage_Id";
    END IF;

    UPDATE "DockerRepositories" R SET "Modified_Date" = now() WHERE R."DockerRepository_Id" = repository_id;
END
$$;

-- The layer and config data of an image, from its manifest: the type (I an image, L an index),
-- the config blob and the layers (digests and media types as matching comma lists) linked to the
-- blobs stored (in the image's feed, or in the common storage); blobs with no media type take the
-- manifest's.
CREATE OR REPLACE PROCEDURE "DockerImages_SetData"("Image_Id" integer, "LayerDigests_Csv" text, "LayerMediaTypes_Csv" text, "UseCommonBlobStorage" boolean,
    "Config_Digest" text, "ConfigMediaType_Name" text, "ImageType_Code" text)
LANGUAGE plpgsql
AS $$
DECLARE
    storage_feed_id integer;
BEGIN
    SELECT CASE WHEN "DockerImages_SetData"."UseCommonBlobStorage" THEN NULL ELSE R."Feed_Id" END INTO storage_feed_id
      FROM "DockerImages" I
           INNER JOIN "DockerRepositories" R ON R."DockerRepository_Id" = I."DockerRepository_Id"
     WHERE I."DockerImage_Id" = "DockerImages_SetData"."Image_Id";

    UPDATE "DockerBlobs" B
       SET "MediaType_Name" = "DockerImages_SetData"."ConfigMediaType_Name"
     WHERE B."Blob_Digest" = "DockerImages_SetData"."Config_Digest"
       AND B."Feed_Id" IS NOT DISTINCT FROM storage_feed_id
       AND B."MediaType_Name" IS NULL;

    UPDATE "DockerImages" I
       SET "ImageType_Code" = "DockerImages_SetData"."ImageType_Code",
           "ContainerConfigBlob_Id" = (SELECT min(B."DockerBlob_Id") FROM "DockerBlobs" B
                                        WHERE B."Blob_Digest" = "DockerImages_SetData"."Config_Digest"
                                          AND B."Feed_Id" IS NOT DISTINCT FROM storage_feed_id)
     WHERE I."DockerImage_Id" = "DockerImages_SetData"."Image_Id";

    DELETE FROM "DockerImageLayers" L WHERE L."DockerImage_Id" = "DockerImages_SetData"."Image_Id";

    UPDATE "DockerBlobs" B
       SET "MediaType_Name" = nullif(M.media_type, '')
      FROM unnest(string_to_array(nullif("DockerImages_SetData"."LayerDigests_Csv", ''), ','),
                  string_to_array(nullif("DockerImages_SetData"."LayerMediaTypes_Csv", ''), ',')) AS M(digest, media_type)
     WHERE B."Blob_Digest" = M.digest
       AND B."Feed_Id" IS NOT DISTINCT FROM storage_feed_id
       AND B."MediaType_Name" IS NULL;

    INSERT INTO "DockerImageLayers" ("DockerBlob_Id", "DockerImage_Id", "Layer_Sequence")
    SELECT (SELECT min(B."DockerBlob_Id") FROM "DockerBlobs" B WHERE B."Blob_Digest" = D.digest AND B."Feed_Id" IS NOT DISTINCT FROM storage_feed_id),
           "DockerImages_SetData"."Image_Id", D.sequence::integer
      FROM unnest(string_to_array(nullif("DockerImages_SetData"."LayerDigests_Csv", ''), ',')) WITH ORDINALITY AS D(digest, sequence)
     WHERE EXISTS (SELECT 1 FROM "DockerBlobs" B WHERE B."Blob_Digest" = D.digest AND B."Feed_Id" IS NOT DISTINCT FROM storage_feed_id);
END
$$;

-- An image of a repository by digest or by one of its tags.
CREATE OR REPLACE FUNCTION "DockerImages_GetImage"("Feed_Id" integer, "Repository_Name" text, "Image_Digest" text)
RETURNS SETOF "DockerImages_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerImages_Extended" I
     WHERE I."Feed_Id" = "DockerImages_GetImage"."Feed_Id"
       AND lower(I."Repository_Name") = lower("DockerImages_GetImage"."Repository_Name")
       AND (I."Image_Digest" = "DockerImages_GetImage"."Image_Digest"
            OR EXISTS (SELECT 1 FROM "DockerRepositoryTags" T
                        WHERE T."DockerImage_Id" = I."DockerImage_Id" AND T."Tag_Name" = "DockerImages_GetImage"."Image_Digest"))
     ORDER BY (I."Image_Digest" = "DockerImages_GetImage"."Image_Digest") DESC
     LIMIT 1;
$$;

CREATE OR REPLACE FUNCTION "DockerImages_GetImageById"("DockerImage_Id" integer)
RETURNS SETOF "DockerImages_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "DockerImages_Extended" I WHERE I."DockerImage_Id" = "DockerImages_GetImageById"."DockerImage_Id";
$$;

-- The images of a feed (every repository) with a digest.
CREATE OR REPLACE FUNCTION "DockerImages_GetImageFromDigest"("Feed_Id" integer, "Image_Digest" text)
RETURNS SETOF "DockerImages_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerImages_Extended" I
     WHERE I."Feed_Id" = "DockerImages_GetImageFromDigest"."Feed_Id"
       AND I."Image_Digest" = "DockerImages_GetImageFromDigest"."Image_Digest"
     ORDER BY I."DockerImage_Id";
$$;

-- The images of a feed (a null feed: of every feed), of one repository and of one digest when given.
CREATE OR REPLACE FUNCTION "DockerImages_GetImages"("Feed_Id" integer, "Repository_Name" text DEFAULT NULL, "Image_Digest" text DEFAULT NULL)
RETURNS SETOF "DockerImages_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerImages_Extended" I
     WHERE ("DockerImages_GetImages"."Feed_Id" IS NULL OR I."Feed_Id" = "DockerImages_GetImages"."Feed_Id")
       AND ("DockerImages_GetImages"."Repository_Name" IS NULL OR lower(I."Repository_Name") = lower("DockerImages_GetImages"."Repository_Name"))
       AND ("DockerImages_GetImages"."Image_Digest" IS NULL OR I."Image_Digest" = "DockerImages_GetImages"."Image_Digest")
     ORDER BY I."Repository_Name", I."Published_Date" DESC, I."DockerImage_Id" DESC;
$$;

-- The layers of an image in order, with their blobs.
CREATE OR REPLACE FUNCTION "DockerImages_GetImageLayers"("DockerImage_Id" integer)
RETURNS TABLE ("Blob_Digest" text, "Blob_Size" bigint, "Cached_Indicator" boolean, "DockerBlob_Id" integer, "DockerImage_Id" integer, "DockerRepository_Id" integer,
    "Download_Count" integer, "Feed_Id" integer, "LastRequested_Date" timestamptz, "Layer_Sequence" integer, "MediaType_Name" text, "Repository_Name" text)
LANGUAGE sql
AS $$
    SELECT B."Blob_Digest", B."Blob_Size", B."Cached_Indicator", B."DockerBlob_Id", L."DockerImage_Id", R."DockerRepository_Id",
           B."Download_Count", R."Feed_Id", B."LastRequested_Date", L."Layer_Sequence", B."MediaType_Name", R."Repository_Name"
      FROM "DockerImageLayers" L
           INNER JOIN "DockerBlobs" B ON B."DockerBlob_Id" = L."DockerBlob_Id"
           INNER JOIN "DockerImages" I ON I."DockerImage_Id" = L."DockerImage_Id"
           INNER JOIN "DockerRepositories" R ON R."DockerRepository_Id" = I."DockerRepository_Id"
     WHERE L."DockerImage_Id" = "DockerImages_GetImageLayers"."DockerImage_Id"
     ORDER BY L."Layer_Sequence";
$$;

-- An image leaves with its tags and layer links; its blobs stay until garbage collection.
CREATE OR REPLACE PROCEDURE "DockerImages_DeleteImage"("Feed_Id" integer, "Repository_Name" text, "DockerImage_Digest" text)
LANGUAGE plpgsql
AS $$
DECLARE
    ids integer[];
BEGIN
    SELECT array_agg(I."DockerImage_Id") INTO ids
      FROM "DockerImages" I
           INNER JOIN "DockerRepositories" R ON R."DockerRepository_Id" = I."DockerRepository_Id"
     WHERE R."Feed_Id" = "DockerImages_DeleteImage"."Feed_Id"
       AND lower(R."Repository_Name") = lower("DockerImages_DeleteImage"."Repository_Name")
       AND I."Image_Digest" = "DockerImages_DeleteImage"."DockerImage_Digest";

    DELETE FROM "DockerRepositoryTags" T WHERE T."DockerImage_Id" = ANY (ids);
    DELETE FROM "DockerImageLayers" L WHERE L."DockerImage_Id" = ANY (ids);
    DELETE FROM "DockerImageAnalyses" A WHERE A."DockerImage_Id" = ANY (ids);
    DELETE FROM "EdgeNodeDockerImageStats" S WHERE S."DockerImage_Id" = ANY (ids);
    DELETE FROM "DockerImages" I WHERE I."DockerImage_Id" = ANY (ids);
END
$$;

-- The repositories of a feed (a null feed: of every feed) whose name holds Repository_Name.
CREATE OR REPLACE FUNCTION "DockerImages_GetRepositories"("Feed_Id" integer DEFAULT NULL, "Repository_Name" text DEFAULT NULL)
RETURNS SETOF "DockerRepositories_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerRepositories_Extended" R
     WHERE ("DockerImages_GetRepositories"."Feed_Id" IS NULL OR R."Feed_Id" = "DockerImages_GetRepositories"."Feed_Id")
       AND ("DockerImages_GetRepositories"."Repository_Name" IS NULL
            OR strpos(lower(R."Repository_Name"), lower("DockerImages_GetRepositories"."Repository_Name")) > 0)
     ORDER BY R."Feed_Id", R."Repository_Name";
$$;

CREATE OR REPLACE FUNCTION "DockerImages_GetRepository"("Repository_Id" integer)
RETURNS SETOF "DockerRepositories_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "DockerRepositories_Extended" R WHERE R."DockerRepository_Id" = "DockerImages_GetRepository"."Repository_Id";
$$;

CREATE OR REPLACE FUNCTION "DockerImages_GetRepositoryByName"("Feed_Id" integer, "Repository_Name" text)
RETURNS SETOF "DockerRepositories_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerRepositories_Extended" R
     WHERE R."Feed_Id" = "DockerImages_GetRepositoryByName"."Feed_Id"
       AND lower(R."Repository_Name") = lower("DockerImages_GetRepositoryByName"."Repository_Name")
     ORDER BY R."DockerRepository_Id"
     LIMIT 1;
$$;

-- Creates the repository of a feed (a null DockerRepository_Id and no repository of that name) or
-- changes its descriptions and icon.
CREATE OR REPLACE PROCEDURE "DockerImages_CreateOrUpdateRepository"("Feed_Id" integer, "Repository_Name" text DEFAULT NULL, "RepositoryIcon_Url" text DEFAULT NULL,
    "ShortDescription_Text" text DEFAULT NULL, "FullDescription_Text" text DEFAULT NULL, "Modified_Date" timestamptz DEFAULT NULL, "DockerRepository_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    id integer := coalesce("DockerImages_CreateOrUpdateRepository"."DockerRepository_Id",
                           "DockerImages_EnsureRepository"("DockerImages_CreateOrUpdateRepository"."Feed_Id", "DockerImages_CreateOrUpdateRepository"."Repository_Name"));
BEGIN
    UPDATE "DockerRepositories" R
       SET "RepositoryIcon_Url" = "DockerImages_CreateOrUpdateRepository"."RepositoryIcon_Url",
           "ShortDescription_Text" = "DockerImages_CreateOrUpdateRepository"."ShortDescription_Text",
           "FullDescription_Text" = "DockerImages_CreateOrUpdateRepository"."FullDescription_Text",
           "Modified_Date" = coalesce("DockerImages_CreateOrUpdateRepository"."Modified_Date", now())
     WHERE R."DockerRepository_Id" = id;
END
$$;

-- A repository leaves with its images' tags and layer links and its images.
CREATE OR REPLACE PROCEDURE "DockerImages_DeleteRepository"("DockerRepository_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "DockerRepositoryTags" T WHERE T."DockerRepository_Id" = "DockerImages_DeleteRepository"."DockerRepository_Id";
    DELETE FROM "DockerImageLayers" L USING "DockerImages" I
     WHERE L."DockerImage_Id" = I."DockerImage_Id" AND I."DockerRepository_Id" = "DockerImages_DeleteRepository"."DockerRepository_Id";
    DELETE FROM "DockerImageAnalyses" A USING "DockerImages" I
     WHERE A."DockerImage_Id" = I."DockerImage_Id" AND I."DockerRepository_Id" = "DockerImages_DeleteRepository"."DockerRepository_Id";
    DELETE FROM "DockerImages" I WHERE I."DockerRepository_Id" = "DockerImages_DeleteRepository"."DockerRepository_Id";
    DELETE FROM "DockerRepositories" R WHERE R."DockerRepository_Id" = "DockerImages_DeleteRepository"."DockerRepository_Id";
$$;

-- The tags of a repository (a null repository: of every repository of the feed).
CREATE OR REPLACE FUNCTION "DockerImages_GetTags"("Feed_Id" integer, "Repository_Name" text)
RETURNS SETOF "DockerRepositoryTags_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerRepositoryTags_Extended" T
     WHERE T."Feed_Id" = "DockerImages_GetTags"."Feed_Id"
       AND ("DockerImages_GetTags"."Repository_Name" IS NULL OR lower(T."Repository_Name") = lower("DockerImages_GetTags"."Repository_Name"))
     ORDER BY T."Repository_Name", T."Tag_Name";
$$;

CREATE OR REPLACE FUNCTION "DockerImages_GetTag"("Feed_Id" integer, "Repository_Name" text, "Tag_Name" text)
RETURNS SETOF "DockerRepositoryTags_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerRepositoryTags_Extended" T
     WHERE T."Feed_Id" = "DockerImages_GetTag"."Feed_Id"
       AND lower(T."Repository_Name") = lower("DockerImages_GetTag"."Repository_Name")
       AND T."Tag_Name" = "DockerImages_GetTag"."Tag_Name";
$$;

CREATE OR REPLACE FUNCTION "DockerImages_GetTagsForImage"("DockerImage_Id" integer)
RETURNS SETOF "DockerRepositoryTags_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "DockerRepositoryTags_Extended" T WHERE T."DockerImage_Id" = "DockerImages_GetTagsForImage"."DockerImage_Id" ORDER BY T."Tag_Name";
$$;

-- A new tag of an image (a tag of that name already in the repository is an error).
CREATE OR REPLACE PROCEDURE "DockerImages_CreateTag"("DockerImage_Id" integer, "Tag_Name" text, "Comments_Text" text)
LANGUAGE sql
AS $$
    INSERT INTO "DockerRepositoryTags" ("Comments_Text", "Created_Date", "DockerImage_Id", "DockerRepository_Id", "Tag_Name")
    SELECT "DockerImages_CreateTag"."Comments_Text", now(), I."DockerImage_Id", I."DockerRepository_Id", "DockerImages_CreateTag"."Tag_Name"
      FROM "DockerImages" I
     WHERE I."DockerImage_Id" = "DockerImages_CreateTag"."DockerImage_Id";
$$;

-- Points a tag of a repository at an image, creating the tag when new.
CREATE OR REPLACE PROCEDURE "DockerImages_SetTag"("DockerRepository_Id" integer, "DockerImage_Id" integer, "Tag_Name" text, "Comments_Text" text, "CreatedBy_User_Name" text DEFAULT NULL)
LANGUAGE sql
AS $$
    INSERT INTO "DockerRepositoryTags" ("Comments_Text", "Created_Date", "CreatedBy_User_Name", "DockerImage_Id", "DockerRepository_Id", "Tag_Name")
    VALUES ("DockerImages_SetTag"."Comments_Text", now(), "DockerImages_SetTag"."CreatedBy_User_Name", "DockerImages_SetTag"."DockerImage_Id",
            "DockerImages_SetTag"."DockerRepository_Id", "DockerImages_SetTag"."Tag_Name")
    ON CONFLICT ("DockerRepository_Id", "Tag_Name") DO UPDATE
       SET "DockerImage_Id" = EXCLUDED."DockerImage_Id",
           "Comments_Text" = EXCLUDED."Comments_Text",
           "Created_Date" = EXCLUDED."Created_Date",
           "CreatedBy_User_Name" = EXCLUDED."CreatedBy_User_Name";
$$;

CREATE OR REPLACE PROCEDURE "DockerImages_DeleteTag"("Feed_Id" integer, "Repository_Name" text, "Tag_Name" text)
LANGUAGE sql
AS $$
    DELETE FROM "DockerRepositoryTags" T
     USING "DockerRepositories" R
     WHERE T."DockerRepository_Id" = R."DockerRepository_Id"
       AND R."Feed_Id" = "DockerImages_DeleteTag"."Feed_Id"
       AND lower(R."Repository_Name") = lower("DockerImages_DeleteTag"."Repository_Name")
       AND T."Tag_Name" = "DockerImages_DeleteTag"."Tag_Name";
$$;

CREATE OR REPLACE PROCEDURE "DockerImages_SetCanonicalTag"("DockerImage_Id" integer, "Tag_Name" text)
LANGUAGE sql
AS $$
    UPDATE "DockerImages" I SET "Canonical_Tag_Name" = "DockerImages_SetCanonicalTag"."Tag_Name" WHERE I."DockerImage_Id" = "DockerImages_SetCanonicalTag"."DockerImage_Id";
$$;

CREATE OR REPLACE PROCEDURE "DockerImages_IncrementDownloadCount"("Feed_Id" integer, "Repository_Name" text, "Image_Digest" text)
LANGUAGE sql
AS $$
    UPDATE "DockerImages" I
       SET "Download_Count" = I."Download_Count" + 1,
           "LastDownload_Date" = now()
      FROM "DockerRepositories" R
     WHERE R."DockerRepository_Id" = I."DockerRepository_Id"
       AND R."Feed_Id" = "DockerImages_IncrementDownloadCount"."Feed_Id"
       AND lower(R."Repository_Name") = lower("DockerImages_IncrementDownloadCount"."Repository_Name")
       AND I."Image_Digest" = "DockerImages_IncrementDownloadCount"."Image_Digest";
$$;

-- The tagged images of the feeds of Feed_Ids_Csv (the containers page): local, cached or (a null
-- Cached_Indicator) both, whose repository name holds Search_Text; ordered by OrderBy_Name
-- (Repository, ImageSize, Date, Downloads; else the newest first), one page of them.
CREATE OR REPLACE FUNCTION "DockerImages_GetLocalImages"("Feed_Ids_Csv" text, "Search_Text" text, "Cached_Indicator" boolean, "OrderBy_Name" text,
    "Descending_Indicator" boolean, "Skip_Count" integer, "Take_Count" integer)
RETURNS SETOF "DockerRepositoryTags_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DockerRepositoryTags_Extended" T
     WHERE T."Feed_Id" = ANY (string_to_array(nullif("DockerImages_GetLocalImages"."Feed_Ids_Csv", ''), ',')::integer[])
       AND ("DockerImages_GetLocalImages"."Search_Text" IS NULL OR strpos(lower(T."Repository_Name"), lower("DockerImages_GetLocalImages"."Search_Text")) > 0)
       AND ("DockerImages_GetLocalImages"."Cached_Indicator" IS NULL OR T."Cached_Indicator" = "DockerImages_GetLocalImages"."Cached_Indicator")
     ORDER BY CASE WHEN coalesce("DockerImages_GetLocalImages"."Descending_Indicator", false) THEN NULL
                   WHEN "DockerImages_GetLocalImages"."OrderBy_Name" = 'Repository' THEN T."Repository_Name" || ':' || T."Tag_Name" END,
              CASE WHEN coalesce("DockerImages_GetLocalImages"."Descending_Indicator", false)
                    AND "DockerImages_GetLocalImages"."OrderBy_Name" = 'Repository' THEN T."Repository_Name" || ':' || T."Tag_Name" END DESC,
              CASE WHEN coalesce("DockerImages_GetLocalImages"."Descending_Indicator", false) THEN NULL
                   WHEN "DockerImages_GetLocalImages"."OrderBy_Name" = 'ImageSize' THEN T."DockerImage_Size"
                   WHEN "DockerImages_GetLocalImages"."OrderBy_Name" = 'Downloads' THEN T."Download_Count" END,
              CASE WHEN coalesce("DockerImages_GetLocalImages"."Descending_Indicator", false) THEN
                   CASE "DockerImages_GetLocalImages"."OrderBy_Name" WHEN 'ImageSize' THEN T."DockerImage_Size" WHEN 'Downloads' THEN T."Download_Count" END END DESC,
              CASE WHEN "DockerImages_GetLocalImages"."OrderBy_Name" = 'Date' AND NOT coalesce("DockerImages_GetLocalImages"."Descending_Indicator", false) THEN T."Published_Date" END,
              T."Published_Date" DESC, T."Repository_Name", T."Tag_Name"
    OFFSET coalesce("DockerImages_GetLocalImages"."Skip_Count", 0)
     LIMIT "DockerImages_GetLocalImages"."Take_Count";
$$;

-- The images whose layers are the first layers of an image (its potential base images), with the
-- number of layers they share.
CREATE OR REPLACE FUNCTION "DockerImages_GetBaseImagesOf"("DockerImage_Id" integer)
RETURNS TABLE ("Base_DockerImage_Id" integer, "Base_Feed_Id" integer, "Base_Image_Digest" text, "Base_Repository_Name" text,
    "DockerImage_Id" integer, "Image_Digest" text, "Max_LayerMatch_Sequence" integer, "Repository_Name" text)
LANGUAGE sql
AS $$
    SELECT I."DockerImage_Id", I."Feed_Id", I."Image_Digest", I."Repository_Name", X."DockerImage_Id", X."Image_Digest", M."Max_LayerMatch_Sequence", X."Repository_Name"
      FROM "DockerImages_Extended" X
           CROSS JOIN LATERAL (SELECT L."DockerImage_Id", max(L."Layer_Sequence") AS "Max_LayerMatch_Sequence"
                                 FROM "DockerImageLayers" L
                                      INNER JOIN "DockerBlobs" B ON B."DockerBlob_Id" = L."DockerBlob_Id"
                                      LEFT JOIN ("DockerImageLayers" XL INNER JOIN "DockerBlobs" XB ON XB."DockerBlob_Id" = XL."DockerBlob_Id")
                                             ON XL."DockerImage_Id" = X."DockerImage_Id" AND XL."Layer_Sequence" = L."Layer_Sequence"
                                WHERE L."DockerImage_Id" <> X."DockerImage_Id"
                                GROUP BY L."DockerImage_Id"
                               HAVING bool_and(XB."Blob_Digest" IS NOT DISTINCT FROM B."Blob_Digest")
                                  AND count(*) < (SELECT count(*) FROM "DockerImageLayers" C WHERE C."DockerImage_Id" = X."DockerImage_Id")) M
           INNER JOIN "DockerImages_Extended" I ON I."DockerImage_Id" = M."DockerImage_Id"
     WHERE X."DockerImage_Id" = "DockerImages_GetBaseImagesOf"."DockerImage_Id";
$$;

-- Two result sets: the potential base images of an image, then their tags.
CREATE OR REPLACE FUNCTION "DockerImages_GetPotentialBaseImages"("DockerImage_Id" integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    bases refcursor;
    tags refcursor;
BEGIN
    OPEN bases FOR
    SELECT * FROM "DockerImages_GetBaseImagesOf"("DockerImages_GetPotentialBaseImages"."DockerImage_Id") B ORDER BY B."Max_LayerMatch_Sequence" DESC, B."Base_DockerImage_Id";
    RETURN NEXT bases;

    OPEN tags FOR
    SELECT T.*
      FROM "DockerRepositoryTags_Extended" T
     WHERE T."DockerImage_Id" IN (SELECT B."Base_DockerImage_Id" FROM "DockerImages_GetBaseImagesOf"("DockerImages_GetPotentialBaseImages"."DockerImage_Id") B)
     ORDER BY T."DockerImage_Id", T."Tag_Name";
    RETURN NEXT tags;
END
$$;

-- The package versions the layer scans of an image found.
CREATE OR REPLACE FUNCTION "DockerImages_GetImagePackages"("Image_Id" integer)
RETURNS TABLE ("DatabasePath_Text" text, "DockerImage_Id" integer, "Package_Name" text, "Package_Version" text, "PackageGroup_Name" text, "PackageName_Id" integer,
    "PackageType_Name" text, "PackageVersion_Id" integer, "Qualifier_Text" text, "Vulnerability_Count" integer)
LANGUAGE sql
AS $$
    SELECT DISTINCT ON (P."PackageVersion_Id")
           P."DatabasePath_Text", L."DockerImage_Id", N."Package_Name", V."Package_Version", N."PackageGroup_Name", N."PackageName_Id",
           N."PackageType_Name", V."PackageVersion_Id", V."Qualifier_Text", NULL::integer
      FROM "DockerImageLayers" L
           INNER JOIN "DockerBlobPackages" P ON P."DockerBlob_Id" = L."DockerBlob_Id"
           INNER JOIN "PackageVersionIds" V ON V."PackageVersion_Id" = P."PackageVersion_Id"
           INNER JOIN "PackageNameIds" N ON N."PackageName_Id" = V."PackageName_Id"
     WHERE L."DockerImage_Id" = "DockerImages_GetImagePackages"."Image_Id"
     ORDER BY P."PackageVersion_Id", L."Layer_Sequence" DESC;
$$;
