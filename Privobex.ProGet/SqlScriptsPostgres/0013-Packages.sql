-- Packages of the feeds: package name and version ids, the package versions of a feed (upload,
-- listing, download, deletion through the feed endpoints and /api/packages), the per-name summary
-- (FeedPackages) and download records.

CREATE OR REPLACE VIEW "FeedPackageVersions_Extended" AS
SELECT FPV."Allow_Indicator",
       FPV."Cached_Indicator",
       FPV."Deprecated_Indicator",
       FPV."DeprecationReason_Text",
       FPV."Download_Count",
       FPV."Feed_Id",
       F."Feed_Name",
       F."FeedType_Name",
       FPV."FileName_Text",
       FPV."Hash_MD5_Bytes",
       FPV."Hash_SHA1_Bytes",
       FPV."Hash_SHA256_Bytes",
       FPV."Hash_SHA512_Bytes",
       FPV."LastDownloaded_Date",
       FPV."Listed_Indicator",
       FPV."Manifest_Bytes",
       FPV."Origin_Url",
       N."Package_Name",
       FPV."Package_Size",
       V."Package_Version",
       N."PackageGroup_Name",
       V."PackageName_Id",
       N."PackageType_Name",
       FPV."PackageVersion_Id",
       FPV."Published_Date",
       FPV."PublishedBy_User_Name",
       V."Qualifier_Text",
       coalesce(FP."Total_Download_Count", FPV."Download_Count") AS "Total_Download_Count"
  FROM "FeedPackageVersions" FPV
       INNER JOIN "Feeds" F
               ON F."Feed_Id" = FPV."Feed_Id"
       INNER JOIN "PackageVersionIds" V
               ON V."PackageVersion_Id" = FPV."PackageVersion_Id"
       INNER JOIN "PackageNameIds" N
               ON N."PackageName_Id" = V."PackageName_Id"
       LEFT JOIN "FeedPackages" FP
              ON FP."Feed_Id" = FPV."Feed_Id"
             AND FP."PackageName_Id" = V."PackageName_Id";

-- Names match by type, and group and name without regard to case. The id comes back in
-- PackageName_Id; a missing name is created unless CreateId_Indicator is N (the id is then null).
CREATE OR REPLACE PROCEDURE "PackageNameIds_GetOrCreatePackageNameId"("PackageType_Name" text, "PackageGroup_Name" text, "Package_Name" text, "CreateId_Indicator" boolean DEFAULT NULL, INOUT "PackageName_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    SELECT N."PackageName_Id" INTO "PackageNameIds_GetOrCreatePackageNameId"."PackageName_Id"
      FROM "PackageNameIds" N
     WHERE N."PackageType_Name" = "PackageNameIds_GetOrCreatePackageNameId"."PackageType_Name"
       AND N."Package_Name_Lower" = lower("PackageNameIds_GetOrCreatePackageNameId"."Package_Name")
       AND N."PackageGroup_Name_Lower" IS NOT DISTINCT FROM lower(nullif("PackageNameIds_GetOrCreatePackageNameId"."PackageGroup_Name", ''))
     ORDER BY N."PackageName_Id"
     LIMIT 1;

    IF "PackageNameIds_GetOrCreatePackageNameId"."PackageName_Id" IS NULL AND coalesce("PackageNameIds_GetOrCreatePackageNameId"."CreateId_Indicator", true) THEN
        INSERT INTO "PackageNameIds" ("Package_Name", "Package_Name_Lower", "PackageGroup_Name", "PackageGroup_Name_Lower", "PackageType_Name")
        VALUES ("PackageNameIds_GetOrCreatePackageNameId"."Package_Name", lower("PackageNameIds_GetOrCreatePackageNameId"."Package_Name"),
                nullif("PackageNameIds_GetOrCreatePackageNameId"."PackageGroup_Name", ''), lower(nullif("PackageNameIds_GetOrCreatePackageNameId"."PackageGroup_Name", '')),
                "PackageNameIds_GetOrCreatePackageNameId"."PackageType_Name")
        RETURNING "PackageNameIds"."PackageName_Id" INTO "PackageNameIds_GetOrCreatePackageNameId"."PackageName_Id";
    END IF;
END
$$;

-- Versions match exactly (with the qualifier); as for names, a missing one is created unless
-- CreateId_Indicator is N.
CREATE OR REPLACE PROCEDURE "PackageVersionIds_GetOrCreatePackageVersionId"("PackageName_Id" integer, "Package_Version" text, "Qualifier_Text" text, "CreateId_Indicator" boolean DEFAULT NULL, INOUT "PackageVersion_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    SELECT V."PackageVersion_Id" INTO "PackageVersionIds_GetOrCreatePackageVersionId"."PackageVersion_Id"
      FROM "PackageVersionIds" V
     WHERE V."PackageName_Id" = "PackageVersionIds_GetOrCreatePackageVersionId"."PackageName_Id"
       AND V."Package_Version" = "PackageVersionIds_GetOrCreatePackageVersionId"."Package_Version"
       AND V."Qualifier_Text" IS NOT DISTINCT FROM nullif("PackageVersionIds_GetOrCreatePackageVersionId"."Qualifier_Text", '')
     ORDER BY V."PackageVersion_Id"
     LIMIT 1;

    IF "PackageVersionIds_GetOrCreatePackageVersionId"."PackageVersion_Id" IS NULL AND coalesce("PackageVersionIds_GetOrCreatePackageVersionId"."CreateId_Indicator", true) THEN
        INSERT INTO "PackageVersionIds" ("Package_Version", "PackageName_Id", "Qualifier_Text")
        VALUES ("PackageVersionIds_GetOrCreatePackageVersionId"."Package_Version", "PackageVersionIds_GetOrCreatePackageVersionId"."PackageName_Id",
                nullif("PackageVersionIds_GetOrCreatePackageVersionId"."Qualifier_Text", ''))
        RETURNING "PackageVersionIds"."PackageVersion_Id" INTO "PackageVersionIds_GetOrCreatePackageVersionId"."PackageVersion_Id";
    END IF;
END
$$;

-- The versions of one feed: of one name (by id, or by type, group and name), or all of them.
CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetPackageVersions"("Feed_Id" integer, "PackageName_Id" integer DEFAULT NULL, "PackageType_Name" text DEFAULT NULL, "PackageGroup_Name" text DEFAULT NULL, "Package_Name" text DEFAULT NULL)
RETURNS SETOF "FeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "FeedPackageVersions_GetPackageVersions"."Feed_Id"
       AND ("FeedPackageVersions_GetPackageVersions"."PackageName_Id" IS NULL OR P."PackageName_Id" = "FeedPackageVersions_GetPackageVersions"."PackageName_Id")
       AND ("FeedPackageVersions_GetPackageVersions"."PackageType_Name" IS NULL OR P."PackageType_Name" = "FeedPackageVersions_GetPackageVersions"."PackageType_Name")
       AND ("FeedPackageVersions_GetPackageVersions"."Package_Name" IS NULL
            OR (lower(P."Package_Name") = lower("FeedPackageVersions_GetPackageVersions"."Package_Name")
                AND lower(P."PackageGroup_Name") IS NOT DISTINCT FROM lower(nullif("FeedPackageVersions_GetPackageVersions"."PackageGroup_Name", ''))))
     ORDER BY P."PackageName_Id", P."Published_Date" DESC, P."PackageVersion_Id" DESC;
$$;

-- One version of a feed, by id or by type, group, name, version and qualifier.
CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetPackageVersion"("Feed_Id" integer, "PackageVersion_Id" integer, "PackageType_Name" text DEFAULT NULL, "PackageGroup_Name" text DEFAULT NULL, "Package_Name" text DEFAULT NULL, "Package_Version" text DEFAULT NULL, "Qualifier_Text" text DEFAULT NULL)
RETURNS SETOF "FeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "FeedPackageVersions_GetPackageVersion"."Feed_Id"
       AND (P."PackageVersion_Id" = "FeedPackageVersions_GetPackageVersion"."PackageVersion_Id"
            OR ("FeedPackageVersions_GetPackageVersion"."PackageVersion_Id" IS NULL
                AND P."PackageType_Name" = "FeedPackageVersions_GetPackageVersion"."PackageType_Name"
                AND lower(P."Package_Name") = lower("FeedPackageVersions_GetPackageVersion"."Package_Name")
                AND lower(P."PackageGroup_Name") IS NOT DISTINCT FROM lower(nullif("FeedPackageVersions_GetPackageVersion"."PackageGroup_Name", ''))
                AND P."Package_Version" = "FeedPackageVersions_GetPackageVersion"."Package_Version"
                AND P."Qualifier_Text" IS NOT DISTINCT FROM nullif("FeedPackageVersions_GetPackageVersion"."Qualifier_Text", '')))
     LIMIT 1;
$$;

-- The latest version of each package name of the feed (the stable one when StableOnly is Y, as
-- FeedPackages records them), optionally only names containing SearchTerm.
CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetLatestPackageVersions"("Feed_Id" integer, "StableOnly" boolean, "SearchTerm" text)
RETURNS SETOF "FeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT DISTINCT ON (P."PackageName_Id") P.*
      FROM "FeedPackageVersions_Extended" P
           LEFT JOIN "FeedPackages" FP
                  ON FP."Feed_Id" = P."Feed_Id"
                 AND FP."PackageName_Id" = P."PackageName_Id"
     WHERE P."Feed_Id" = "FeedPackageVersions_GetLatestPackageVersions"."Feed_Id"
       AND ("FeedPackageVersions_GetLatestPackageVersions"."SearchTerm" IS NULL
            OR strpos(lower(concat_ws('/', P."PackageGroup_Name", P."Package_Name")), lower("FeedPackageVersions_GetLatestPackageVersions"."SearchTerm")) > 0)
       AND (NOT coalesce("FeedPackageVersions_GetLatestPackageVersions"."StableOnly", false)
            OR FP."LatestStable_Package_Version" IS NULL
            OR P."Package_Version" = FP."LatestStable_Package_Version")
     ORDER BY P."PackageName_Id",
              (P."Package_Version" = CASE WHEN coalesce("FeedPackageVersions_GetLatestPackageVersions"."StableOnly", false)
                                          THEN coalesce(FP."LatestStable_Package_Version", FP."Latest_Package_Version")
                                          ELSE FP."Latest_Package_Version" END) DESC NULLS LAST,
              P."Published_Date" DESC, P."PackageVersion_Id" DESC;
$$;

-- Adds the version to the feed or updates it: arguments left null keep the stored value (a new
-- version is listed, allowed, not cached, published now). Without a PackageVersion_Id the version
-- is found or created from Package (the type), Package_Group, Package_Name and Package_Version.
-- The name gets its FeedPackages row (this version as latest until FeedPackages_SetLatestVersions
-- says otherwise) and the feed's LastPackageUpdate_Date is set. The other arguments are other
-- callers' names for the same values, or carry nothing this table keeps.
CREATE OR REPLACE PROCEDURE "FeedPackageVersions_CreateOrUpdatePackageVersion"("Feed_Id" integer, "PackageVersion_Id" integer DEFAULT NULL,
    "FeedPackageVersion_Date" timestamptz DEFAULT NULL, "OperationsUser_Id" integer DEFAULT NULL, "Value4" text DEFAULT NULL, "Value5" text DEFAULT NULL,
    "Value6" boolean DEFAULT NULL, "Value7" text DEFAULT NULL, "Value8" text DEFAULT NULL, "Value9" text DEFAULT NULL, "Value10" text DEFAULT NULL,
    "Value11" text DEFAULT NULL, "Value12" text DEFAULT NULL, "Value13" text DEFAULT NULL, "Value14" boolean DEFAULT NULL, "DeprecatedReason" text DEFAULT NULL,
    "Value16" text DEFAULT NULL, "Value17" text DEFAULT NULL, "Value18" text DEFAULT NULL, "Length" bigint DEFAULT NULL,
    "AssetDirectory_Indicator" boolean DEFAULT NULL, "PackageIndexCompleted_Indicator" boolean DEFAULT NULL, "Pom" bytea DEFAULT NULL,
    "Md5_Hash" bytea DEFAULT NULL, "Sha1_Hash" bytea DEFAULT NULL, "Sha256_Hash" bytea DEFAULT NULL, "Sha512_Hash" bytea DEFAULT NULL,
    "UploadedFrom" text DEFAULT NULL, "FileSize_Bytes" bigint DEFAULT NULL, "Publish_Date" timestamptz DEFAULT NULL, "PublishedBy" text DEFAULT NULL,
    "Package_Size" bigint DEFAULT NULL, "Cached_Indicator" boolean DEFAULT NULL, "Listed_Indicator" boolean DEFAULT NULL, "Allow_Indicator" boolean DEFAULT NULL,
    "Manifest" bytea DEFAULT NULL, "Md5" bytea DEFAULT NULL, "Sha1" bytea DEFAULT NULL, "Sha256" bytea DEFAULT NULL, "Sha512" bytea DEFAULT NULL,
    "File_Name" text DEFAULT NULL, "Origin_Url" text DEFAULT NULL, "Hash_MD5" bytea DEFAULT NULL, "Hash_SHA1" bytea DEFAULT NULL,
    "Hash_SHA256" bytea DEFAULT NULL, "Hash_SHA512" bytea DEFAULT NULL, "Package" text DEFAULT NULL, "Package_Name" text DEFAULT NULL,
    "Package_Group" text DEFAULT NULL, "Package_Version" text DEFAULT NULL, "Package_Title" text DEFAULT NULL, "Package_Description" text DEFAULT NULL,
    "Package_Summary" text DEFAULT NULL, "Package_Url" text DEFAULT NULL, "PackageIcon_Content_Type" text DEFAULT NULL, "PackageIcon_Bits" text DEFAULT NULL,
    "Readme_Type" text DEFAULT NULL, "Readme_Text" text DEFAULT NULL, "ReadmeHtml" text DEFAULT NULL, "SourceRepository_Id" integer DEFAULT NULL,
    "SourceCommit_Id" integer DEFAULT NULL, "Project_Url" text DEFAULT NULL, "Created_Package_Version_Id" integer DEFAULT NULL,
    "Cached_Indicator2" boolean DEFAULT NULL, "Listed_Indicator2" boolean DEFAULT NULL, "Allow_Indicator2" boolean DEFAULT NULL,
    "Deprecated_Indicator" boolean DEFAULT NULL, "DeprecationReason" text DEFAULT NULL, "Package_Hash" text DEFAULT NULL, "Metadata_JSON" text DEFAULT NULL,
    "Title_Text" text DEFAULT NULL, "Description_Text" text DEFAULT NULL, "ReadMe_ContentType_Text" text DEFAULT NULL, "License_Expression" text DEFAULT NULL,
    "Enhanced_Indicator" boolean DEFAULT NULL, "Deprecated_Indicator2" boolean DEFAULT NULL, "DeprecatedMessage" text DEFAULT NULL,
    "Force_Indicator" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    feed_id integer := "FeedPackageVersions_CreateOrUpdatePackageVersion"."Feed_Id";
    version_id integer := "FeedPackageVersions_CreateOrUpdatePackageVersion"."PackageVersion_Id";
    name_id integer;
    version_text text;
    is_new boolean;
    old_row "FeedPackageVersions";
    new_row "FeedPackageVersions";
BEGIN
    IF version_id IS NULL THEN
        CALL "PackageNameIds_GetOrCreatePackageNameId"("FeedPackageVersions_CreateOrUpdatePackageVersion"."Package",
                                                       "FeedPackageVersions_CreateOrUpdatePackageVersion"."Package_Group",
                                                       "FeedPackageVersions_CreateOrUpdatePackageVersion"."Package_Name", true, name_id);
        CALL "PackageVersionIds_GetOrCreatePackageVersionId"(name_id, "FeedPackageVersions_CreateOrUpdatePackageVersion"."Package_Version", NULL, true, version_id);
    END IF;

    SELECT V."PackageName_Id", V."Package_Version" INTO name_id, version_text
      FROM "PackageVersionIds" V
     WHERE V."PackageVersion_Id" = version_id;

    is_new := NOT EXISTS (SELECT 1 FROM "FeedPackageVersions" FPV WHERE FPV."Feed_Id" = feed_id AND FPV."PackageVersion_Id" = version_id);

    IF is_new THEN
        INSERT INTO "FeedPackageVersions" ("Allow_Indicator", "Cached_Indicator", "Deprecated_Indicator", "DeprecationReason_Text", "Download_Count", "Feed_Id",
                                           "FileName_Text", "Hash_MD5_Bytes", "Hash_SHA1_Bytes", "Hash_SHA256_Bytes", "Hash_SHA512_Bytes", "Listed_Indicator",
                                           "Manifest_Bytes", "Origin_Url", "Package_Size", "PackageVersion_Id", "Published_Date", "PublishedBy_User_Name")
        VALUES (coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Allow_Indicator", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Allow_Indicator2"),
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Cached_Indicator", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Cached_Indicator2", false),
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Deprecated_Indicator", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Deprecated_Indicator2", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Value14"),
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."DeprecationReason", "FeedPackageVersions_CreateOrUpdatePackageVersion"."DeprecatedReason", "FeedPackageVersions_CreateOrUpdatePackageVersion"."DeprecatedMessage"),
                0, feed_id,
                "FeedPackageVersions_CreateOrUpdatePackageVersion"."File_Name",
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Hash_MD5", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Md5", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Md5_Hash"),
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Hash_SHA1", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha1", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha1_Hash"),
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Hash_SHA256", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha256", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha256_Hash"),
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Hash_SHA512", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha512", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha512_Hash"),
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Listed_Indicator", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Listed_Indicator2", true),
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Manifest", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Pom"),
                "FeedPackageVersions_CreateOrUpdatePackageVersion"."Origin_Url",
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Package_Size", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Length", "FeedPackageVersions_CreateOrUpdatePackageVersion"."FileSize_Bytes", 0),
                version_id,
                coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Publish_Date", "FeedPackageVersions_CreateOrUpdatePackageVersion"."FeedPackageVersion_Date", now()),
                "FeedPackageVersions_CreateOrUpdatePackageVersion"."PublishedBy");
    ELSE
        SELECT * INTO old_row FROM "FeedPackageVersions" FPV WHERE FPV."Feed_Id" = feed_id AND FPV."PackageVersion_Id" = version_id;
        UPDATE "FeedPackageVersions" FPV
           SET "Allow_Indicator" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Allow_Indicator", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Allow_Indicator2", FPV."Allow_Indicator"),
               "Cached_Indicator" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Cached_Indicator", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Cached_Indicator2", FPV."Cached_Indicator"),
               "Deprecated_Indicator" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Deprecated_Indicator", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Deprecated_Indicator2", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Value14", FPV."Deprecated_Indicator"),
               "DeprecationReason_Text" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."DeprecationReason", "FeedPackageVersions_CreateOrUpdatePackageVersion"."DeprecatedReason", "FeedPackageVersions_CreateOrUpdatePackageVersion"."DeprecatedMessage", FPV."DeprecationReason_Text"),
               "FileName_Text" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."File_Name", FPV."FileName_Text"),
               "Hash_MD5_Bytes" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Hash_MD5", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Md5", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Md5_Hash", FPV."Hash_MD5_Bytes"),
               "Hash_SHA1_Bytes" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Hash_SHA1", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha1", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha1_Hash", FPV."Hash_SHA1_Bytes"),
               "Hash_SHA256_Bytes" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Hash_SHA256", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha256", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha256_Hash", FPV."Hash_SHA256_Bytes"),
               "Hash_SHA512_Bytes" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Hash_SHA512", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha512", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Sha512_Hash", FPV."Hash_SHA512_Bytes"),
               "Listed_Indicator" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Listed_Indicator", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Listed_Indicator2", FPV."Listed_Indicator"),
               "Manifest_Bytes" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Manifest", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Pom", FPV."Manifest_Bytes"),
               "Origin_Url" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Origin_Url", FPV."Origin_Url"),
               "Package_Size" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Package_Size", "FeedPackageVersions_CreateOrUpdatePackageVersion"."Length", "FeedPackageVersions_CreateOrUpdatePackageVersion"."FileSize_Bytes", FPV."Package_Size"),
               "Published_Date" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."Publish_Date", "FeedPackageVersions_CreateOrUpdatePackageVersion"."FeedPackageVersion_Date", FPV."Published_Date"),
               "PublishedBy_User_Name" = coalesce("FeedPackageVersions_CreateOrUpdatePackageVersion"."PublishedBy", FPV."PublishedBy_User_Name")
         WHERE FPV."Feed_Id" = feed_id
           AND FPV."PackageVersion_Id" = version_id;
    END IF;

    INSERT INTO "FeedPackages" ("Feed_Id", "Latest_Package_Version", "LatestStable_Package_Version", "PackageName_Id", "Total_Download_Count")
    VALUES (feed_id, version_text, NULL, name_id, 0)
    ON CONFLICT ON CONSTRAINT "PK__FeedPackages" DO NOTHING;

    IF is_new THEN
        UPDATE "Feeds" F SET "LastPackageUpdate_Date" = now() WHERE F."Feed_Id" = feed_id;
    END IF;

    -- The event log (0670): a version added, or stored again with its file (Package_Size), unless
    -- cached from a connector; otherwise a change of its listed, allowed or deprecated status.
    SELECT * INTO new_row FROM "FeedPackageVersions" FPV WHERE FPV."Feed_Id" = feed_id AND FPV."PackageVersion_Id" = version_id;
    IF is_new OR "FeedPackageVersions_CreateOrUpdatePackageVersion"."Package_Size" IS NOT NULL THEN
        IF NOT new_row."Cached_Indicator" THEN
            CALL "EventOccurrences_RecordPackageEvent"(CASE WHEN is_new THEN 'PKGADD' ELSE 'PKGMDF' END, feed_id, version_id, "FeedPackageVersions_CreateOrUpdatePackageVersion"."PublishedBy");
        END IF;
    ELSIF (new_row."Listed_Indicator", new_row."Allow_Indicator", new_row."Deprecated_Indicator", new_row."DeprecationReason_Text")
          IS DISTINCT FROM (old_row."Listed_Indicator", old_row."Allow_Indicator", old_row."Deprecated_Indicator", old_row."DeprecationReason_Text") THEN
        CALL "EventOccurrences_RecordPackageEvent"('PKGSTA', feed_id, version_id, "FeedPackageVersions_CreateOrUpdatePackageVersion"."PublishedBy",
                                                   new_row."Listed_Indicator", new_row."Allow_Indicator", new_row."Deprecated_Indicator", new_row."DeprecationReason_Text");
    END IF;
END
$$;

-- One download: the version's count and date, and the name's total.
CREATE OR REPLACE PROCEDURE "FeedPackageVersions_RecordDownload"("Feed_Id" integer, "PackageVersion_Id" integer, "PackageName_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "FeedPackageVersions" FPV
       SET "Download_Count" = FPV."Download_Count" + 1,
           "LastDownloaded_Date" = now()
     WHERE FPV."Feed_Id" = "FeedPackageVersions_RecordDownload"."Feed_Id"
       AND FPV."PackageVersion_Id" = "FeedPackageVersions_RecordDownload"."PackageVersion_Id";

    UPDATE "FeedPackages" FP
       SET "Total_Download_Count" = FP."Total_Download_Count" + 1
     WHERE FP."Feed_Id" = "FeedPackageVersions_RecordDownload"."Feed_Id"
       AND FP."PackageName_Id" = coalesce("FeedPackageVersions_RecordDownload"."PackageName_Id",
                                          (SELECT V."PackageName_Id" FROM "PackageVersionIds" V WHERE V."PackageVersion_Id" = "FeedPackageVersions_RecordDownload"."PackageVersion_Id"));
END
$$;

-- Value2 is the latest version of the name in the feed, Value3 the latest stable one (null when
-- there is none).
CREATE OR REPLACE PROCEDURE "FeedPackages_SetLatestVersions"("Feed_Id" integer, "PackageName_Id" integer, "Value2" text, "Value3" text)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "FeedPackages" ("Feed_Id", "Latest_Package_Version", "LatestStable_Package_Version", "PackageName_Id", "Total_Download_Count")
    VALUES ("FeedPackages_SetLatestVersions"."Feed_Id", "FeedPackages_SetLatestVersions"."Value2", "FeedPackages_SetLatestVersions"."Value3",
            "FeedPackages_SetLatestVersions"."PackageName_Id", 0)
    ON CONFLICT ON CONSTRAINT "PK__FeedPackages"
    DO UPDATE SET "Latest_Package_Version" = EXCLUDED."Latest_Package_Version",
                  "LatestStable_Package_Version" = EXCLUDED."LatestStable_Package_Version";
END
$$;

-- Removes every version of the name from the feed, with the name's summary.
CREATE OR REPLACE PROCEDURE "FeedPackages_DeletePackage"("Feed_Id" integer, "PackageName_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "FeedPackageVersionAnalyses" T
     WHERE T."Feed_Id" = "FeedPackages_DeletePackage"."Feed_Id"
       AND T."PackageVersion_Id" IN (SELECT V."PackageVersion_Id" FROM "PackageVersionIds" V WHERE V."PackageName_Id" = "FeedPackages_DeletePackage"."PackageName_Id");
    DELETE FROM "FeedPackageVersionStats" T
     WHERE T."Feed_Id" = "FeedPackages_DeletePackage"."Feed_Id"
       AND T."PackageVersion_Id" IN (SELECT V."PackageVersion_Id" FROM "PackageVersionIds" V WHERE V."PackageName_Id" = "FeedPackages_DeletePackage"."PackageName_Id");
    DELETE FROM "FeedPackageVersions" T
     WHERE T."Feed_Id" = "FeedPackages_DeletePackage"."Feed_Id"
       AND T."PackageVersion_Id" IN (SELECT V."PackageVersion_Id" FROM "PackageVersionIds" V WHERE V."PackageName_Id" = "FeedPackages_DeletePackage"."PackageName_Id");
    DELETE FROM "FeedPackageStats" T
     WHERE T."Feed_Id" = "FeedPackages_DeletePackage"."Feed_Id" AND T."PackageName_Id" = "FeedPackages_DeletePackage"."PackageName_Id";
    DELETE FROM "FeedPackages" T
     WHERE T."Feed_Id" = "FeedPackages_DeletePackage"."Feed_Id" AND T."PackageName_Id" = "FeedPackages_DeletePackage"."PackageName_Id";
END
$$;

-- The total size of the feed's package versions, in Feed_Size.
CREATE OR REPLACE PROCEDURE "FeedPackageVersions_GetTotalSize"("Feed_Id" integer, INOUT "Feed_Size" bigint DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    SELECT coalesce(sum(FPV."Package_Size"), 0)::bigint INTO "FeedPackageVersions_GetTotalSize"."Feed_Size"
      FROM "FeedPackageVersions" FPV
     WHERE FPV."Feed_Id" = "FeedPackageVersions_GetTotalSize"."Feed_Id";
END
$$;

-- One download in the detailed download log (when download recording is on).
CREATE OR REPLACE PROCEDURE "PackageDownloads_AddDownload"("Feed_Name" text, "Package_Id" text, "Version_Text" text, "User_Name" text, "IP_Address" text, "UserAgent_Name" text)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "PackageDownloads" ("Download_Date", "Feed_Name", "IP_Address", "Package_Id", "User_Name", "UserAgent_Name", "Version_Text")
    VALUES (now(), "PackageDownloads_AddDownload"."Feed_Name", coalesce("PackageDownloads_AddDownload"."IP_Address", ''), "PackageDownloads_AddDownload"."Package_Id",
            coalesce("PackageDownloads_AddDownload"."User_Name", ''), coalesce("PackageDownloads_AddDownload"."UserAgent_Name", ''), "PackageDownloads_AddDownload"."Version_Text");
END
$$;

-- What the retention rules look at: every version of the feed (only cached ones when
-- CachedOnly_Indicator is Y), with when it was last used (downloaded, else published), last
-- analysed, and whether an active SCA build uses it.
CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetRetentionPackages"("Feed_Id" integer, "CachedOnly_Indicator" boolean)
RETURNS TABLE ("Cached_Indicator" boolean, "Download_Count" bigint, "Feed_Id" integer, "LastAnalyzed_Date" timestamptz, "LastUsed_Date" timestamptz,
               "Package_Name" text, "Package_Size" bigint, "Package_Version" text, "PackageGroup_Name" text, "PackageName_Id" integer, "PackageType_Name" text,
               "PackageVersion_Id" integer, "Published_Date" timestamptz, "Qualifier_Text" text, "UsedByActiveBuild_Indicator" boolean)
LANGUAGE sql
AS $$
    SELECT P."Cached_Indicator",
           P."Download_Count",
           P."Feed_Id",
           A."Analysis_Date",
           coalesce(P."LastDownloaded_Date", P."Published_Date"),
           P."Package_Name",
           P."Package_Size",
           P."Package_Version",
           P."PackageGroup_Name",
           P."PackageName_Id",
           P."PackageType_Name",
           P."PackageVersion_Id",
           P."Published_Date",
           P."Qualifier_Text",
           EXISTS (SELECT 1
                     FROM "ProjectBuildPackages" BP
                          INNER JOIN "ProjectBuilds" B
                                  ON B."ProjectBuild_Id" = BP."ProjectBuild_Id"
                    WHERE BP."PackageVersion_Id" = P."PackageVersion_Id"
                      AND B."BuildStatus_Code" = 'A')
      FROM "FeedPackageVersions_Extended" P
           LEFT JOIN "FeedPackageVersionAnalyses" A
                  ON A."Feed_Id" = P."Feed_Id"
                 AND A."PackageVersion_Id" = P."PackageVersion_Id"
     WHERE P."Feed_Id" = "FeedPackageVersions_GetRetentionPackages"."Feed_Id"
       AND (NOT coalesce("FeedPackageVersions_GetRetentionPackages"."CachedOnly_Indicator", false) OR P."Cached_Indicator")
     ORDER BY P."PackageName_Id", P."Published_Date";
$$;

-- The id of a version by type, group, name (without regard to case), version and qualifier, in
-- PackageVersion_Id (null when there is none; nothing is created).
CREATE OR REPLACE PROCEDURE "PackageVersionIds_GetPackageVersionId"("PackageType_Name" text, "PackageGroup_Name" text, "Package_Name" text, "Package_Version" text, "Qualifier_Text" text, INOUT "PackageVersion_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    SELECT V."PackageVersion_Id" INTO "PackageVersionIds_GetPackageVersionId"."PackageVersion_Id"
      FROM "PackageVersionIds" V
           INNER JOIN "PackageNameIds" N
                   ON N."PackageName_Id" = V."PackageName_Id"
     WHERE N."PackageType_Name" = "PackageVersionIds_GetPackageVersionId"."PackageType_Name"
       AND N."Package_Name_Lower" = lower("PackageVersionIds_GetPackageVersionId"."Package_Name")
       AND N."PackageGroup_Name_Lower" IS NOT DISTINCT FROM lower(nullif("PackageVersionIds_GetPackageVersionId"."PackageGroup_Name", ''))
       AND V."Package_Version" = "PackageVersionIds_GetPackageVersionId"."Package_Version"
       AND V."Qualifier_Text" IS NOT DISTINCT FROM nullif("PackageVersionIds_GetPackageVersionId"."Qualifier_Text", '')
     ORDER BY V."PackageVersion_Id"
     LIMIT 1;
END
$$;

CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetPackageVersionsByQualifier"("Feed_Id" integer, "Qualifier_Text" text)
RETURNS SETOF "FeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "FeedPackageVersions_GetPackageVersionsByQualifier"."Feed_Id"
       AND P."Qualifier_Text" = "FeedPackageVersions_GetPackageVersionsByQualifier"."Qualifier_Text"
     ORDER BY P."PackageName_Id", P."Published_Date" DESC;
$$;

-- The feed's version stored under a file name (matched without regard to case).
CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetPackageFromFileName"("Feed_Id" integer, "File_Name" text)
RETURNS SETOF "FeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "FeedPackageVersions_GetPackageFromFileName"."Feed_Id"
       AND lower(P."FileName_Text") = lower("FeedPackageVersions_GetPackageFromFileName"."File_Name")
     LIMIT 1;
$$;

-- Records a deleted package (names as UTF-8 bytes) so feed replication can delete it too.
CREATE OR REPLACE PROCEDURE "Packages_RecordPackageDelete"("Feed_Id" integer, "Group_Name" bytea, "Package_Name" bytea, "Version_Text" bytea, "File_Type" bytea, "DeletedOn_Date" timestamptz)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "DeletedPackages" ("DeletedOn_Date", "Feed_Id", "File_Type", "Group_Name", "Package_Name", "Version_Text")
    VALUES (coalesce("Packages_RecordPackageDelete"."DeletedOn_Date", now()), "Packages_RecordPackageDelete"."Feed_Id",
            coalesce("Packages_RecordPackageDelete"."File_Type", '\x'::bytea), coalesce("Packages_RecordPackageDelete"."Group_Name", '\x'::bytea),
            "Packages_RecordPackageDelete"."Package_Name", coalesce("Packages_RecordPackageDelete"."Version_Text", '\x'::bytea));
END
$$;
