-- OpenVSX feeds: the package versions of a feed with the marketplace extension id of each name
-- (the id an editor's gallery client asks for), by name, version, qualifier (the target
-- platform) or extension id.

CREATE TABLE IF NOT EXISTS "MarketplaceExtensionIds"
(
    "ExtensionId_Text" uuid NOT NULL,
    "PackageName_Id" integer NOT NULL,
    CONSTRAINT "PK__MarketplaceExtensionIds" PRIMARY KEY ("PackageName_Id")
);

CREATE OR REPLACE VIEW "OpenVsxFeedPackageVersions_Extended" AS
SELECT P.*,
       M."ExtensionId_Text"
  FROM "FeedPackageVersions_Extended" P
       LEFT JOIN "MarketplaceExtensionIds" M
              ON M."PackageName_Id" = P."PackageName_Id";

-- A name gets its extension id once, when its first version is added.
CREATE OR REPLACE PROCEDURE "MarketplaceExtensionIds_EnsureExtensionId"("PackageName_Id" integer)
LANGUAGE sql
AS $$
    INSERT INTO "MarketplaceExtensionIds" ("ExtensionId_Text", "PackageName_Id")
    VALUES (gen_random_uuid(), "MarketplaceExtensionIds_EnsureExtensionId"."PackageName_Id")
    ON CONFLICT ("PackageName_Id") DO NOTHING;
$$;

-- As FeedPackageVersions_GetPackageVersions: by name id, or by type and (without regard to case)
-- group and name; every version of the feed when neither is given.
CREATE OR REPLACE FUNCTION "OpenVsx_GetPackageVersions"("Feed_Id" integer, "PackageName_Id" integer DEFAULT NULL, "PackageType_Name" text DEFAULT NULL, "PackageGroup_Name" text DEFAULT NULL, "Package_Name" text DEFAULT NULL)
RETURNS SETOF "OpenVsxFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "OpenVsxFeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "OpenVsx_GetPackageVersions"."Feed_Id"
       AND ("OpenVsx_GetPackageVersions"."PackageName_Id" IS NULL OR P."PackageName_Id" = "OpenVsx_GetPackageVersions"."PackageName_Id")
       AND ("OpenVsx_GetPackageVersions"."PackageType_Name" IS NULL OR P."PackageType_Name" = "OpenVsx_GetPackageVersions"."PackageType_Name")
       AND ("OpenVsx_GetPackageVersions"."Package_Name" IS NULL
            OR (lower(P."Package_Name") = lower("OpenVsx_GetPackageVersions"."Package_Name")
                AND lower(P."PackageGroup_Name") IS NOT DISTINCT FROM lower(nullif("OpenVsx_GetPackageVersions"."PackageGroup_Name", ''))))
     ORDER BY P."PackageName_Id", P."Published_Date" DESC, P."PackageVersion_Id" DESC;
$$;

-- One version (with its platform in Qualifier_Text), by id or by type, group, name, version and
-- qualifier.
CREATE OR REPLACE FUNCTION "OpenVsx_GetPackageVersion"("Feed_Id" integer, "PackageVersion_Id" integer, "PackageType_Name" text DEFAULT NULL, "PackageGroup_Name" text DEFAULT NULL, "Package_Name" text DEFAULT NULL, "Package_Version" text DEFAULT NULL, "Qualifier_Text" text DEFAULT NULL)
RETURNS SETOF "OpenVsxFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "OpenVsxFeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "OpenVsx_GetPackageVersion"."Feed_Id"
       AND (P."PackageVersion_Id" = "OpenVsx_GetPackageVersion"."PackageVersion_Id"
            OR ("OpenVsx_GetPackageVersion"."PackageVersion_Id" IS NULL
                AND P."PackageType_Name" = "OpenVsx_GetPackageVersion"."PackageType_Name"
                AND lower(P."Package_Name") = lower("OpenVsx_GetPackageVersion"."Package_Name")
                AND lower(P."PackageGroup_Name") IS NOT DISTINCT FROM lower(nullif("OpenVsx_GetPackageVersion"."PackageGroup_Name", ''))
                AND P."Package_Version" = "OpenVsx_GetPackageVersion"."Package_Version"
                AND P."Qualifier_Text" IS NOT DISTINCT FROM nullif("OpenVsx_GetPackageVersion"."Qualifier_Text", '')))
     LIMIT 1;
$$;

-- The latest version of each name (every platform's file of it), as FeedPackages records them (the
-- stable one with StableOnly_Indicator), optionally only names containing SearchTerm_Text.
CREATE OR REPLACE FUNCTION "OpenVsx_GetLatestPackageVersions"("Feed_Id" integer, "StableOnly_Indicator" boolean DEFAULT NULL, "SearchTerm_Text" text DEFAULT NULL)
RETURNS SETOF "OpenVsxFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT P.*
      FROM "OpenVsxFeedPackageVersions_Extended" P
           LEFT JOIN "FeedPackages" FP
                  ON FP."Feed_Id" = P."Feed_Id"
                 AND FP."PackageName_Id" = P."PackageName_Id"
     WHERE P."Feed_Id" = "OpenVsx_GetLatestPackageVersions"."Feed_Id"
       AND ("OpenVsx_GetLatestPackageVersions"."SearchTerm_Text" IS NULL
            OR strpos(lower(concat_ws('.', P."PackageGroup_Name", P."Package_Name")), lower("OpenVsx_GetLatestPackageVersions"."SearchTerm_Text")) > 0)
       AND P."Package_Version" = (SELECT coalesce(CASE WHEN coalesce("OpenVsx_GetLatestPackageVersions"."StableOnly_Indicator", false) THEN FP."LatestStable_Package_Version" END,
                                                 FP."Latest_Package_Version",
                                                 (SELECT L."Package_Version"
                                                    FROM "OpenVsxFeedPackageVersions_Extended" L
                                                   WHERE L."Feed_Id" = P."Feed_Id"
                                                     AND L."PackageName_Id" = P."PackageName_Id"
                                                   ORDER BY L."Published_Date" DESC, L."PackageVersion_Id" DESC
                                                   LIMIT 1)))
     ORDER BY P."PackageName_Id", P."Qualifier_Text";
$$;

-- The versions of the names whose extension ids are listed (comma separated, 32 hex digits each).
CREATE OR REPLACE FUNCTION "OpenVsx_GetPackageVersionsByExtensionId"("Feed_Id" integer, "ExtensionIds_Csv" text)
RETURNS SETOF "OpenVsxFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "OpenVsxFeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "OpenVsx_GetPackageVersionsByExtensionId"."Feed_Id"
       AND P."ExtensionId_Text" IN (SELECT trim(I)::uuid
                                      FROM unnest(string_to_array("OpenVsx_GetPackageVersionsByExtensionId"."ExtensionIds_Csv", ',')) AS I
                                     WHERE trim(I) <> '')
     ORDER BY P."PackageName_Id", P."Published_Date" DESC, P."PackageVersion_Id" DESC;
$$;

-- Every version of the feed built for one target platform (Qualifier_Text "platform=...").
CREATE OR REPLACE FUNCTION "OpenVsx_GetPackageVersionsByQualifier"("Feed_Id" integer, "Qualifier_Text" text)
RETURNS SETOF "OpenVsxFeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "OpenVsxFeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "OpenVsx_GetPackageVersionsByQualifier"."Feed_Id"
       AND lower(P."Qualifier_Text") = lower("OpenVsx_GetPackageVersionsByQualifier"."Qualifier_Text")
     ORDER BY P."PackageName_Id", P."Published_Date" DESC, P."PackageVersion_Id" DESC;
$$;
