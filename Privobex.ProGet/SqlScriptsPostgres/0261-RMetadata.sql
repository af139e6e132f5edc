-- The OSS metadata providers, with the packages each has cached and when it last searched.
CREATE OR REPLACE FUNCTION "RMetadata_GetProviders"()
RETURNS TABLE ("LastSearch_Date" timestamptz, "PackageType_Name" text, "Result_Count" integer, "RMetadataProvider_Configuration" text,
               "RMetadataProvider_Id" integer, "Url_Text" text)
LANGUAGE sql
AS $$
    SELECT (SELECT max(P."LastSearch_Date") FROM "RMetadataPackages" P WHERE P."RMetadataProvider_Id" = R."RMetadataProvider_Id"),
           R."PackageType_Name",
           (SELECT count(*)::integer FROM "RMetadataPackages" P WHERE P."RMetadataProvider_Id" = R."RMetadataProvider_Id"),
           R."RMetadataProvider_Configuration", R."RMetadataProvider_Id", R."Url_Text"
      FROM "RMetadataProviders" R
     ORDER BY R."PackageType_Name", R."Url_Text";
$$;

-- Adds a provider, or updates the one with the given id.
CREATE OR REPLACE PROCEDURE "RMetadata_CreateOrUpdateProvider"("PackageType_Name" text, "Url_Text" text, "RMetadataProvider_Configuration" text,
    "RMetadataProvider_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "RMetadata_CreateOrUpdateProvider"."RMetadataProvider_Id" IS NULL THEN
        INSERT INTO "RMetadataProviders" ("PackageType_Name", "Url_Text", "RMetadataProvider_Configuration")
        VALUES ("RMetadata_CreateOrUpdateProvider"."PackageType_Name", "RMetadata_CreateOrUpdateProvider"."Url_Text", "RMetadata_CreateOrUpdateProvider"."RMetadataProvider_Configuration");
    ELSE
        UPDATE "RMetadataProviders" R
           SET "PackageType_Name" = "RMetadata_CreateOrUpdateProvider"."PackageType_Name",
               "Url_Text" = "RMetadata_CreateOrUpdateProvider"."Url_Text",
               "RMetadataProvider_Configuration" = "RMetadata_CreateOrUpdateProvider"."RMetadataProvider_Configuration"
         WHERE R."RMetadataProvider_Id" = "RMetadata_CreateOrUpdateProvider"."RMetadataProvider_Id";
    END IF;
END;
$$;

-- Clears what a provider has cached.
CREATE OR REPLACE PROCEDURE "RMetadata_DeletePackageVersions"("RMetadataProvider_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "RMetadataPackageVersions" V WHERE V."RMetadataProvider_Id" = "RMetadata_DeletePackageVersions"."RMetadataProvider_Id";
    DELETE FROM "RMetadataPackages" P WHERE P."RMetadataProvider_Id" = "RMetadata_DeletePackageVersions"."RMetadataProvider_Id";
$$;

-- Deletes a provider with what it has cached.
CREATE OR REPLACE PROCEDURE "RMetadata_DeleteProvider"("RMetadataProvider_Id" integer)
LANGUAGE sql
AS $$
    CALL "RMetadata_DeletePackageVersions"("RMetadata_DeleteProvider"."RMetadataProvider_Id");
    DELETE FROM "RMetadataProviders" R WHERE R."RMetadataProvider_Id" = "RMetadata_DeleteProvider"."RMetadataProvider_Id";
$$;

-- The package versions a provider has cached (of one package when given), with their package's last search.
CREATE OR REPLACE FUNCTION "RMetadata_GetPackageVersions"("RMetadataProvider_Id" integer, "PackageName_Id" integer DEFAULT NULL)
RETURNS TABLE ("LastSearch_Date" timestamptz, "LastSearchResult_Code" text, "Latest_Version" text, "Package_Name" text, "Package_Version" text,
               "PackageGroup_Name" text, "PackageInfo_Configuration" text, "PackageName_Id" integer, "PackageType_Name" text, "RMetadataProvider_Id" integer)
LANGUAGE sql
AS $$
    SELECT P."LastSearch_Date", P."LastSearchResult_Code", P."Latest_Version", N."Package_Name", V."Package_Version",
           N."PackageGroup_Name", V."PackageInfo_Configuration", V."PackageName_Id", N."PackageType_Name", V."RMetadataProvider_Id"
      FROM "RMetadataPackageVersions" V
      JOIN "RMetadataPackages" P ON P."RMetadataProvider_Id" = V."RMetadataProvider_Id" AND P."PackageName_Id" = V."PackageName_Id"
      JOIN "PackageNameIds" N ON N."PackageName_Id" = V."PackageName_Id"
     WHERE V."RMetadataProvider_Id" = "RMetadata_GetPackageVersions"."RMetadataProvider_Id"
       AND ("RMetadata_GetPackageVersions"."PackageName_Id" IS NULL OR V."PackageName_Id" = "RMetadata_GetPackageVersions"."PackageName_Id")
     ORDER BY P."LastSearch_Date" DESC, N."Package_Name", V."Package_Version";
$$;
