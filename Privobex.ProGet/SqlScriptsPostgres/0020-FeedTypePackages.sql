-- Per-feed-type package data on the upload, download and listing paths: NuGet (symbols, target
-- frameworks), Universal (virtual packages), npm tags, Maven (POM of a version), Apk checksums,
-- RubyGems links and the Rpm repository metadata files. The *_Extended views are the feed's
-- package versions (FeedPackageVersions_Extended) with the type's own columns; a version is the
-- latest (stable) one when FeedPackages records it so.

CREATE OR REPLACE VIEW "NuGetFeedPackageVersions_Extended" AS
SELECT P.*,
       N."Package_Name_Lower",
       coalesce(P."Package_Version" = FP."Latest_Package_Version", false) AS "LatestAbsoluteVersion_Indicator",
       coalesce(P."Package_Version" = FP."LatestStable_Package_Version", false) AS "LatestStableVersion_Indicator",
       coalesce(NG."Source_Indicator", false) AS "Source_Indicator",
       coalesce(NG."Symbols_Indicator", false) AS "Symbols_Indicator",
       NG."TargetFrameworks_Text"
  FROM "FeedPackageVersions_Extended" P
       INNER JOIN "PackageNameIds" N
               ON N."PackageName_Id" = P."PackageName_Id"
       LEFT JOIN "FeedPackages" FP
              ON FP."Feed_Id" = P."Feed_Id"
             AND FP."PackageName_Id" = P."PackageName_Id"
       LEFT JOIN "NuGetFeedPackageVersions" NG
              ON NG."Feed_Id" = P."Feed_Id"
             AND NG."PackageVersion_Id" = P."PackageVersion_Id";

CREATE OR REPLACE VIEW "NuGetPackageSymbols23_Extended" AS
SELECT S."Feed_Id",
       N."Package_Name",
       S."Package_SymbolFilePath_Text",
       V."Package_Version",
       S."PackageVersion_Id",
       S."Symbol_Age",
       S."Symbol_Id",
       S."SymbolFileName_Text"
  FROM "NuGetPackageSymbols23" S
       INNER JOIN "PackageVersionIds" V
               ON V."PackageVersion_Id" = S."PackageVersion_Id"
       INNER JOIN "PackageNameIds" N
               ON N."PackageName_Id" = V."PackageName_Id";

-- A symbol package (.snupkg) with the symbol files of its package version.
CREATE OR REPLACE VIEW "NuGetSymbolPackageVersions23_Extended" AS
SELECT SP."Feed_Id",
       N."Package_Name",
       N."Package_Name_Lower",
       SP."Package_Size",
       S."Package_SymbolFilePath_Text",
       V."Package_Version",
       N."PackageName_Id",
       N."PackageType_Name",
       SP."PackageVersion_Id",
       SP."Published_Date",
       S."Symbol_Age",
       S."Symbol_Id",
       S."SymbolFileName_Text"
  FROM "NuGetSymbolPackageVersions23" SP
       INNER JOIN "PackageVersionIds" V
               ON V."PackageVersion_Id" = SP."PackageVersion_Id"
       INNER JOIN "PackageNameIds" N
               ON N."PackageName_Id" = V."PackageName_Id"
       LEFT JOIN "NuGetPackageSymbols23" S
              ON S."Feed_Id" = SP."Feed_Id"
             AND S."PackageVersion_Id" = SP."PackageVersion_Id";

-- The symbol files of a package, written by NuGetFeed when a package is indexed (from a JSON
-- array of Symbol_Id (base64), Symbol_Age, SymbolFileName_Text, Package_SymbolFilePath_Text):
-- they replace the version's current ones.
CREATE OR REPLACE PROCEDURE "NuGet_SetSymbolFiles"(feed_id integer, version_id integer, symbol_files jsonb)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "NuGetPackageSymbols23" S WHERE S."Feed_Id" = feed_id AND S."PackageVersion_Id" = version_id;

    INSERT INTO "NuGetPackageSymbols23" ("Feed_Id", "Package_SymbolFilePath_Text", "PackageVersion_Id", "Symbol_Age", "Symbol_Id", "SymbolFileName_Text")
    SELECT feed_id, coalesce(R."Package_SymbolFilePath_Text", ''), version_id, coalesce(R."Symbol_Age", 0), decode(R."Symbol_Id", 'base64'), R."SymbolFileName_Text"
      FROM jsonb_to_recordset(coalesce(symbol_files, '[]'::jsonb)) AS R("Symbol_Id" text, "Symbol_Age" integer, "SymbolFileName_Text" text, "Package_SymbolFilePath_Text" text)
     WHERE R."Symbol_Id" IS NOT NULL AND R."SymbolFileName_Text" IS NOT NULL;
END
$$;

-- After a package is indexed: whether it has symbols (Value2) and sources (Value3), its target
-- frameworks (Value4) and its symbol files.
CREATE OR REPLACE PROCEDURE "NuGet_CreateOrUpdatePackageVersion"("Feed_Id" integer, "PackageVersion_Id" integer, "Value2" boolean, "Value3" boolean, "Value4" text, "SymbolFiles" jsonb DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "NuGetFeedPackageVersions" ("Feed_Id", "PackageVersion_Id", "Source_Indicator", "Symbols_Indicator", "TargetFrameworks_Text")
    VALUES ("NuGet_CreateOrUpdatePackageVersion"."Feed_Id", "NuGet_CreateOrUpdatePackageVersion"."PackageVersion_Id",
            coalesce("NuGet_CreateOrUpdatePackageVersion"."Value3", false), coalesce("NuGet_CreateOrUpdatePackageVersion"."Value2", false),
            "NuGet_CreateOrUpdatePackageVersion"."Value4")
    ON CONFLICT ON CONSTRAINT "PK__NuGetFeedPackageVersions"
    DO UPDATE SET "Source_Indicator" = EXCLUDED."Source_Indicator",
                  "Symbols_Indicator" = EXCLUDED."Symbols_Indicator",
                  "TargetFrameworks_Text" = EXCLUDED."TargetFrameworks_Text";

    CALL "NuGet_SetSymbolFiles"("NuGet_CreateOrUpdatePackageVersion"."Feed_Id", "NuGet_CreateOrUpdatePackageVersion"."PackageVersion_Id", "NuGet_CreateOrUpdatePackageVersion"."SymbolFiles");
END
$$;

-- A .snupkg attached to a package version already in the feed: published at NuGet_Date, Length
-- bytes long, with its symbol files.
CREATE OR REPLACE PROCEDURE "NuGet_CreateOrUpdateSymbolPackage"("Feed_Id" integer, "PackageVersion_Id" integer, "NuGet_Date" timestamptz, "Length" bigint, "SymbolFiles" jsonb DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "NuGetSymbolPackageVersions23" ("Feed_Id", "Package_Size", "PackageVersion_Id", "Published_Date")
    VALUES ("NuGet_CreateOrUpdateSymbolPackage"."Feed_Id", coalesce("NuGet_CreateOrUpdateSymbolPackage"."Length", 0),
            "NuGet_CreateOrUpdateSymbolPackage"."PackageVersion_Id", coalesce("NuGet_CreateOrUpdateSymbolPackage"."NuGet_Date", now()))
    ON CONFLICT ON CONSTRAINT "PK__NuGetSymbolPackageVersions23"
    DO UPDATE SET "Package_Size" = EXCLUDED."Package_Size",
                  "Published_Date" = EXCLUDED."Published_Date";

    IF "NuGet_CreateOrUpdateSymbolPackage"."SymbolFiles" IS NOT NULL THEN
        CALL "NuGet_SetSymbolFiles"("NuGet_CreateOrUpdateSymbolPackage"."Feed_Id", "NuGet_CreateOrUpdateSymbolPackage"."PackageVersion_Id", "NuGet_CreateOrUpdateSymbolPackage"."SymbolFiles");
    END IF;
END
$$;

-- Removes the .snupkg of package NuGet_Id, version UniquePart (the normalized version text).
CREATE OR REPLACE PROCEDURE "NuGet_DeleteSymbolPackage"("Feed_Id" integer, "NuGet_Id" text, "UniquePart" text)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "NuGetSymbolPackageVersions23" SP
     WHERE SP."Feed_Id" = "NuGet_DeleteSymbolPackage"."Feed_Id"
       AND SP."PackageVersion_Id" IN (SELECT V."PackageVersion_Id"
                                        FROM "PackageVersionIds" V
                                             INNER JOIN "PackageNameIds" N
                                                     ON N."PackageName_Id" = V."PackageName_Id"
                                       WHERE N."Package_Name_Lower" = lower("NuGet_DeleteSymbolPackage"."NuGet_Id")
                                         AND lower(V."Package_Version") = lower("NuGet_DeleteSymbolPackage"."UniquePart"));
END
$$;

-- Every version of the feed for replication (nupkg), with the symbol packages (snupkg) when
-- Value1 is Y. Package_Hash is the strongest hash stored.
CREATE OR REPLACE FUNCTION "NuGet_GetFeedSyncPackages"("Feed_Id" integer, "Value1" boolean)
RETURNS TABLE ("MD5" bytea, "SHA1" bytea, "SHA256" bytea, "SHA512" bytea, "Feed_Id" integer, "File_Type" text, "Group_Name" text, "Package_Hash" bytea,
               "Package_Name" text, "Updated_Date" timestamptz, "Version_Text" text)
LANGUAGE sql
AS $$
    SELECT P."Hash_MD5_Bytes", P."Hash_SHA1_Bytes", P."Hash_SHA256_Bytes", P."Hash_SHA512_Bytes", P."Feed_Id", 'nupkg', coalesce(P."PackageGroup_Name", ''),
           coalesce(P."Hash_SHA512_Bytes", P."Hash_SHA256_Bytes", P."Hash_SHA1_Bytes", P."Hash_MD5_Bytes"), P."Package_Name", P."Published_Date", P."Package_Version"
      FROM "FeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "NuGet_GetFeedSyncPackages"."Feed_Id"
    UNION ALL
    SELECT NULL, NULL, NULL, NULL, SP."Feed_Id", 'snupkg', '', NULL, N."Package_Name", SP."Published_Date", V."Package_Version"
      FROM "NuGetSymbolPackageVersions23" SP
           INNER JOIN "PackageVersionIds" V
                   ON V."PackageVersion_Id" = SP."PackageVersion_Id"
           INNER JOIN "PackageNameIds" N
                   ON N."PackageName_Id" = V."PackageName_Id"
     WHERE SP."Feed_Id" = "NuGet_GetFeedSyncPackages"."Feed_Id"
       AND coalesce("NuGet_GetFeedSyncPackages"."Value1", false);
$$;

CREATE OR REPLACE FUNCTION "NuGet_GetLatestPackages"("Feed_Id" integer)
RETURNS SETOF "NuGetFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "NuGetFeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "NuGet_GetLatestPackages"."Feed_Id"
       AND P."LatestAbsoluteVersion_Indicator"
     ORDER BY P."Package_Name_Lower";
$$;

CREATE OR REPLACE FUNCTION "NuGet_GetLatestStablePackages"("Feed_Id" integer)
RETURNS SETOF "NuGetFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "NuGetFeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "NuGet_GetLatestStablePackages"."Feed_Id"
       AND P."LatestStableVersion_Indicator"
     ORDER BY P."Package_Name_Lower";
$$;

-- The symbol files a debugger asks for (signature, file name without regard to case, age).
CREATE OR REPLACE FUNCTION "NuGet_GetMatchingSymbols"("Feed_Id" integer, "Symbol_Id" bytea, "SymbolFileName_Text" text, "Symbol_Age" integer)
RETURNS SETOF "NuGetPackageSymbols23_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "NuGetPackageSymbols23_Extended" S
     WHERE S."Feed_Id" = "NuGet_GetMatchingSymbols"."Feed_Id"
       AND S."Symbol_Id" = "NuGet_GetMatchingSymbols"."Symbol_Id"
       AND lower(S."SymbolFileName_Text") = lower("NuGet_GetMatchingSymbols"."SymbolFileName_Text")
       AND ("NuGet_GetMatchingSymbols"."Symbol_Age" IS NULL OR S."Symbol_Age" = "NuGet_GetMatchingSymbols"."Symbol_Age");
$$;

-- The versions of package Package_Id (without regard to case), or only version Version_Text
-- (matched without regard to case).
CREATE OR REPLACE FUNCTION "NuGet_GetPackage"("Feed_Id" integer, "Package_Id" text, "Version_Text" text DEFAULT NULL)
RETURNS SETOF "NuGetFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "NuGetFeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "NuGet_GetPackage"."Feed_Id"
       AND P."Package_Name_Lower" = lower("NuGet_GetPackage"."Package_Id")
       AND ("NuGet_GetPackage"."Version_Text" IS NULL OR lower(P."Package_Version") = lower("NuGet_GetPackage"."Version_Text"))
     ORDER BY P."Published_Date", P."PackageVersion_Id";
$$;

-- The feed's package names, optionally only those starting with StartsWith_Text.
CREATE OR REPLACE FUNCTION "NuGet_GetPackageIds"("Feed_Id" integer, "StartsWith_Text" text DEFAULT NULL)
RETURNS TABLE ("Feed_Id" integer, "Package_Name" text)
LANGUAGE sql
AS $$
    SELECT FP."Feed_Id", N."Package_Name"
      FROM "FeedPackages" FP
           INNER JOIN "PackageNameIds" N
                   ON N."PackageName_Id" = FP."PackageName_Id"
     WHERE FP."Feed_Id" = "NuGet_GetPackageIds"."Feed_Id"
       AND ("NuGet_GetPackageIds"."StartsWith_Text" IS NULL OR starts_with(N."Package_Name_Lower", lower("NuGet_GetPackageIds"."StartsWith_Text")))
     ORDER BY N."Package_Name_Lower";
$$;

CREATE OR REPLACE FUNCTION "NuGet_GetPackageSymbols"("Feed_Id" integer, "PackageVersion_Id" integer)
RETURNS SETOF "NuGetPackageSymbols23_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "NuGetPackageSymbols23_Extended" S
     WHERE S."Feed_Id" = "NuGet_GetPackageSymbols"."Feed_Id"
       AND S."PackageVersion_Id" = "NuGet_GetPackageSymbols"."PackageVersion_Id";
$$;

-- Every version of the packages named in PackageIds_Psv (names separated by |, without regard
-- to case), or of all packages when it is null.
CREATE OR REPLACE FUNCTION "NuGet_GetPackages"("Feed_Id" integer, "PackageIds_Psv" text DEFAULT NULL)
RETURNS SETOF "NuGetFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "NuGetFeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "NuGet_GetPackages"."Feed_Id"
       AND ("NuGet_GetPackages"."PackageIds_Psv" IS NULL
            OR P."Package_Name_Lower" = ANY (string_to_array(lower("NuGet_GetPackages"."PackageIds_Psv"), '|')))
     ORDER BY P."Package_Name_Lower", P."Published_Date";
$$;

CREATE OR REPLACE FUNCTION "NuGet_GetSymbolPackage"("Feed_Id" integer, "Package_Id" text, "Version_Text" text)
RETURNS SETOF "NuGetSymbolPackageVersions23_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "NuGetSymbolPackageVersions23_Extended" SP
     WHERE SP."Feed_Id" = "NuGet_GetSymbolPackage"."Feed_Id"
       AND SP."Package_Name_Lower" = lower("NuGet_GetSymbolPackage"."Package_Id")
       AND lower(SP."Package_Version") = lower("NuGet_GetSymbolPackage"."Version_Text");
$$;

CREATE OR REPLACE FUNCTION "NuGet_GetSymbolPackageVersions"("Feed_Id" integer)
RETURNS SETOF "NuGetSymbolPackageVersions23_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "NuGetSymbolPackageVersions23_Extended" SP
     WHERE SP."Feed_Id" = "NuGet_GetSymbolPackageVersions"."Feed_Id"
     ORDER BY SP."Package_Name_Lower", SP."Published_Date";
$$;

-- Brings one version of a legacy feed into the feed as it was (counts, dates, hashes): the
-- version is added unless the feed has it already; the name id comes back in PackageName_Id.
-- Shared by the per-type import procedures below.
CREATE OR REPLACE PROCEDURE "FeedPackageVersions_ImportPackageVersion"(feed_id integer, type_name text, group_name text, package_name text, package_version text, qualifier text,
    published timestamptz, size bigint, downloads bigint, last_downloaded timestamptz, cached boolean, listed boolean, manifest bytea,
    md5 bytea, sha1 bytea, sha256 bytea, sha512 bytea, INOUT name_id integer, INOUT version_id integer)
LANGUAGE plpgsql
AS $$
BEGIN
    CALL "PackageNameIds_GetOrCreatePackageNameId"(type_name, group_name, package_name, true, name_id);
    CALL "PackageVersionIds_GetOrCreatePackageVersionId"(name_id, package_version, qualifier, true, version_id);

    INSERT INTO "FeedPackageVersions" ("Cached_Indicator", "Download_Count", "Feed_Id", "Hash_MD5_Bytes", "Hash_SHA1_Bytes", "Hash_SHA256_Bytes", "Hash_SHA512_Bytes",
                                       "LastDownloaded_Date", "Listed_Indicator", "Manifest_Bytes", "Package_Size", "PackageVersion_Id", "Published_Date")
    VALUES (coalesce(cached, false), coalesce(downloads, 0), feed_id, md5, sha1, sha256, sha512, last_downloaded, coalesce(listed, true), manifest,
            coalesce(size, 0), version_id, coalesce(published, now()))
    ON CONFLICT ON CONSTRAINT "PK__FeedPackageVersions" DO NOTHING;

    INSERT INTO "FeedPackages" ("Feed_Id", "Latest_Package_Version", "LatestStable_Package_Version", "PackageName_Id", "Total_Download_Count")
    VALUES (feed_id, package_version, NULL, name_id, 0)
    ON CONFLICT ON CONSTRAINT "PK__FeedPackages" DO NOTHING;

    UPDATE "FeedPackages" FP
       SET "Total_Download_Count" = (SELECT coalesce(sum(FPV."Download_Count"), 0)
                                       FROM "FeedPackageVersions" FPV
                                            INNER JOIN "PackageVersionIds" V
                                                    ON V."PackageVersion_Id" = FPV."PackageVersion_Id"
                                      WHERE FPV."Feed_Id" = feed_id
                                        AND V."PackageName_Id" = name_id)
     WHERE FP."Feed_Id" = feed_id
       AND FP."PackageName_Id" = name_id;
END
$$;

CREATE OR REPLACE PROCEDURE "NuGet_ImportPackageVersion"("Feed_Id" integer, "PackageType_Name" text, "PackageGroup_Name" text, "Package_Name" text, "Package_Version" text,
    "Qualifier_Text" text, "Published_Date" timestamptz, "Package_Size" bigint, "Download_Count" bigint, "LastDownloaded_Date" timestamptz, "Cached_Indicator" boolean,
    "Listed_Indicator" boolean, "Manifest_Bytes" bytea, "Hash_MD5_Bytes" bytea, "Hash_SHA1_Bytes" bytea, "Hash_SHA256_Bytes" bytea, "Hash_SHA512_Bytes" bytea,
    "Symbols_Indicator" boolean, "Source_Indicator" boolean, "TargetFrameworks_Text" text, "Symbols_Table" jsonb, INOUT "PackageName_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    version_id integer;
BEGIN
    CALL "FeedPackageVersions_ImportPackageVersion"("NuGet_ImportPackageVersion"."Feed_Id", "NuGet_ImportPackageVersion"."PackageType_Name",
        "NuGet_ImportPackageVersion"."PackageGroup_Name", "NuGet_ImportPackageVersion"."Package_Name", "NuGet_ImportPackageVersion"."Package_Version",
        "NuGet_ImportPackageVersion"."Qualifier_Text", "NuGet_ImportPackageVersion"."Published_Date", "NuGet_ImportPackageVersion"."Package_Size",
        "NuGet_ImportPackageVersion"."Download_Count", "NuGet_ImportPackageVersion"."LastDownloaded_Date", "NuGet_ImportPackageVersion"."Cached_Indicator",
        "NuGet_ImportPackageVersion"."Listed_Indicator", "NuGet_ImportPackageVersion"."Manifest_Bytes", "NuGet_ImportPackageVersion"."Hash_MD5_Bytes",
        "NuGet_ImportPackageVersion"."Hash_SHA1_Bytes", "NuGet_ImportPackageVersion"."Hash_SHA256_Bytes", "NuGet_ImportPackageVersion"."Hash_SHA512_Bytes",
        "NuGet_ImportPackageVersion"."PackageName_Id", version_id);

    CALL "NuGet_CreateOrUpdatePackageVersion"("NuGet_ImportPackageVersion"."Feed_Id", version_id, "NuGet_ImportPackageVersion"."Symbols_Indicator",
        "NuGet_ImportPackageVersion"."Source_Indicator", "NuGet_ImportPackageVersion"."TargetFrameworks_Text", "NuGet_ImportPackageVersion"."Symbols_Table");
END
$$;

-- Universal packages.

CREATE OR REPLACE VIEW "UniversalFeedPackageVersions_Extended" AS
SELECT P.*,
       N."Package_Name_Lower",
       N."PackageGroup_Name_Lower",
       U."Constructed_Date",
       coalesce(U."Virtual_Indicator", false) AS "Virtual_Indicator"
  FROM "FeedPackageVersions_Extended" P
       INNER JOIN "PackageNameIds" N
               ON N."PackageName_Id" = P."PackageName_Id"
       LEFT JOIN "UniversalFeedPackageVersions" U
              ON U."Feed_Id" = P."Feed_Id"
             AND U."PackageVersion_Id" = P."PackageVersion_Id";

-- Whether the version is virtual (a .vpack built on request) and when it was last built.
CREATE OR REPLACE PROCEDURE "Universal_CreateOrUpdatePackageVersion"("Feed_Id" integer, "PackageVersion_Id" integer, "Virtual_Indicator" boolean, "Constructed_Date" timestamptz DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "UniversalFeedPackageVersions" ("Constructed_Date", "Feed_Id", "PackageVersion_Id", "Virtual_Indicator")
    VALUES ("Universal_CreateOrUpdatePackageVersion"."Constructed_Date", "Universal_CreateOrUpdatePackageVersion"."Feed_Id",
            "Universal_CreateOrUpdatePackageVersion"."PackageVersion_Id", coalesce("Universal_CreateOrUpdatePackageVersion"."Virtual_Indicator", false))
    ON CONFLICT ON CONSTRAINT "PK__UniversalFeedPackageVersions"
    DO UPDATE SET "Virtual_Indicator" = EXCLUDED."Virtual_Indicator",
                  "Constructed_Date" = coalesce(EXCLUDED."Constructed_Date", "UniversalFeedPackageVersions"."Constructed_Date");
END
$$;

CREATE OR REPLACE PROCEDURE "Universal_SetConstructed"("Feed_Id" integer, "PackageVersion_Id" integer, "Constructed_Date" timestamptz)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "UniversalFeedPackageVersions" U
       SET "Constructed_Date" = coalesce("Universal_SetConstructed"."Constructed_Date", now())
     WHERE U."Feed_Id" = "Universal_SetConstructed"."Feed_Id"
       AND U."PackageVersion_Id" = "Universal_SetConstructed"."PackageVersion_Id";
END
$$;

-- The latest version of each package (see FeedPackageVersions_GetLatestPackageVersions).
CREATE OR REPLACE FUNCTION "Universal_GetLatestPackageVersions"("Feed_Id" integer, "StableOnly_Indicator" boolean, "SearchTerm_Text" text)
RETURNS SETOF "UniversalFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT U.*
      FROM "FeedPackageVersions_GetLatestPackageVersions"("Universal_GetLatestPackageVersions"."Feed_Id", "Universal_GetLatestPackageVersions"."StableOnly_Indicator",
                                                          "Universal_GetLatestPackageVersions"."SearchTerm_Text") L
           INNER JOIN "UniversalFeedPackageVersions_Extended" U
                   ON U."Feed_Id" = L."Feed_Id"
                  AND U."PackageVersion_Id" = L."PackageVersion_Id"
     ORDER BY U."PackageGroup_Name_Lower" NULLS FIRST, U."Package_Name_Lower";
$$;

-- The number of packages (names) of the feed, or of versions when IncludeVersions_Indicator is Y.
CREATE OR REPLACE PROCEDURE "Universal_GetPackageCount"("Feed_Id" integer, "IncludeVersions_Indicator" boolean, INOUT "Package_Count" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF coalesce("Universal_GetPackageCount"."IncludeVersions_Indicator", false) THEN
        SELECT count(*) INTO "Universal_GetPackageCount"."Package_Count"
          FROM "FeedPackageVersions" FPV
         WHERE FPV."Feed_Id" = "Universal_GetPackageCount"."Feed_Id";
    ELSE
        SELECT count(*) INTO "Universal_GetPackageCount"."Package_Count"
          FROM "FeedPackages" FP
         WHERE FP."Feed_Id" = "Universal_GetPackageCount"."Feed_Id";
    END IF;
END
$$;

CREATE OR REPLACE FUNCTION "Universal_GetPackageVersion"("Feed_Id" integer, "PackageVersion_Id" integer, "PackageType_Name" text DEFAULT NULL, "PackageGroup_Name" text DEFAULT NULL,
    "Package_Name" text DEFAULT NULL, "Package_Version" text DEFAULT NULL, "Qualifier_Text" text DEFAULT NULL)
RETURNS SETOF "UniversalFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT U.*
      FROM "FeedPackageVersions_GetPackageVersion"("Universal_GetPackageVersion"."Feed_Id", "Universal_GetPackageVersion"."PackageVersion_Id",
               "Universal_GetPackageVersion"."PackageType_Name", "Universal_GetPackageVersion"."PackageGroup_Name", "Universal_GetPackageVersion"."Package_Name",
               "Universal_GetPackageVersion"."Package_Version", "Universal_GetPackageVersion"."Qualifier_Text") P
           INNER JOIN "UniversalFeedPackageVersions_Extended" U
                   ON U."Feed_Id" = P."Feed_Id"
                  AND U."PackageVersion_Id" = P."PackageVersion_Id";
$$;

-- The versions of the feed: all, of one group, of one package (group and name without regard to
-- case, an empty group being none, a null group or "*" any group), or one version of it.
CREATE OR REPLACE FUNCTION "Universal_GetPackageVersions"("Feed_Id" integer, "Group_Name" text DEFAULT NULL, "Package_Name" text DEFAULT NULL, "Version_Text" text DEFAULT NULL)
RETURNS SETOF "UniversalFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "UniversalFeedPackageVersions_Extended" U
     WHERE U."Feed_Id" = "Universal_GetPackageVersions"."Feed_Id"
       AND ("Universal_GetPackageVersions"."Group_Name" IS NULL OR "Universal_GetPackageVersions"."Group_Name" = '*' OR U."PackageGroup_Name_Lower" IS NOT DISTINCT FROM lower(nullif("Universal_GetPackageVersions"."Group_Name", '')))
       AND ("Universal_GetPackageVersions"."Package_Name" IS NULL OR U."Package_Name_Lower" = lower("Universal_GetPackageVersions"."Package_Name"))
       AND ("Universal_GetPackageVersions"."Version_Text" IS NULL OR U."Package_Version" = "Universal_GetPackageVersions"."Version_Text")
     ORDER BY U."PackageGroup_Name_Lower" NULLS FIRST, U."Package_Name_Lower", U."Published_Date" DESC;
$$;

CREATE OR REPLACE PROCEDURE "Universal_ImportPackageVersion"("Feed_Id" integer, "PackageType_Name" text, "PackageGroup_Name" text, "Package_Name" text, "Package_Version" text,
    "Qualifier_Text" text, "Published_Date" timestamptz, "Package_Size" bigint, "Download_Count" bigint, "LastDownloaded_Date" timestamptz, "Cached_Indicator" boolean,
    "Listed_Indicator" boolean, "Manifest_Bytes" bytea, "Hash_MD5_Bytes" bytea, "Hash_SHA1_Bytes" bytea, "Hash_SHA256_Bytes" bytea, "Hash_SHA512_Bytes" bytea,
    "Virtual_Indicator" boolean, "Constructed_Date" timestamptz, INOUT "PackageName_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    version_id integer;
BEGIN
    CALL "FeedPackageVersions_ImportPackageVersion"("Universal_ImportPackageVersion"."Feed_Id", "Universal_ImportPackageVersion"."PackageType_Name",
        "Universal_ImportPackageVersion"."PackageGroup_Name", "Universal_ImportPackageVersion"."Package_Name", "Universal_ImportPackageVersion"."Package_Version",
        "Universal_ImportPackageVersion"."Qualifier_Text", "Universal_ImportPackageVersion"."Published_Date", "Universal_ImportPackageVersion"."Package_Size",
        "Universal_ImportPackageVersion"."Download_Count", "Universal_ImportPackageVersion"."LastDownloaded_Date", "Universal_ImportPackageVersion"."Cached_Indicator",
        "Universal_ImportPackageVersion"."Listed_Indicator", "Universal_ImportPackageVersion"."Manifest_Bytes", "Universal_ImportPackageVersion"."Hash_MD5_Bytes",
        "Universal_ImportPackageVersion"."Hash_SHA1_Bytes", "Universal_ImportPackageVersion"."Hash_SHA256_Bytes", "Universal_ImportPackageVersion"."Hash_SHA512_Bytes",
        "Universal_ImportPackageVersion"."PackageName_Id", version_id);

    CALL "Universal_CreateOrUpdatePackageVersion"("Universal_ImportPackageVersion"."Feed_Id", version_id, "Universal_ImportPackageVersion"."Virtual_Indicator",
        "Universal_ImportPackageVersion"."Constructed_Date");
END
$$;

-- npm dist-tags. A removed tag keeps its row with a Deleted_Date, so replication can remove it
-- on the other side too.

CREATE OR REPLACE VIEW "NpmFeedPackageTags_Extended" AS
SELECT T."Deleted_Date",
       T."Feed_Id",
       T."Modified_Date",
       N."Package_Name",
       N."PackageGroup_Name",
       T."PackageName_Id",
       T."Tag_Name",
       T."Tag_Version"
  FROM "NpmFeedPackageTags" T
       INNER JOIN "PackageNameIds" N
               ON N."PackageName_Id" = T."PackageName_Id";

-- The tags of one package (Name_Id) or of the whole feed: the current ones, or the removed ones
-- when IsPrerelease is Y. Value3 and IsDeprecated filter nothing.
CREATE OR REPLACE FUNCTION "Npm_GetPackageTags"("Feed_Id" integer, "Name_Id" integer DEFAULT NULL, "IsPrerelease" boolean DEFAULT NULL, "Value3" boolean DEFAULT NULL, "IsDeprecated" text DEFAULT NULL)
RETURNS SETOF "NpmFeedPackageTags_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "NpmFeedPackageTags_Extended" T
     WHERE T."Feed_Id" = "Npm_GetPackageTags"."Feed_Id"
       AND ("Npm_GetPackageTags"."Name_Id" IS NULL OR T."PackageName_Id" = "Npm_GetPackageTags"."Name_Id")
       AND (T."Deleted_Date" IS NOT NULL) = coalesce("Npm_GetPackageTags"."IsPrerelease", false)
     ORDER BY T."PackageName_Id", T."Tag_Name";
$$;

-- Points the tag at Tag_Version (as of Npm_Date, now when none); a null version removes it.
CREATE OR REPLACE PROCEDURE "Npm_SetTagVersion"("Feed_Id" integer, "Name_Id" integer, "Tag_Name" text, "Tag_Version" text, "Npm_Date" timestamptz DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Npm_SetTagVersion"."Tag_Version" IS NULL THEN
        UPDATE "NpmFeedPackageTags" T
           SET "Deleted_Date" = coalesce("Npm_SetTagVersion"."Npm_Date", now()),
               "Modified_Date" = coalesce("Npm_SetTagVersion"."Npm_Date", now())
         WHERE T."Feed_Id" = "Npm_SetTagVersion"."Feed_Id"
           AND T."PackageName_Id" = "Npm_SetTagVersion"."Name_Id"
           AND T."Tag_Name" = "Npm_SetTagVersion"."Tag_Name"
           AND T."Deleted_Date" IS NULL;
    ELSE
        INSERT INTO "NpmFeedPackageTags" ("Deleted_Date", "Feed_Id", "Modified_Date", "PackageName_Id", "Tag_Name", "Tag_Version")
        VALUES (NULL, "Npm_SetTagVersion"."Feed_Id", coalesce("Npm_SetTagVersion"."Npm_Date", now()), "Npm_SetTagVersion"."Name_Id",
                "Npm_SetTagVersion"."Tag_Name", "Npm_SetTagVersion"."Tag_Version")
        ON CONFLICT ON CONSTRAINT "PK__NpmFeedPackageTags"
        DO UPDATE SET "Tag_Version" = EXCLUDED."Tag_Version",
                      "Modified_Date" = EXCLUDED."Modified_Date",
                      "Deleted_Date" = NULL;
    END IF;
END
$$;

-- Apk: the package checksum of each version (the Q1... value of the APKINDEX).

CREATE OR REPLACE VIEW "ApkFeedPackageVersions_Extended" AS
SELECT P.*,
       N."Package_Name_Lower",
       coalesce(P."Package_Version" = FP."Latest_Package_Version", false) AS "LatestAbsoluteVersion_Indicator",
       coalesce(P."Package_Version" = FP."LatestStable_Package_Version", false) AS "LatestStableVersion_Indicator",
       A."Checksum_Bytes"
  FROM "FeedPackageVersions_Extended" P
       INNER JOIN "PackageNameIds" N
               ON N."PackageName_Id" = P."PackageName_Id"
       LEFT JOIN "FeedPackages" FP
              ON FP."Feed_Id" = P."Feed_Id"
             AND FP."PackageName_Id" = P."PackageName_Id"
       LEFT JOIN "ApkFeedPackageVersions" A
              ON A."Feed_Id" = P."Feed_Id"
             AND A."PackageVersion_Id" = P."PackageVersion_Id";

CREATE OR REPLACE PROCEDURE "Apk_CreateOrUpdatePackageVersion"("Feed_Id" integer, "PackageVersion_Id" integer, "Checksum" bytea)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "ApkFeedPackageVersions" ("Checksum_Bytes", "Feed_Id", "PackageVersion_Id")
    VALUES ("Apk_CreateOrUpdatePackageVersion"."Checksum", "Apk_CreateOrUpdatePackageVersion"."Feed_Id", "Apk_CreateOrUpdatePackageVersion"."PackageVersion_Id")
    ON CONFLICT ON CONSTRAINT "PK__ApkFeedPackageVersions"
    DO UPDATE SET "Checksum_Bytes" = EXCLUDED."Checksum_Bytes";
END
$$;

CREATE OR REPLACE FUNCTION "Apk_GetLatestPackageVersions"("Feed_Id" integer, "StableOnly" boolean, "SearchTerm" text)
RETURNS SETOF "ApkFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT A.*
      FROM "FeedPackageVersions_GetLatestPackageVersions"("Apk_GetLatestPackageVersions"."Feed_Id", "Apk_GetLatestPackageVersions"."StableOnly", "Apk_GetLatestPackageVersions"."SearchTerm") L
           INNER JOIN "ApkFeedPackageVersions_Extended" A
                   ON A."Feed_Id" = L."Feed_Id"
                  AND A."PackageVersion_Id" = L."PackageVersion_Id"
     ORDER BY A."Package_Name_Lower";
$$;

CREATE OR REPLACE FUNCTION "Apk_GetPackageFromFileName"("Feed_Id" integer, "File_Name" text)
RETURNS SETOF "ApkFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT A.*
      FROM "FeedPackageVersions_GetPackageFromFileName"("Apk_GetPackageFromFileName"."Feed_Id", "Apk_GetPackageFromFileName"."File_Name") P
           INNER JOIN "ApkFeedPackageVersions_Extended" A
                   ON A."Feed_Id" = P."Feed_Id"
                  AND A."PackageVersion_Id" = P."PackageVersion_Id";
$$;

-- By id (Id_Id), or by type, group, name, version and qualifier.
CREATE OR REPLACE FUNCTION "Apk_GetPackageVersion"("Feed_Id" integer, "Id_Id" integer, "Type" text DEFAULT NULL, "Group" text DEFAULT NULL, "Name_Name" text DEFAULT NULL,
    "Version" text DEFAULT NULL, "Qualifier" text DEFAULT NULL)
RETURNS SETOF "ApkFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT A.*
      FROM "FeedPackageVersions_GetPackageVersion"("Apk_GetPackageVersion"."Feed_Id", "Apk_GetPackageVersion"."Id_Id", "Apk_GetPackageVersion"."Type", "Apk_GetPackageVersion"."Group",
               "Apk_GetPackageVersion"."Name_Name", "Apk_GetPackageVersion"."Version", "Apk_GetPackageVersion"."Qualifier") P
           INNER JOIN "ApkFeedPackageVersions_Extended" A
                   ON A."Feed_Id" = P."Feed_Id"
                  AND A."PackageVersion_Id" = P."PackageVersion_Id";
$$;

-- Value1 is the name id; else Value2, Value3 and Value4 are the type, group and name.
CREATE OR REPLACE FUNCTION "Apk_GetPackageVersions"("Feed_Id" integer, "Value1" integer DEFAULT NULL, "Value2" text DEFAULT NULL, "Value3" text DEFAULT NULL, "Value4" text DEFAULT NULL)
RETURNS SETOF "ApkFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT A.*
      FROM "FeedPackageVersions_GetPackageVersions"("Apk_GetPackageVersions"."Feed_Id", "Apk_GetPackageVersions"."Value1", "Apk_GetPackageVersions"."Value2",
                                                    "Apk_GetPackageVersions"."Value3", "Apk_GetPackageVersions"."Value4") P
           INNER JOIN "ApkFeedPackageVersions_Extended" A
                   ON A."Feed_Id" = P."Feed_Id"
                  AND A."PackageVersion_Id" = P."PackageVersion_Id"
     ORDER BY A."PackageName_Id", A."Published_Date" DESC;
$$;

-- The versions built for one architecture: Value1 is the qualifier (arch=...).
CREATE OR REPLACE FUNCTION "Apk_GetPackageVersionsByQualifier"("Feed_Id" integer, "Value1" text)
RETURNS SETOF "ApkFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ApkFeedPackageVersions_Extended" A
     WHERE A."Feed_Id" = "Apk_GetPackageVersionsByQualifier"."Feed_Id"
       AND A."Qualifier_Text" = "Apk_GetPackageVersionsByQualifier"."Value1"
     ORDER BY A."Package_Name_Lower", A."Published_Date" DESC;
$$;

-- Maven: a version's artifact files share name and version; the POM is the file of the version
-- that has a manifest.

CREATE OR REPLACE VIEW "MavenFeedPackageVersions_Extended" AS
SELECT P.*,
       POM."Manifest_Bytes" AS "PomFile_Manifest_Bytes",
       POM."PackageVersion_Id" AS "PomFile_PackageVersion_Id"
  FROM "FeedPackageVersions_Extended" P
       LEFT JOIN LATERAL (SELECT FPV."Manifest_Bytes", FPV."PackageVersion_Id"
                            FROM "FeedPackageVersions" FPV
                                 INNER JOIN "PackageVersionIds" V
                                         ON V."PackageVersion_Id" = FPV."PackageVersion_Id"
                           WHERE FPV."Feed_Id" = P."Feed_Id"
                             AND V."PackageName_Id" = P."PackageName_Id"
                             AND V."Package_Version" = P."Package_Version"
                             AND FPV."Manifest_Bytes" IS NOT NULL
                           ORDER BY (V."Qualifier_Text" IS NULL) DESC, V."PackageVersion_Id"
                           LIMIT 1) POM
              ON true;

-- The versions whose group is Search_Path or lies under it (group parts separated by . or /,
-- without regard to case); all of them when Search_Path is empty.
CREATE OR REPLACE FUNCTION "Maven_FindPackageVersionsByGroup"("Feed_Id" integer, "Search_Path" text)
RETURNS SETOF "MavenFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "MavenFeedPackageVersions_Extended" M
     WHERE M."Feed_Id" = "Maven_FindPackageVersionsByGroup"."Feed_Id"
       AND (nullif("Maven_FindPackageVersionsByGroup"."Search_Path", '') IS NULL
            OR lower(replace(M."PackageGroup_Name", '/', '.')) = lower(replace(trim(BOTH '/' FROM "Maven_FindPackageVersionsByGroup"."Search_Path"), '/', '.'))
            OR starts_with(lower(replace(M."PackageGroup_Name", '/', '.')), lower(replace(trim(BOTH '/' FROM "Maven_FindPackageVersionsByGroup"."Search_Path"), '/', '.')) || '.'))
     ORDER BY M."PackageGroup_Name", M."Package_Name", M."Published_Date";
$$;

CREATE OR REPLACE FUNCTION "Maven_GetLatestPackageVersions"("Feed_Id" integer, "StableOnly" boolean, "SearchTerm" text)
RETURNS SETOF "MavenFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT M.*
      FROM "FeedPackageVersions_GetLatestPackageVersions"("Maven_GetLatestPackageVersions"."Feed_Id", "Maven_GetLatestPackageVersions"."StableOnly", "Maven_GetLatestPackageVersions"."SearchTerm") L
           INNER JOIN "MavenFeedPackageVersions_Extended" M
                   ON M."Feed_Id" = L."Feed_Id"
                  AND M."PackageVersion_Id" = L."PackageVersion_Id"
     ORDER BY M."PackageGroup_Name", M."Package_Name";
$$;

CREATE OR REPLACE FUNCTION "Maven_GetPackageVersion"("Feed_Id" integer, "Id_Id" integer, "Type" text DEFAULT NULL, "Group" text DEFAULT NULL, "Name_Name" text DEFAULT NULL,
    "Version" text DEFAULT NULL, "Qualifier" text DEFAULT NULL)
RETURNS SETOF "MavenFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT M.*
      FROM "FeedPackageVersions_GetPackageVersion"("Maven_GetPackageVersion"."Feed_Id", "Maven_GetPackageVersion"."Id_Id", "Maven_GetPackageVersion"."Type", "Maven_GetPackageVersion"."Group",
               "Maven_GetPackageVersion"."Name_Name", "Maven_GetPackageVersion"."Version", "Maven_GetPackageVersion"."Qualifier") P
           INNER JOIN "MavenFeedPackageVersions_Extended" M
                   ON M."Feed_Id" = P."Feed_Id"
                  AND M."PackageVersion_Id" = P."PackageVersion_Id";
$$;

-- The versions of one name: by id (Name_Id), or by type (Maven_Type), group (Value3) and name.
CREATE OR REPLACE FUNCTION "Maven_GetPackageVersions"("Feed_Id" integer, "Name_Id" integer DEFAULT NULL, "Maven_Type" text DEFAULT NULL, "Value3" text DEFAULT NULL, "Maven_Name" text DEFAULT NULL)
RETURNS SETOF "MavenFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT M.*
      FROM "FeedPackageVersions_GetPackageVersions"("Maven_GetPackageVersions"."Feed_Id", "Maven_GetPackageVersions"."Name_Id", "Maven_GetPackageVersions"."Maven_Type",
                                                    "Maven_GetPackageVersions"."Value3", "Maven_GetPackageVersions"."Maven_Name") P
           INNER JOIN "MavenFeedPackageVersions_Extended" M
                   ON M."Feed_Id" = P."Feed_Id"
                  AND M."PackageVersion_Id" = P."PackageVersion_Id"
     ORDER BY M."PackageName_Id", M."Published_Date" DESC;
$$;

-- RubyGems: the links of a gem (from its gemspec).

CREATE OR REPLACE PROCEDURE "RubyGems_CreateOrUpdatePackage"("Feed_Id" integer, "PackageName_Id" integer, "Project_Url" text, "Homepage_Url" text, "Wiki_Url" text,
    "Documentation_Url" text, "MailingList_Url" text, "SourceCode_Url" text, "BugTracker_Url" text)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "RubyGemFeedPackages" ("BugTracker_Url", "Documentation_Url", "Feed_Id", "Homepage_Url", "MailingList_Url", "PackageName_Id", "Project_Url", "SourceCode_Url", "Wiki_Url")
    VALUES ("RubyGems_CreateOrUpdatePackage"."BugTracker_Url", "RubyGems_CreateOrUpdatePackage"."Documentation_Url", "RubyGems_CreateOrUpdatePackage"."Feed_Id",
            "RubyGems_CreateOrUpdatePackage"."Homepage_Url", "RubyGems_CreateOrUpdatePackage"."MailingList_Url", "RubyGems_CreateOrUpdatePackage"."PackageName_Id",
            "RubyGems_CreateOrUpdatePackage"."Project_Url", "RubyGems_CreateOrUpdatePackage"."SourceCode_Url", "RubyGems_CreateOrUpdatePackage"."Wiki_Url")
    ON CONFLICT ON CONSTRAINT "PK__RubyGemFeedPackages"
    DO UPDATE SET "BugTracker_Url" = EXCLUDED."BugTracker_Url",
                  "Documentation_Url" = EXCLUDED."Documentation_Url",
                  "Homepage_Url" = EXCLUDED."Homepage_Url",
                  "MailingList_Url" = EXCLUDED."MailingList_Url",
                  "Project_Url" = EXCLUDED."Project_Url",
                  "SourceCode_Url" = EXCLUDED."SourceCode_Url",
                  "Wiki_Url" = EXCLUDED."Wiki_Url";
END
$$;

-- The gem's links by name (without regard to case).
CREATE OR REPLACE FUNCTION "RubyGems_GetGem"("Feed_Id" integer, "Package_Name" text)
RETURNS SETOF "RubyGemFeedPackages"
LANGUAGE sql
AS $$
    SELECT R.*
      FROM "RubyGemFeedPackages" R
           INNER JOIN "PackageNameIds" N
                   ON N."PackageName_Id" = R."PackageName_Id"
     WHERE R."Feed_Id" = "RubyGems_GetGem"."Feed_Id"
       AND N."Package_Name_Lower" = lower("RubyGems_GetGem"."Package_Name")
     LIMIT 1;
$$;

-- Rpm: the repodata files (primary, filelists, other, modules) last written for the feed; the
-- feed is marked dirty when its packages change, so the files are written again.

CREATE OR REPLACE FUNCTION "Rpm_GetRepositoryData"("Feed_Id" integer)
RETURNS SETOF "RpmRepositoryData"
LANGUAGE sql
AS $$
    SELECT * FROM "RpmRepositoryData" R WHERE R."Feed_Id" = "Rpm_GetRepositoryData"."Feed_Id" ORDER BY R."DataType_Name";
$$;

-- Value1 is the data type (the file's name); a new revision, no longer dirty.
CREATE OR REPLACE PROCEDURE "Rpm_SetRepositoryData"("Feed_Id" integer, "Value1" text, "CompressedSHA256" bytea, "UncompressedSHA256" bytea, "CompressedLength" bigint, "UncompressedLength" bigint)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "RpmRepositoryData" ("Data_Size", "DataType_Name", "DirtySince_Date", "Feed_Id", "Generated_Date", "Open_Data_Size", "Open_SHA256_Bytes", "Revision_Number", "SHA256_Bytes")
    VALUES ("Rpm_SetRepositoryData"."CompressedLength", "Rpm_SetRepositoryData"."Value1", NULL, "Rpm_SetRepositoryData"."Feed_Id", now(),
            "Rpm_SetRepositoryData"."UncompressedLength", "Rpm_SetRepositoryData"."UncompressedSHA256", 1, "Rpm_SetRepositoryData"."CompressedSHA256")
    ON CONFLICT ON CONSTRAINT "PK__RpmRepositoryData"
    DO UPDATE SET "Data_Size" = EXCLUDED."Data_Size",
                  "DirtySince_Date" = NULL,
                  "Generated_Date" = EXCLUDED."Generated_Date",
                  "Open_Data_Size" = EXCLUDED."Open_Data_Size",
                  "Open_SHA256_Bytes" = EXCLUDED."Open_SHA256_Bytes",
                  "Revision_Number" = "RpmRepositoryData"."Revision_Number" + 1,
                  "SHA256_Bytes" = EXCLUDED."SHA256_Bytes";
END
$$;

-- Keeps the first time the feed became dirty.
CREATE OR REPLACE PROCEDURE "Rpm_SetRepositoryDataDirty"("Feed_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "RpmRepositoryData" R
       SET "DirtySince_Date" = coalesce(R."DirtySince_Date", now())
     WHERE R."Feed_Id" = "Rpm_SetRepositoryDataDirty"."Feed_Id";
END
$$;
