-- Records around the packages of the feeds: the local package list (/packages), deletion records
-- for replication (DeletedPackages keeps names as UTF-8 bytes for the feeds that are not package
-- feeds, DeletedPackages23 keeps version ids for package feeds), deployments, promotions,
-- package licenses, install instructions, the per-name summary (FeedPackages), chunked (multipart)
-- uploads of asset feeds and feed usage instructions.

-- Removes the version from the feed (the name's FeedPackages row goes with its last version) and
-- records the deleted version for replication.
CREATE OR REPLACE PROCEDURE "FeedPackageVersions_DeletePackageVersion"("Feed_Id" integer, "PackageVersion_Id" integer)
LANGUAGE plpgsql
AS $$
DECLARE
    name_id integer;
BEGIN
    SELECT V."PackageName_Id" INTO name_id
      FROM "PackageVersionIds" V
     WHERE V."PackageVersion_Id" = "FeedPackageVersions_DeletePackageVersion"."PackageVersion_Id";

    IF EXISTS (SELECT 1 FROM "FeedPackageVersions" T
                WHERE T."Feed_Id" = "FeedPackageVersions_DeletePackageVersion"."Feed_Id" AND T."PackageVersion_Id" = "FeedPackageVersions_DeletePackageVersion"."PackageVersion_Id") THEN
        INSERT INTO "DeletedPackages23" ("DeletedOn_Date", "Feed_Id", "PackageVersion_Id")
        VALUES (now(), "FeedPackageVersions_DeletePackageVersion"."Feed_Id", "FeedPackageVersions_DeletePackageVersion"."PackageVersion_Id");
    END IF;

    -- The event log (0670), unless the version was cached from a connector.
    IF EXISTS (SELECT 1 FROM "FeedPackageVersions" T
                WHERE T."Feed_Id" = "FeedPackageVersions_DeletePackageVersion"."Feed_Id" AND T."PackageVersion_Id" = "FeedPackageVersions_DeletePackageVersion"."PackageVersion_Id" AND NOT T."Cached_Indicator") THEN
        CALL "EventOccurrences_RecordPackageEvent"('PKGDEL', "FeedPackageVersions_DeletePackageVersion"."Feed_Id", "FeedPackageVersions_DeletePackageVersion"."PackageVersion_Id", NULL);
    END IF;

    DELETE FROM "FeedPackageVersionAnalyses" T
     WHERE T."Feed_Id" = "FeedPackageVersions_DeletePackageVersion"."Feed_Id" AND T."PackageVersion_Id" = "FeedPackageVersions_DeletePackageVersion"."PackageVersion_Id";
    DELETE FROM "FeedPackageVersionStats" T
     WHERE T."Feed_Id" = "FeedPackageVersions_DeletePackageVersion"."Feed_Id" AND T."PackageVersion_Id" = "FeedPackageVersions_DeletePackageVersion"."PackageVersion_Id";
    DELETE FROM "FeedPackageVersions" T
     WHERE T."Feed_Id" = "FeedPackageVersions_DeletePackageVersion"."Feed_Id" AND T."PackageVersion_Id" = "FeedPackageVersions_DeletePackageVersion"."PackageVersion_Id";

    DELETE FROM "FeedPackages" FP
     WHERE FP."Feed_Id" = "FeedPackageVersions_DeletePackageVersion"."Feed_Id"
       AND FP."PackageName_Id" = name_id
       AND NOT EXISTS (SELECT 1
                         FROM "FeedPackageVersions" FPV
                              INNER JOIN "PackageVersionIds" V
                                      ON V."PackageVersion_Id" = FPV."PackageVersion_Id"
                        WHERE FPV."Feed_Id" = FP."Feed_Id"
                          AND V."PackageName_Id" = FP."PackageName_Id");

    UPDATE "Feeds" F SET "LastPackageUpdate_Date" = now() WHERE F."Feed_Id" = "FeedPackageVersions_DeletePackageVersion"."Feed_Id";
END
$$;

-- The package versions of the feeds in FeedIds_Csv (ids separated by commas), one page of them
-- (Skip_Count, Take_Count): names containing PackgeIdSearch_Text, only cached (Y) or only local
-- (N) ones, only those without a license (NoLicense_Indicator Y). OrderBy_Name is Package, Date
-- (the default) or Downloads.
CREATE OR REPLACE FUNCTION "Packages_GetPackages"("FeedIds_Csv" text, "PackgeIdSearch_Text" text DEFAULT NULL, "Cached_Indicator" boolean DEFAULT NULL,
    "NoLicense_Indicator" boolean DEFAULT NULL, "OrderBy_Name" text DEFAULT NULL, "OrderByDesc_Indicator" boolean DEFAULT NULL, "Skip_Count" integer DEFAULT NULL,
    "Take_Count" integer DEFAULT NULL)
RETURNS SETOF "FeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT P.*
      FROM "FeedPackageVersions_Extended" P
     WHERE P."Feed_Id"::text = ANY (SELECT trim(S.id) FROM unnest(string_to_array(coalesce("Packages_GetPackages"."FeedIds_Csv", ''), ',')) AS S(id))
       AND (nullif("Packages_GetPackages"."PackgeIdSearch_Text", '') IS NULL
            OR strpos(lower(concat_ws('/', P."PackageGroup_Name", P."Package_Name")), lower("Packages_GetPackages"."PackgeIdSearch_Text")) > 0)
       AND ("Packages_GetPackages"."Cached_Indicator" IS NULL OR P."Cached_Indicator" = "Packages_GetPackages"."Cached_Indicator")
       AND (NOT coalesce("Packages_GetPackages"."NoLicense_Indicator", false)
            OR NOT EXISTS (SELECT 1 FROM "PackageLicenses23" L WHERE L."PackageVersion_Id" = P."PackageVersion_Id"))
     ORDER BY CASE WHEN NOT coalesce("Packages_GetPackages"."OrderByDesc_Indicator", false) THEN
                   CASE lower("Packages_GetPackages"."OrderBy_Name") WHEN 'package' THEN lower(concat_ws('/', P."PackageGroup_Name", P."Package_Name")) END END,
              CASE WHEN coalesce("Packages_GetPackages"."OrderByDesc_Indicator", false) THEN
                   CASE lower("Packages_GetPackages"."OrderBy_Name") WHEN 'package' THEN lower(concat_ws('/', P."PackageGroup_Name", P."Package_Name")) END END DESC,
              CASE WHEN NOT coalesce("Packages_GetPackages"."OrderByDesc_Indicator", false) THEN
                   CASE lower("Packages_GetPackages"."OrderBy_Name") WHEN 'downloads' THEN P."Download_Count" END END,
              CASE WHEN coalesce("Packages_GetPackages"."OrderByDesc_Indicator", false) THEN
                   CASE lower("Packages_GetPackages"."OrderBy_Name") WHEN 'downloads' THEN P."Download_Count" END END DESC,
              CASE WHEN NOT coalesce("Packages_GetPackages"."OrderByDesc_Indicator", false) AND lower("Packages_GetPackages"."OrderBy_Name") IN ('date', 'package', 'downloads')
                   THEN P."Published_Date" END,
              P."Published_Date" DESC,
              P."PackageVersion_Id" DESC
    OFFSET coalesce("Packages_GetPackages"."Skip_Count", 0)
     LIMIT "Packages_GetPackages"."Take_Count";
$$;

-- The deletion records of a feed that is not a package feed, optionally only those since
-- Since_Date.
CREATE OR REPLACE FUNCTION "Packages_GetDeletedPackages"("Feed_Id" integer, "Since_Date" timestamptz DEFAULT NULL)
RETURNS SETOF "DeletedPackages"
LANGUAGE sql
AS $$
    SELECT *
      FROM "DeletedPackages" D
     WHERE D."Feed_Id" = "Packages_GetDeletedPackages"."Feed_Id"
       AND ("Packages_GetDeletedPackages"."Since_Date" IS NULL OR D."DeletedOn_Date" >= "Packages_GetDeletedPackages"."Since_Date")
     ORDER BY D."DeletedOn_Date";
$$;

-- The deleted versions of a package feed, as replication lists them (a version deleted and
-- added again since is left out).
CREATE OR REPLACE FUNCTION "Packages_GetDeletedPackages23"("Feed_Id" integer)
RETURNS TABLE ("MD5" bytea, "SHA1" bytea, "SHA256" bytea, "SHA512" bytea, "Feed_Id" integer, "File_Type" text, "Group_Name" text, "Package_Hash" bytea,
               "Package_Name" text, "Updated_Date" timestamptz, "Version_Text" text)
LANGUAGE sql
AS $$
    SELECT NULL::bytea, NULL::bytea, NULL::bytea, NULL::bytea, D."Feed_Id", coalesce(V."Qualifier_Text", ''), coalesce(N."PackageGroup_Name", ''), NULL::bytea,
           N."Package_Name", max(D."DeletedOn_Date"), V."Package_Version"
      FROM "DeletedPackages23" D
           INNER JOIN "PackageVersionIds" V
                   ON V."PackageVersion_Id" = D."PackageVersion_Id"
           INNER JOIN "PackageNameIds" N
                   ON N."PackageName_Id" = V."PackageName_Id"
     WHERE D."Feed_Id" = "Packages_GetDeletedPackages23"."Feed_Id"
       AND NOT EXISTS (SELECT 1 FROM "FeedPackageVersions" FPV WHERE FPV."Feed_Id" = D."Feed_Id" AND FPV."PackageVersion_Id" = D."PackageVersion_Id")
     GROUP BY D."Feed_Id", V."PackageVersion_Id", N."PackageName_Id"
     ORDER BY max(D."DeletedOn_Date");
$$;

-- The number of deletion records of the feed (in DeletedPackages when UseOldTable_Indicator is
-- Y, else DeletedPackages23), in Delete_Count.
CREATE OR REPLACE PROCEDURE "Packages_GetDeletedPackageCount"("Feed_Id" integer, "UseOldTable_Indicator" boolean, INOUT "Delete_Count" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF coalesce("Packages_GetDeletedPackageCount"."UseOldTable_Indicator", false) THEN
        SELECT count(*) INTO "Packages_GetDeletedPackageCount"."Delete_Count" FROM "DeletedPackages" D WHERE D."Feed_Id" = "Packages_GetDeletedPackageCount"."Feed_Id";
    ELSE
        SELECT count(*) INTO "Packages_GetDeletedPackageCount"."Delete_Count" FROM "DeletedPackages23" D WHERE D."Feed_Id" = "Packages_GetDeletedPackageCount"."Feed_Id";
    END IF;
END
$$;

-- Drops the deletion records made before Before_Date (all when it is null), from the table
-- UseOldTable_Indicator names.
CREATE OR REPLACE PROCEDURE "Packages_PurgeDeleteRecords"("Feed_Id" integer, "Before_Date" timestamptz, "UseOldTable_Indicator" boolean)
LANGUAGE plpgsql
AS $$
BEGIN
    IF coalesce("Packages_PurgeDeleteRecords"."UseOldTable_Indicator", false) THEN
        DELETE FROM "DeletedPackages" D
         WHERE D."Feed_Id" = "Packages_PurgeDeleteRecords"."Feed_Id"
           AND ("Packages_PurgeDeleteRecords"."Before_Date" IS NULL OR D."DeletedOn_Date" < "Packages_PurgeDeleteRecords"."Before_Date");
    ELSE
        DELETE FROM "DeletedPackages23" D
         WHERE D."Feed_Id" = "Packages_PurgeDeleteRecords"."Feed_Id"
           AND ("Packages_PurgeDeleteRecords"."Before_Date" IS NULL OR D."DeletedOn_Date" < "Packages_PurgeDeleteRecords"."Before_Date");
    END IF;
END
$$;

-- A deployment of a package version (/api/package-deployments); the id comes back in
-- PackageDeployment_Id.
CREATE OR REPLACE PROCEDURE "Packages_RecordPackageDeployment"("Feed_Id" integer, "Package_Name" text, "Group_Name" text, "Version_Text" text, "Application_Name" text,
    "Url_Text" text, "DeploymentTarget_Name" text, "Deployment_Date" timestamptz, "DeployedBy_User_Name" text, "Description_Text" text, INOUT "PackageDeployment_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "PackageDeployments" ("Application_Name", "DeployedBy_User_Name", "Deployment_Date", "DeploymentTarget_Name", "Description_Text", "Feed_Id", "Group_Name",
                                      "Package_Name", "Url_Text", "Version_Text")
    VALUES ("Packages_RecordPackageDeployment"."Application_Name", coalesce("Packages_RecordPackageDeployment"."DeployedBy_User_Name", 'Anonymous'),
            coalesce("Packages_RecordPackageDeployment"."Deployment_Date", now()), "Packages_RecordPackageDeployment"."DeploymentTarget_Name",
            "Packages_RecordPackageDeployment"."Description_Text", "Packages_RecordPackageDeployment"."Feed_Id", nullif("Packages_RecordPackageDeployment"."Group_Name", ''),
            "Packages_RecordPackageDeployment"."Package_Name", "Packages_RecordPackageDeployment"."Url_Text", "Packages_RecordPackageDeployment"."Version_Text")
    RETURNING "PackageDeployments"."PackageDeployment_Id" INTO "Packages_RecordPackageDeployment"."PackageDeployment_Id";
END
$$;

-- The deployments of a feed's package (name and group without regard to case), of one version
-- or all; the newest first.
CREATE OR REPLACE FUNCTION "Packages_GetPackageDeployments"("Feed_Id" integer, "Package_Name" text, "Group_Name" text DEFAULT NULL, "Version_Text" text DEFAULT NULL)
RETURNS SETOF "PackageDeployments"
LANGUAGE sql
AS $$
    SELECT *
      FROM "PackageDeployments" D
     WHERE D."Feed_Id" = "Packages_GetPackageDeployments"."Feed_Id"
       AND lower(D."Package_Name") = lower("Packages_GetPackageDeployments"."Package_Name")
       AND lower(D."Group_Name") IS NOT DISTINCT FROM lower(nullif("Packages_GetPackageDeployments"."Group_Name", ''))
       AND ("Packages_GetPackageDeployments"."Version_Text" IS NULL OR D."Version_Text" = "Packages_GetPackageDeployments"."Version_Text")
     ORDER BY D."Deployment_Date" DESC;
$$;

CREATE OR REPLACE VIEW "PackagePromotions_Extended" AS
SELECT P."Comments_Text",
       P."From_Feed_Id",
       FF."Feed_Name" AS "From_Feed_Name",
       FF."FeedType_Name" AS "From_FeedType_Name",
       P."Group_Name",
       P."New_Version_Text",
       P."Package_Name",
       P."PackagePromotion_Id",
       P."Promoted_Date",
       P."PromotedBy_User_Name",
       P."To_Feed_Id",
       TF."Feed_Name" AS "To_Feed_Name",
       P."Version_Text"
  FROM "PackagePromotions" P
       INNER JOIN "Feeds" FF
               ON FF."Feed_Id" = P."From_Feed_Id"
       INNER JOIN "Feeds" TF
               ON TF."Feed_Id" = P."To_Feed_Id";

-- A promotion from one feed to another (by name); the id comes back in PackagePromotion_Id.
CREATE OR REPLACE PROCEDURE "Packages_RecordPackagePromotion"("Package_Name" text, "Version_Text" text, "Group_Name" text, "From_Feed_Name" text, "To_Feed_Name" text,
    "PromotedBy_User_Name" text, "Comments_Text" text, "New_Version_Text" text DEFAULT NULL, INOUT "PackagePromotion_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "PackagePromotions" ("Comments_Text", "From_Feed_Id", "Group_Name", "New_Version_Text", "Package_Name", "Promoted_Date", "PromotedBy_User_Name", "To_Feed_Id", "Version_Text")
    VALUES ("Packages_RecordPackagePromotion"."Comments_Text",
            (SELECT F."Feed_Id" FROM "Feeds" F WHERE lower(F."Feed_Name") = lower("Packages_RecordPackagePromotion"."From_Feed_Name")),
            nullif("Packages_RecordPackagePromotion"."Group_Name", ''), "Packages_RecordPackagePromotion"."New_Version_Text", "Packages_RecordPackagePromotion"."Package_Name", now(),
            coalesce("Packages_RecordPackagePromotion"."PromotedBy_User_Name", 'Anonymous'),
            (SELECT F."Feed_Id" FROM "Feeds" F WHERE lower(F."Feed_Name") = lower("Packages_RecordPackagePromotion"."To_Feed_Name")),
            "Packages_RecordPackagePromotion"."Version_Text")
    RETURNING "PackagePromotions"."PackagePromotion_Id" INTO "Packages_RecordPackagePromotion"."PackagePromotion_Id";

    -- The event log (0670): the promotion, on the feed it was promoted from.
    INSERT INTO "EventOccurrences" ("Details_Xml", "Event_Code", "Feed_Id", "Occurrence_Date", "User_Name")
    SELECT xmlelement(name "Details", xmlattributes(P."Group_Name" AS "Group", P."Package_Name" AS "Name", P."Version_Text" AS "Version", P."New_Version_Text" AS "NewVersion",
                                                    "Packages_RecordPackagePromotion"."From_Feed_Name" AS "FromFeed", "Packages_RecordPackagePromotion"."To_Feed_Name" AS "ToFeed", P."Comments_Text" AS "Comments"))::text,
           'PKGPMT', P."From_Feed_Id", P."Promoted_Date", P."PromotedBy_User_Name"
      FROM "PackagePromotions" P
     WHERE P."PackagePromotion_Id" = "Packages_RecordPackagePromotion"."PackagePromotion_Id";
END
$$;

-- The promotions of a package (name and group without regard to case), filtered by whichever of
-- the feeds and the version are given; the newest first.
CREATE OR REPLACE FUNCTION "Packages_GetPackagePromotions"("Package_Name" text DEFAULT NULL, "Group_Name" text DEFAULT NULL, "From_Feed_Name" text DEFAULT NULL,
    "To_Feed_Name" text DEFAULT NULL, "Version_Text" text DEFAULT NULL)
RETURNS SETOF "PackagePromotions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "PackagePromotions_Extended" P
     WHERE ("Packages_GetPackagePromotions"."Package_Name" IS NULL
            OR (lower(P."Package_Name") = lower("Packages_GetPackagePromotions"."Package_Name")
                AND lower(P."Group_Name") IS NOT DISTINCT FROM lower(nullif("Packages_GetPackagePromotions"."Group_Name", ''))))
       AND ("Packages_GetPackagePromotions"."From_Feed_Name" IS NULL OR lower(P."From_Feed_Name") = lower("Packages_GetPackagePromotions"."From_Feed_Name"))
       AND ("Packages_GetPackagePromotions"."To_Feed_Name" IS NULL OR lower(P."To_Feed_Name") = lower("Packages_GetPackagePromotions"."To_Feed_Name"))
       AND ("Packages_GetPackagePromotions"."Version_Text" IS NULL OR P."Version_Text" = "Packages_GetPackagePromotions"."Version_Text")
     ORDER BY P."Promoted_Date" DESC;
$$;

-- The licenses found for a package version (a JSON array of License_Id) are added to its
-- current ones.
CREATE OR REPLACE PROCEDURE "Packages_RecordPackageLicenses"("PackageVersion_Id" integer, "Licenses_Table" jsonb)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "PackageLicenses23" ("License_Id", "PackageVersion_Id")
    SELECT DISTINCT R."License_Id", "Packages_RecordPackageLicenses"."PackageVersion_Id"
      FROM jsonb_to_recordset(coalesce("Packages_RecordPackageLicenses"."Licenses_Table", '[]'::jsonb)) AS R("License_Id" integer)
     WHERE R."License_Id" IS NOT NULL
    ON CONFLICT ON CONSTRAINT "PK__PackageLicenses23" DO NOTHING;
END
$$;

CREATE OR REPLACE PROCEDURE "Packages_DeletePackageLicense"("PackageVersion_Id" integer, "License_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "PackageLicenses23" L
     WHERE L."PackageVersion_Id" = "Packages_DeletePackageLicense"."PackageVersion_Id"
       AND L."License_Id" = "Packages_DeletePackageLicense"."License_Id";
END
$$;

-- Install instructions shown on the package pages of a feed.

CREATE OR REPLACE FUNCTION "Packages_GetInstallInstructions"("Feed_Id" integer DEFAULT NULL, "PackageInstallInstruction_Id" integer DEFAULT NULL)
RETURNS SETOF "PackageInstallInstructions"
LANGUAGE sql
AS $$
    SELECT *
      FROM "PackageInstallInstructions" I
     WHERE ("Packages_GetInstallInstructions"."Feed_Id" IS NULL OR I."Feed_Id" = "Packages_GetInstallInstructions"."Feed_Id")
       AND ("Packages_GetInstallInstructions"."PackageInstallInstruction_Id" IS NULL OR I."PackageInstallInstruction_Id" = "Packages_GetInstallInstructions"."PackageInstallInstruction_Id")
     ORDER BY I."PackageInstallInstruction_Name";
$$;

-- Changes instruction PackageInstallInstruction_Id, or adds one (its id comes back there).
CREATE OR REPLACE PROCEDURE "Packages_CreateOrUpdateInstallInstructions"("Feed_Id" integer, "PackageInstallInstruction_Name" text, "PackageInstallInstruction_Instructions" text,
    INOUT "PackageInstallInstruction_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Packages_CreateOrUpdateInstallInstructions"."PackageInstallInstruction_Id" IS NOT NULL THEN
        UPDATE "PackageInstallInstructions" I
           SET "PackageInstallInstruction_Name" = "Packages_CreateOrUpdateInstallInstructions"."PackageInstallInstruction_Name",
               "PackageInstallInstruction_Instructions" = "Packages_CreateOrUpdateInstallInstructions"."PackageInstallInstruction_Instructions"
         WHERE I."PackageInstallInstruction_Id" = "Packages_CreateOrUpdateInstallInstructions"."PackageInstallInstruction_Id";
    ELSE
        INSERT INTO "PackageInstallInstructions" ("Feed_Id", "PackageInstallInstruction_Instructions", "PackageInstallInstruction_Name")
        VALUES ("Packages_CreateOrUpdateInstallInstructions"."Feed_Id", "Packages_CreateOrUpdateInstallInstructions"."PackageInstallInstruction_Instructions",
                "Packages_CreateOrUpdateInstallInstructions"."PackageInstallInstruction_Name")
        RETURNING "PackageInstallInstructions"."PackageInstallInstruction_Id" INTO "Packages_CreateOrUpdateInstallInstructions"."PackageInstallInstruction_Id";
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "Packages_DeleteInstallInstruction"("PackageInstallInstruction_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "PackageInstallInstructions" I WHERE I."PackageInstallInstruction_Id" = "Packages_DeleteInstallInstruction"."PackageInstallInstruction_Id";
END
$$;

-- FeedPackages: the latest versions and download totals of each name, as the feed computes them
-- (Value1: a JSON array of PackageName_Id, Latest_Package_Version, LatestStable_Package_Version,
-- Total_Download_Count). A name without a latest version loses its row; with
-- DeleteMissing_Indicator Y so do the names not in the list.
CREATE OR REPLACE PROCEDURE "FeedPackages_UpdatePackageData"("Feed_Id" integer, "Value1" jsonb, "DeleteMissing_Indicator" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    CREATE TEMPORARY TABLE IF NOT EXISTS feed_package_entries ("PackageName_Id" integer, "Latest_Package_Version" text, "LatestStable_Package_Version" text, "Total_Download_Count" bigint) ON COMMIT DROP;
    DELETE FROM feed_package_entries;
    INSERT INTO feed_package_entries
    SELECT R."PackageName_Id", R."Latest_Package_Version", R."LatestStable_Package_Version", coalesce(R."Total_Download_Count", 0)
      FROM jsonb_to_recordset(coalesce("FeedPackages_UpdatePackageData"."Value1", '[]'::jsonb))
           AS R("PackageName_Id" integer, "Latest_Package_Version" text, "LatestStable_Package_Version" text, "Total_Download_Count" bigint);

    IF coalesce("FeedPackages_UpdatePackageData"."DeleteMissing_Indicator", false) THEN
        DELETE FROM "FeedPackages" FP
         WHERE FP."Feed_Id" = "FeedPackages_UpdatePackageData"."Feed_Id"
           AND FP."PackageName_Id" NOT IN (SELECT E."PackageName_Id" FROM feed_package_entries E);
    END IF;

    DELETE FROM "FeedPackages" FP
     WHERE FP."Feed_Id" = "FeedPackages_UpdatePackageData"."Feed_Id"
       AND FP."PackageName_Id" IN (SELECT E."PackageName_Id" FROM feed_package_entries E WHERE E."Latest_Package_Version" IS NULL);

    INSERT INTO "FeedPackages" ("Feed_Id", "Latest_Package_Version", "LatestStable_Package_Version", "PackageName_Id", "Total_Download_Count")
    SELECT "FeedPackages_UpdatePackageData"."Feed_Id", E."Latest_Package_Version", E."LatestStable_Package_Version", E."PackageName_Id", E."Total_Download_Count"
      FROM feed_package_entries E
     WHERE E."Latest_Package_Version" IS NOT NULL
    ON CONFLICT ON CONSTRAINT "PK__FeedPackages"
    DO UPDATE SET "Latest_Package_Version" = EXCLUDED."Latest_Package_Version",
                  "LatestStable_Package_Version" = EXCLUDED."LatestStable_Package_Version",
                  "Total_Download_Count" = EXCLUDED."Total_Download_Count";

    DROP TABLE feed_package_entries;
END
$$;

-- The names the feed has a FeedPackages row for but no version of.
CREATE OR REPLACE FUNCTION "FeedPackages_GetOrphaned"("Feed_Id" integer)
RETURNS SETOF "PackageNameIds"
LANGUAGE sql
AS $$
    SELECT N.*
      FROM "FeedPackages" FP
           INNER JOIN "PackageNameIds" N
                   ON N."PackageName_Id" = FP."PackageName_Id"
     WHERE FP."Feed_Id" = "FeedPackages_GetOrphaned"."Feed_Id"
       AND NOT EXISTS (SELECT 1
                         FROM "FeedPackageVersions" FPV
                              INNER JOIN "PackageVersionIds" V
                                      ON V."PackageVersion_Id" = FPV."PackageVersion_Id"
                        WHERE FPV."Feed_Id" = FP."Feed_Id"
                          AND V."PackageName_Id" = FP."PackageName_Id")
     ORDER BY N."PackageName_Id";
$$;

-- The name of one of the feed's packages.
CREATE OR REPLACE FUNCTION "FeedPackages_GetPackageName"("Feed_Id" integer, "PackageName_Id" integer)
RETURNS SETOF "PackageNameIds"
LANGUAGE sql
AS $$
    SELECT N.*
      FROM "FeedPackages" FP
           INNER JOIN "PackageNameIds" N
                   ON N."PackageName_Id" = FP."PackageName_Id"
     WHERE FP."Feed_Id" = "FeedPackages_GetPackageName"."Feed_Id"
       AND FP."PackageName_Id" = "FeedPackages_GetPackageName"."PackageName_Id";
$$;

-- Multipart uploads to asset feeds: part 0 starts the upload, each next part adds its bytes and
-- the storage provider's state (Additional_Data); MultipartUploadCleanupRunner drops stale ones.

CREATE OR REPLACE PROCEDURE "ChunkedUploads_StartUpload"("Feed_Id" integer, "Upload_Id" text, "Total_Size" bigint, "Start_Date" timestamptz, "Additional_Data" bytea, "Part_Size" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "ChunkedUploads" ("AdditionalData_Bytes", "BytesReceived_Count", "Expected_Length", "Feed_Id", "LatestChunkReceived_Date", "Part_Size", "PartsReceived_Count",
                                  "Started_Date", "Upload_Id")
    VALUES ("ChunkedUploads_StartUpload"."Additional_Data", "ChunkedUploads_StartUpload"."Part_Size", "ChunkedUploads_StartUpload"."Total_Size", "ChunkedUploads_StartUpload"."Feed_Id",
            coalesce("ChunkedUploads_StartUpload"."Start_Date", now()), "ChunkedUploads_StartUpload"."Part_Size", 1, coalesce("ChunkedUploads_StartUpload"."Start_Date", now()),
            "ChunkedUploads_StartUpload"."Upload_Id");

    INSERT INTO "ChunkedUploadParts" ("Completed_Date", "Feed_Id", "Part_Index", "Part_Size", "Upload_Id")
    VALUES (coalesce("ChunkedUploads_StartUpload"."Start_Date", now()), "ChunkedUploads_StartUpload"."Feed_Id", 0, "ChunkedUploads_StartUpload"."Part_Size",
            "ChunkedUploads_StartUpload"."Upload_Id");
END
$$;

CREATE OR REPLACE PROCEDURE "ChunkedUploads_AddPart"("Feed_Id" integer, "Upload_Id" text, "BytesReceived" integer, "Additional_Data" bytea)
LANGUAGE plpgsql
AS $$
DECLARE
    part_index integer;
BEGIN
    UPDATE "ChunkedUploads" U
       SET "AdditionalData_Bytes" = "ChunkedUploads_AddPart"."Additional_Data",
           "BytesReceived_Count" = coalesce(U."BytesReceived_Count", 0) + coalesce("ChunkedUploads_AddPart"."BytesReceived", 0),
           "LatestChunkReceived_Date" = now(),
           "PartsReceived_Count" = coalesce(U."PartsReceived_Count", 0) + 1
     WHERE U."Feed_Id" = "ChunkedUploads_AddPart"."Feed_Id"
       AND U."Upload_Id" = "ChunkedUploads_AddPart"."Upload_Id"
    RETURNING U."PartsReceived_Count" - 1 INTO part_index;

    IF part_index IS NOT NULL THEN
        INSERT INTO "ChunkedUploadParts" ("Completed_Date", "Feed_Id", "Part_Index", "Part_Size", "Upload_Id")
        VALUES (now(), "ChunkedUploads_AddPart"."Feed_Id", part_index, coalesce("ChunkedUploads_AddPart"."BytesReceived", 0), "ChunkedUploads_AddPart"."Upload_Id")
        ON CONFLICT ON CONSTRAINT "PK__ChunkedUploadParts"
        DO UPDATE SET "Completed_Date" = EXCLUDED."Completed_Date", "Part_Size" = EXCLUDED."Part_Size";
    END IF;
END
$$;

CREATE OR REPLACE FUNCTION "ChunkedUploads_GetUpload"("Feed_Id" integer, "ChunkedUpload_Id" text)
RETURNS SETOF "ChunkedUploads"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ChunkedUploads" U
     WHERE U."Feed_Id" = "ChunkedUploads_GetUpload"."Feed_Id"
       AND U."Upload_Id" = "ChunkedUploads_GetUpload"."ChunkedUpload_Id";
$$;

CREATE OR REPLACE FUNCTION "ChunkedUploads_GetUploads"("Feed_Id" integer DEFAULT NULL)
RETURNS SETOF "ChunkedUploads"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ChunkedUploads" U
     WHERE "ChunkedUploads_GetUploads"."Feed_Id" IS NULL OR U."Feed_Id" = "ChunkedUploads_GetUploads"."Feed_Id"
     ORDER BY U."Started_Date";
$$;

-- Every part of every upload in progress.
CREATE OR REPLACE FUNCTION "ChunkedUploads_GetUploadParts"()
RETURNS SETOF "ChunkedUploadParts"
LANGUAGE sql
AS $$
    SELECT * FROM "ChunkedUploadParts" P ORDER BY P."Feed_Id", P."Upload_Id", P."Part_Index";
$$;

CREATE OR REPLACE PROCEDURE "ChunkedUploads_DeleteUpload"("Feed_Id" integer, "Upload_Id" text)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "ChunkedUploadParts" P WHERE P."Feed_Id" = "ChunkedUploads_DeleteUpload"."Feed_Id" AND P."Upload_Id" = "ChunkedUploads_DeleteUpload"."Upload_Id";
    DELETE FROM "ChunkedUploads" U WHERE U."Feed_Id" = "ChunkedUploads_DeleteUpload"."Feed_Id" AND U."Upload_Id" = "ChunkedUploads_DeleteUpload"."Upload_Id";
END
$$;

-- Custom usage instructions of a feed (Value1 picks one by id).

CREATE OR REPLACE FUNCTION "FeedUsageInstructions_GetUsageInstructions"("Feed_Id" integer, "Value1" integer DEFAULT NULL)
RETURNS SETOF "FeedUsageInstructions"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedUsageInstructions" I
     WHERE I."Feed_Id" = "FeedUsageInstructions_GetUsageInstructions"."Feed_Id"
       AND ("FeedUsageInstructions_GetUsageInstructions"."Value1" IS NULL OR I."FeedUsageInstruction_Id" = "FeedUsageInstructions_GetUsageInstructions"."Value1")
     ORDER BY I."FeedUsageInstruction_Name";
$$;

-- Txt_Name and Text are the name and the instructions; Value3 the id of the instruction to
-- change (null adds one). The row comes back.
CREATE OR REPLACE FUNCTION "FeedUsageInstructions_CreateOrUpdateUsageInstructions"("Feed_Id" integer, "Txt_Name" text, "Text" text, "Value3" integer DEFAULT NULL)
RETURNS SETOF "FeedUsageInstructions"
LANGUAGE plpgsql
AS $$
BEGIN
    IF "FeedUsageInstructions_CreateOrUpdateUsageInstructions"."Value3" IS NOT NULL THEN
        RETURN QUERY
        UPDATE "FeedUsageInstructions" I
           SET "FeedUsageInstruction_Name" = "FeedUsageInstructions_CreateOrUpdateUsageInstructions"."Txt_Name",
               "FeedUsageInstruction_Instructions" = "FeedUsageInstructions_CreateOrUpdateUsageInstructions"."Text"
         WHERE I."FeedUsageInstruction_Id" = "FeedUsageInstructions_CreateOrUpdateUsageInstructions"."Value3"
        RETURNING I.*;
    ELSE
        RETURN QUERY
        INSERT INTO "FeedUsageInstructions" AS I ("Feed_Id", "FeedUsageInstruction_Instructions", "FeedUsageInstruction_Name")
        VALUES ("FeedUsageInstructions_CreateOrUpdateUsageInstructions"."Feed_Id", "FeedUsageInstructions_CreateOrUpdateUsageInstructions"."Text",
                "FeedUsageInstructions_CreateOrUpdateUsageInstructions"."Txt_Name")
        RETURNING I.*;
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "FeedUsageInstructions_DeleteUsageInstruction"("FeedInstruction_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "FeedUsageInstructions" I WHERE I."FeedUsageInstruction_Id" = "FeedUsageInstructions_DeleteUsageInstruction"."FeedInstruction_Id";
END
$$;
