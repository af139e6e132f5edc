-- The container images a Helm chart's values name (RebuildHelmChartMetadataExecution): one row per
-- image and chart version, with the container feed and repository when the image is on this server.

CREATE OR REPLACE VIEW "HelmChartDockerImages" AS
SELECT H."Chart_Feed_Id",
       N."Package_Name" AS "Chart_Name",
       V."Package_Version" AS "Chart_Version_Text",
       H."Chart_PackageVersion_Id",
       H."DockerFeed_Id",
       H."DockerRepository_Id",
       H."HelmChartDockerImages_Id",
       H."Repository_Name",
       H."Tag_Name"
  FROM "HelmChartDockerImages23" H
       INNER JOIN "PackageVersionIds" V ON V."PackageVersion_Id" = H."Chart_PackageVersion_Id"
       INNER JOIN "PackageNameIds" N ON N."PackageName_Id" = V."PackageName_Id";

-- A chart version (Feed_Id, PUrl_Id) names an image; a null tag is kept as an empty one.
CREATE OR REPLACE PROCEDURE "HelmChartDockerImages_CreateImage"("Repository_Name" text, "Tag_Name" text, "DockerFeed_Id" integer, "DockerRepository_Id" integer, "Feed_Id" integer, "PUrl_Id" integer)
LANGUAGE sql
AS $$
    INSERT INTO "HelmChartDockerImages23" ("Chart_Feed_Id", "Chart_PackageVersion_Id", "DockerFeed_Id", "DockerRepository_Id", "Repository_Name", "Tag_Name")
    VALUES ("HelmChartDockerImages_CreateImage"."Feed_Id", "HelmChartDockerImages_CreateImage"."PUrl_Id", "HelmChartDockerImages_CreateImage"."DockerFeed_Id",
            "HelmChartDockerImages_CreateImage"."DockerRepository_Id", "HelmChartDockerImages_CreateImage"."Repository_Name", coalesce("HelmChartDockerImages_CreateImage"."Tag_Name", ''));
$$;

CREATE OR REPLACE PROCEDURE "HelmChartDockerImages_DeleteImage"("HelmChartDockerImages_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "HelmChartDockerImages23" H WHERE H."HelmChartDockerImages_Id" = "HelmChartDockerImages_DeleteImage"."HelmChartDockerImages_Id";
$$;

-- The images of one chart version.
CREATE OR REPLACE FUNCTION "HelmChartDockerImages_GetImages"("Feed_Id" integer, "PUrl_Id" integer)
RETURNS SETOF "HelmChartDockerImages"
LANGUAGE sql
AS $$
    SELECT *
      FROM "HelmChartDockerImages" H
     WHERE H."Chart_Feed_Id" = "HelmChartDockerImages_GetImages"."Feed_Id"
       AND H."Chart_PackageVersion_Id" = "HelmChartDockerImages_GetImages"."PUrl_Id"
     ORDER BY H."HelmChartDockerImages_Id";
$$;

-- The charts that name a tag of a repository of a container feed.
CREATE OR REPLACE FUNCTION "HelmChartDockerImages_GetImagesByTag"("Feed_Id" integer, "Repository_Name" text, "Tag_Name" text)
RETURNS SETOF "HelmChartDockerImages"
LANGUAGE sql
AS $$
    SELECT *
      FROM "HelmChartDockerImages" H
     WHERE H."DockerFeed_Id" = "HelmChartDockerImages_GetImagesByTag"."Feed_Id"
       AND lower(H."Repository_Name") = lower("HelmChartDockerImages_GetImagesByTag"."Repository_Name")
       AND H."Tag_Name" = "HelmChartDockerImages_GetImagesByTag"."Tag_Name"
     ORDER BY H."HelmChartDockerImages_Id";
$$;
