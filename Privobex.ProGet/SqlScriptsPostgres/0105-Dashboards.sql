-- The home page's dashboard and the feed list (RootPage, ListFeedsPage, FeedCache): each feed with
-- its counts, sizes and health, and the packages published last (Data/Tables.cs DashboardFeeds and
-- DashboardPackages_Latest). Docker feeds count repositories as packages and images as versions.

CREATE OR REPLACE VIEW "DashboardFeeds" AS
SELECT F."Active_Indicator",
       S."Cache_Size",
       coalesce(H."ErrorsDetected_Indicator", false) AS "ErrorsDetected_Indicator",
       F."Feed_Id",
       F."Feed_Name",
       S."Feed_Size",
       F."FeedConfiguration_Xml",
       F."FeedType_Name",
       coalesce(P.package_count, D.package_count, 0)::integer AS "Package_Count",
       coalesce(P.download_count, D.download_count, 0)::bigint AS "Package_Download_Count",
       coalesce(P.version_count, D.version_count, 0)::integer AS "Version_Count",
       coalesce(H."WarningsDetected_Indicator", false) AS "WarningsDetected_Indicator"
  FROM "Feeds" F
       LEFT JOIN "FeedStorageStats" S
              ON S."Feed_Id" = F."Feed_Id"
       LEFT JOIN "FeedHealthReports" H
              ON H."Feed_Id" = F."Feed_Id"
       LEFT JOIN (SELECT FPV."Feed_Id",
                         count(DISTINCT V."PackageName_Id") AS package_count,
                         count(*) AS version_count,
                         sum(FPV."Download_Count") AS download_count
                    FROM "FeedPackageVersions" FPV
                         INNER JOIN "PackageVersionIds" V
                                 ON V."PackageVersion_Id" = FPV."PackageVersion_Id"
                   GROUP BY FPV."Feed_Id") P
              ON P."Feed_Id" = F."Feed_Id"
       LEFT JOIN (SELECT R."Feed_Id",
                         count(DISTINCT R."DockerRepository_Id") AS package_count,
                         count(I."DockerImage_Id") AS version_count,
                         sum(I."Download_Count") AS download_count
                    FROM "DockerRepositories" R
                         LEFT JOIN "DockerImages" I
                                ON I."DockerRepository_Id" = R."DockerRepository_Id"
                   GROUP BY R."Feed_Id") D
              ON D."Feed_Id" = F."Feed_Id";

-- Two result sets: the feeds (inactive ones only when IncludeInactive_Indicator is set), then the
-- Package_Count package versions and Docker tags published last in those feeds, newest first.
CREATE OR REPLACE FUNCTION "Dashboards_GetDashboardInfo"("Package_Count" integer DEFAULT NULL, "IncludeInactive_Indicator" boolean DEFAULT NULL)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    feeds refcursor;
    latest refcursor;
BEGIN
    OPEN feeds FOR
        SELECT *
          FROM "DashboardFeeds" DF
         WHERE DF."Active_Indicator" OR coalesce("Dashboards_GetDashboardInfo"."IncludeInactive_Indicator", false)
         ORDER BY DF."Feed_Name";
    RETURN NEXT feeds;

    OPEN latest FOR
        SELECT F."Feed_Id", F."Feed_Name", F."FeedType_Name", L."Group_Id", L."Package_Id", L."Published_Date", L."Version_Text"
          FROM (SELECT FPV."Feed_Id", FPV."PackageGroup_Name" AS "Group_Id", FPV."Package_Name" AS "Package_Id", FPV."Published_Date",
                       FPV."Package_Version" AS "Version_Text"
                  FROM "FeedPackageVersions_Extended" FPV
                UNION ALL
                SELECT R."Feed_Id", NULL, R."Repository_Name", coalesce(T."Created_Date", I."Published_Date"), T."Tag_Name"
                  FROM "DockerRepositoryTags" T
                       INNER JOIN "DockerImages" I
                               ON I."DockerImage_Id" = T."DockerImage_Id"
                       INNER JOIN "DockerRepositories" R
                               ON R."DockerRepository_Id" = T."DockerRepository_Id") L
               INNER JOIN "Feeds" F
                       ON F."Feed_Id" = L."Feed_Id"
         WHERE F."Active_Indicator" OR coalesce("Dashboards_GetDashboardInfo"."IncludeInactive_Indicator", false)
         ORDER BY L."Published_Date" DESC
         LIMIT greatest(coalesce("Dashboards_GetDashboardInfo"."Package_Count", 0), 0);
    RETURN NEXT latest;
END
$$;

-- The active feeds for the disk-usage chart; a Docker feed that keeps its blobs in the common blob
-- storage also counts the common blobs its images are made of.
CREATE OR REPLACE FUNCTION "DashboardFeeds_GetWithCombinedBlobStorage"()
RETURNS SETOF "DashboardFeeds"
LANGUAGE sql
AS $$
    SELECT DF."Active_Indicator", DF."Cache_Size", DF."ErrorsDetected_Indicator", DF."Feed_Id", DF."Feed_Name",
           (coalesce(DF."Feed_Size", 0) + coalesce(C.common_size, 0))::bigint,
           DF."FeedConfiguration_Xml", DF."FeedType_Name", DF."Package_Count", DF."Package_Download_Count", DF."Version_Count",
           DF."WarningsDetected_Indicator"
      FROM "DashboardFeeds" DF
           LEFT JOIN (SELECT U."Feed_Id", sum(B."Blob_Size") AS common_size
                        FROM (SELECT DISTINCT R."Feed_Id", L."DockerBlob_Id"
                                FROM "DockerRepositories" R
                                     INNER JOIN "DockerImages" I
                                             ON I."DockerRepository_Id" = R."DockerRepository_Id"
                                     INNER JOIN "DockerImageLayers" L
                                             ON L."DockerImage_Id" = I."DockerImage_Id") U
                             INNER JOIN "DockerBlobs" B
                                     ON B."DockerBlob_Id" = U."DockerBlob_Id"
                                    AND B."Feed_Id" IS NULL
                       GROUP BY U."Feed_Id") C
                  ON C."Feed_Id" = DF."Feed_Id"
     WHERE DF."Active_Indicator"
     ORDER BY DF."Feed_Name";
$$;
