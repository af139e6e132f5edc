-- Conda: the build number and icon (MD5 hash and size) of each package file; a version has one
-- file per subdir, build and archive type, told apart by the qualifier.

CREATE OR REPLACE VIEW "CondaFeedPackageVersions_Extended" AS
SELECT P.*,
       N."Package_Name_Lower",
       coalesce(C."Build_Number", 0) AS "Build_Number",
       C."Icon_Size",
       C."IconHash_Bytes"
  FROM "FeedPackageVersions_Extended" P
       INNER JOIN "PackageNameIds" N
               ON N."PackageName_Id" = P."PackageName_Id"
       LEFT JOIN "CondaFeedPackageVersions" C
              ON C."Feed_Id" = P."Feed_Id"
             AND C."PackageVersion_Id" = P."PackageVersion_Id";

CREATE OR REPLACE PROCEDURE "Conda_CreateOrUpdatePackageVersion"("Feed_Id" integer, "PackageVersion_Id" integer, "Build_Number" integer, "Icon_Hash" bytea, "Icon_Size" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "CondaFeedPackageVersions" ("Build_Number", "Feed_Id", "Icon_Size", "IconHash_Bytes", "PackageVersion_Id")
    VALUES (coalesce("Conda_CreateOrUpdatePackageVersion"."Build_Number", 0), "Conda_CreateOrUpdatePackageVersion"."Feed_Id", "Conda_CreateOrUpdatePackageVersion"."Icon_Size",
            "Conda_CreateOrUpdatePackageVersion"."Icon_Hash", "Conda_CreateOrUpdatePackageVersion"."PackageVersion_Id")
    ON CONFLICT ON CONSTRAINT "PK__CondaFeedPackageVersions"
    DO UPDATE SET "Build_Number" = EXCLUDED."Build_Number", "Icon_Size" = EXCLUDED."Icon_Size", "IconHash_Bytes" = EXCLUDED."IconHash_Bytes";
END
$$;

CREATE OR REPLACE FUNCTION "Conda_GetLatestPackageVersions"("Feed_Id" integer, "StableOnly" boolean, "SearchTerm" text)
RETURNS SETOF "CondaFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT C.*
      FROM "FeedPackageVersions_GetLatestPackageVersions"("Conda_GetLatestPackageVersions"."Feed_Id", "Conda_GetLatestPackageVersions"."StableOnly", "Conda_GetLatestPackageVersions"."SearchTerm") L
           INNER JOIN "CondaFeedPackageVersions_Extended" C
                   ON C."Feed_Id" = L."Feed_Id"
                  AND C."PackageVersion_Id" = L."PackageVersion_Id"
     ORDER BY C."Package_Name_Lower";
$$;

-- Every file (subdir, build, archive type) of each package's latest version: the channel data.
CREATE OR REPLACE FUNCTION "Conda_GetLatestPackages"("Feed_Id" integer)
RETURNS SETOF "CondaFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT C.*
      FROM "CondaFeedPackageVersions_Extended" C
           INNER JOIN "FeedPackages" FP
                   ON FP."Feed_Id" = C."Feed_Id"
                  AND FP."PackageName_Id" = C."PackageName_Id"
     WHERE C."Feed_Id" = "Conda_GetLatestPackages"."Feed_Id"
       AND C."Package_Version" = FP."Latest_Package_Version"
     ORDER BY C."Package_Name_Lower", C."Qualifier_Text";
$$;

-- By id (Id_Id), or by type, group, name, version and qualifier.
CREATE OR REPLACE FUNCTION "Conda_GetPackageVersion"("Feed_Id" integer, "Id_Id" integer, "Type" text DEFAULT NULL, "Group" text DEFAULT NULL, "Name_Name" text DEFAULT NULL,
    "Version" text DEFAULT NULL, "Qualifier" text DEFAULT NULL)
RETURNS SETOF "CondaFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT C.*
      FROM "FeedPackageVersions_GetPackageVersion"("Conda_GetPackageVersion"."Feed_Id", "Conda_GetPackageVersion"."Id_Id", "Conda_GetPackageVersion"."Type", "Conda_GetPackageVersion"."Group",
               "Conda_GetPackageVersion"."Name_Name", "Conda_GetPackageVersion"."Version", "Conda_GetPackageVersion"."Qualifier") P
           INNER JOIN "CondaFeedPackageVersions_Extended" C
                   ON C."Feed_Id" = P."Feed_Id"
                  AND C."PackageVersion_Id" = P."PackageVersion_Id";
$$;

-- The feed's package files, of one name (without regard to case) and version when given.
CREATE OR REPLACE FUNCTION "Conda_GetPackages"("Feed_Id" integer, "Package_Name" text DEFAULT NULL, "Conda_Version" text DEFAULT NULL)
RETURNS SETOF "CondaFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "CondaFeedPackageVersions_Extended" C
     WHERE C."Feed_Id" = "Conda_GetPackages"."Feed_Id"
       AND ("Conda_GetPackages"."Package_Name" IS NULL OR C."Package_Name_Lower" = lower("Conda_GetPackages"."Package_Name"))
       AND ("Conda_GetPackages"."Conda_Version" IS NULL OR C."Package_Version" = "Conda_GetPackages"."Conda_Version")
     ORDER BY C."PackageName_Id", C."Published_Date" DESC;
$$;

-- A package file of a legacy Conda feed brought in as it was; its version id comes back in
-- PackageVersion_Id.
CREATE OR REPLACE PROCEDURE "Conda_ImportPackageVersion"("Feed_Id" integer, "PackageType_Name" text, "PackageGroup_Name" text, "Package_Name" text, "Package_Version" text,
    "Qualifier_Text" text, "Published_Date" timestamptz, "Package_Size" bigint, "Download_Count" bigint, "LastDownloaded_Date" timestamptz, "Cached_Indicator" boolean,
    "Manifest_Bytes" bytea, "Hash_MD5_Bytes" bytea, "Hash_SHA1_Bytes" bytea, "Hash_SHA256_Bytes" bytea, "Build_Number" integer, "IconHash_Bytes" bytea, "Icon_Size" integer,
    INOUT "PackageVersion_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    name_id integer;
BEGIN
    CALL "FeedPackageVersions_ImportPackageVersion"("Conda_ImportPackageVersion"."Feed_Id", "Conda_ImportPackageVersion"."PackageType_Name",
        "Conda_ImportPackageVersion"."PackageGroup_Name", "Conda_ImportPackageVersion"."Package_Name", "Conda_ImportPackageVersion"."Package_Version",
        "Conda_ImportPackageVersion"."Qualifier_Text", "Conda_ImportPackageVersion"."Published_Date", "Conda_ImportPackageVersion"."Package_Size",
        "Conda_ImportPackageVersion"."Download_Count", "Conda_ImportPackageVersion"."LastDownloaded_Date", "Conda_ImportPackageVersion"."Cached_Indicator",
        true, "Conda_ImportPackageVersion"."Manifest_Bytes", "Conda_ImportPackageVersion"."Hash_MD5_Bytes", "Conda_ImportPackageVersion"."Hash_SHA1_Bytes",
        "Conda_ImportPackageVersion"."Hash_SHA256_Bytes", NULL, name_id, "Conda_ImportPackageVersion"."PackageVersion_Id");

    CALL "Conda_CreateOrUpdatePackageVersion"("Conda_ImportPackageVersion"."Feed_Id", "Conda_ImportPackageVersion"."PackageVersion_Id", "Conda_ImportPackageVersion"."Build_Number",
        "Conda_ImportPackageVersion"."IconHash_Bytes", "Conda_ImportPackageVersion"."Icon_Size");
END
$$;
