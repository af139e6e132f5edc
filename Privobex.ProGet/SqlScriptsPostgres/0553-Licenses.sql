-- Licence definitions (/licenses pages, /api/licenses) and what the licence detection reads.

CREATE OR REPLACE VIEW "LicensePackageNameIds_Extended" AS
SELECT L."License_Id", N."Package_Name", N."Package_Name_Lower", N."PackageGroup_Name", N."PackageGroup_Name_Lower", N."PackageName_Id", N."PackageType_Name"
  FROM "LicensePackageNameIds" L
  JOIN "PackageNameIds" N ON N."PackageName_Id" = L."PackageName_Id";

CREATE OR REPLACE VIEW "LicensePackageVersionIds_Extended" AS
SELECT L."License_Id", N."Package_Name", N."Package_Name_Lower", V."Package_Version", N."PackageGroup_Name", N."PackageGroup_Name_Lower",
       N."PackageName_Id", N."PackageType_Name", V."PackageVersion_Id", V."Qualifier_Text"
  FROM "LicensePackageVersionIds" L
  JOIN "PackageVersionIds" V ON V."PackageVersion_Id" = L."PackageVersion_Id"
  JOIN "PackageNameIds" N ON N."PackageName_Id" = V."PackageName_Id";

-- Result sets in the order the C# wrapper reads them.
CREATE OR REPLACE FUNCTION "Licenses_GetAllLicenseData"()
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    licenses refcursor := 'Licenses';
    spdx refcursor := 'LicenseSpdxIds';
    urls refcursor := 'LicenseUrls';
    files refcursor := 'LicenseFiles';
    names refcursor := 'LicensePackageNameIds_Extended';
    versions refcursor := 'LicensePackageVersionIds_Extended';
BEGIN
    OPEN licenses FOR SELECT * FROM "Licenses" L ORDER BY L."External_Id";
    RETURN NEXT licenses;
    OPEN spdx FOR SELECT * FROM "LicenseSpdxIds";
    RETURN NEXT spdx;
    OPEN urls FOR SELECT * FROM "LicenseUrls";
    RETURN NEXT urls;
    OPEN files FOR SELECT * FROM "LicenseFiles";
    RETURN NEXT files;
    OPEN names FOR SELECT * FROM "LicensePackageNameIds_Extended";
    RETURN NEXT names;
    OPEN versions FOR SELECT * FROM "LicensePackageVersionIds_Extended";
    RETURN NEXT versions;
END
$$;

-- A licence by id, or else by its code.
CREATE OR REPLACE FUNCTION "Licenses_GetLicense"("Input_Id" integer DEFAULT NULL, "Code" text DEFAULT NULL)
RETURNS SETOF "Licenses"
LANGUAGE sql
AS $$
    SELECT L.* FROM "Licenses" L
     WHERE L."License_Id" = "Licenses_GetLicense"."Input_Id"
        OR ("Licenses_GetLicense"."Input_Id" IS NULL AND lower(L."External_Id") = lower("Licenses_GetLicense"."Code"));
$$;

-- Value2 is not used.
CREATE OR REPLACE PROCEDURE "Licenses_CreateLicense"("TxtNewLicense_Id" text, "TxtNewLicenseTitle" text, "Value2" text DEFAULT NULL, INOUT "License_Id" integer DEFAULT NULL)
LANGUAGE sql
AS $$
    INSERT INTO "Licenses" ("External_Id", "Title_Text")
    VALUES ("Licenses_CreateLicense"."TxtNewLicense_Id", coalesce(nullif("Licenses_CreateLicense"."TxtNewLicenseTitle", ''), "Licenses_CreateLicense"."TxtNewLicense_Id"))
    RETURNING "License_Id";
$$;

-- A licence as the SPDX list gives it (its code is also its SPDX id), with its URLs and files;
-- an existing licence of that code gets the title, URLs and files.
CREATE OR REPLACE PROCEDURE "Licenses_ImportLicense"("License_Id" text, "License_Name" text, "License_Urls" text, "LicenseFiles_Table" jsonb DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    id integer;
BEGIN
    SELECT L."License_Id" INTO id FROM "Licenses" L WHERE lower(L."External_Id") = lower("Licenses_ImportLicense"."License_Id");
    IF id IS NULL THEN
        INSERT INTO "Licenses" ("External_Id", "Title_Text")
        VALUES ("Licenses_ImportLicense"."License_Id", coalesce(nullif("Licenses_ImportLicense"."License_Name", ''), "Licenses_ImportLicense"."License_Id"))
        RETURNING "Licenses"."License_Id" INTO id;
        INSERT INTO "LicenseSpdxIds" ("License_Id", "SpdxId_Text") VALUES (id, "Licenses_ImportLicense"."License_Id");
    ELSE
        UPDATE "Licenses" L SET "Title_Text" = coalesce(nullif("Licenses_ImportLicense"."License_Name", ''), L."Title_Text") WHERE L."License_Id" = id;
    END IF;

    INSERT INTO "LicenseUrls" ("License_Id", "License_Url")
    SELECT DISTINCT id, trim(u) FROM unnest(string_to_array(coalesce("Licenses_ImportLicense"."License_Urls", ''), ',')) u WHERE trim(u) <> ''
    ON CONFLICT ON CONSTRAINT "PK__LicenseUrls" DO NOTHING;

    INSERT INTO "LicenseFiles" ("File_Contents_Bytes", "File_Description_Text", "File_Hash_Bytes", "License_Id")
    SELECT decode(F."File_Contents_Bytes", 'base64'), F."File_Description_Text", decode(F."File_Hash_Bytes", 'base64'), id
      FROM jsonb_to_recordset(coalesce("Licenses_ImportLicense"."LicenseFiles_Table", '[]'::jsonb))
           AS F("File_Contents_Bytes" text, "File_Description_Text" text, "File_Hash_Bytes" text)
    ON CONFLICT ON CONSTRAINT "PK__LicenseFiles" DO NOTHING;
END
$$;

-- A null list leaves that part of the licence as it is; an empty one clears it.
CREATE OR REPLACE PROCEDURE "Licenses_UpdateLicenseData"("License_Id" integer, "External_Id" text DEFAULT NULL, "Title_Text" text DEFAULT NULL,
    "PackageVersionIds_Csv" text DEFAULT NULL, "PackageNameIds_Csv" text DEFAULT NULL, "SpdxIds_Csv" text DEFAULT NULL, "LicenseUrls_Csv" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    id integer := "Licenses_UpdateLicenseData"."License_Id";
BEGIN
    UPDATE "Licenses" L
       SET "External_Id" = coalesce(nullif("Licenses_UpdateLicenseData"."External_Id", ''), L."External_Id"),
           "Title_Text" = coalesce(nullif("Licenses_UpdateLicenseData"."Title_Text", ''), L."Title_Text")
     WHERE L."License_Id" = id;

    IF "Licenses_UpdateLicenseData"."PackageVersionIds_Csv" IS NOT NULL THEN
        DELETE FROM "LicensePackageVersionIds" X WHERE X."License_Id" = id;
        INSERT INTO "LicensePackageVersionIds" ("License_Id", "PackageVersion_Id")
        SELECT DISTINCT id, trim(x)::integer FROM unnest(string_to_array("Licenses_UpdateLicenseData"."PackageVersionIds_Csv", ',')) x WHERE trim(x) <> '';
    END IF;
    IF "Licenses_UpdateLicenseData"."PackageNameIds_Csv" IS NOT NULL THEN
        DELETE FROM "LicensePackageNameIds" X WHERE X."License_Id" = id;
        INSERT INTO "LicensePackageNameIds" ("License_Id", "PackageName_Id")
        SELECT DISTINCT id, trim(x)::integer FROM unnest(string_to_array("Licenses_UpdateLicenseData"."PackageNameIds_Csv", ',')) x WHERE trim(x) <> '';
    END IF;
    IF "Licenses_UpdateLicenseData"."SpdxIds_Csv" IS NOT NULL THEN
        DELETE FROM "LicenseSpdxIds" X WHERE X."License_Id" = id;
        INSERT INTO "LicenseSpdxIds" ("License_Id", "SpdxId_Text")
        SELECT DISTINCT id, trim(x) FROM unnest(string_to_array("Licenses_UpdateLicenseData"."SpdxIds_Csv", ',')) x WHERE trim(x) <> '';
    END IF;
    IF "Licenses_UpdateLicenseData"."LicenseUrls_Csv" IS NOT NULL THEN
        DELETE FROM "LicenseUrls" X WHERE X."License_Id" = id;
        INSERT INTO "LicenseUrls" ("License_Id", "License_Url")
        SELECT DISTINCT id, trim(x) FROM unnest(string_to_array("Licenses_UpdateLicenseData"."LicenseUrls_Csv", ',')) x WHERE trim(x) <> '';
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "Licenses_DeleteLicense"("License_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "LicenseSpdxIds" X WHERE X."License_Id" = "Licenses_DeleteLicense"."License_Id";
    DELETE FROM "LicenseUrls" X WHERE X."License_Id" = "Licenses_DeleteLicense"."License_Id";
    DELETE FROM "LicenseFiles" X WHERE X."License_Id" = "Licenses_DeleteLicense"."License_Id";
    DELETE FROM "LicensePackageNameIds" X WHERE X."License_Id" = "Licenses_DeleteLicense"."License_Id";
    DELETE FROM "LicensePackageVersionIds" X WHERE X."License_Id" = "Licenses_DeleteLicense"."License_Id";
    DELETE FROM "PackageLicenses23" X WHERE X."License_Id" = "Licenses_DeleteLicense"."License_Id";
    DELETE FROM "PolicyLicenseRules" X WHERE X."License_Id" = "Licenses_DeleteLicense"."License_Id";
    DELETE FROM "Licenses" X WHERE X."License_Id" = "Licenses_DeleteLicense"."License_Id";
END
$$;

-- The file's description and contents come as Value2 and FileContents from the API, as
-- Description_Text and BinaryInfo from the page.
CREATE OR REPLACE PROCEDURE "Licenses_CreateLicenseFile"("License_Id" integer, "File_Hash" bytea, "Value2" text DEFAULT NULL, "FileContents" bytea DEFAULT NULL,
    "Description_Text" text DEFAULT NULL, "BinaryInfo" bytea DEFAULT NULL)
LANGUAGE sql
AS $$
    INSERT INTO "LicenseFiles" ("File_Contents_Bytes", "File_Description_Text", "File_Hash_Bytes", "License_Id")
    VALUES (coalesce("Licenses_CreateLicenseFile"."BinaryInfo", "Licenses_CreateLicenseFile"."FileContents"),
            coalesce("Licenses_CreateLicenseFile"."Description_Text", "Licenses_CreateLicenseFile"."Value2", ''),
            "Licenses_CreateLicenseFile"."File_Hash", "Licenses_CreateLicenseFile"."License_Id")
    ON CONFLICT ON CONSTRAINT "PK__LicenseFiles" DO NOTHING;
$$;

CREATE OR REPLACE PROCEDURE "Licenses_DeleteLicenseFile"("License_Hash" bytea)
LANGUAGE sql
AS $$
    DELETE FROM "LicenseFiles" F WHERE F."File_Hash_Bytes" = "Licenses_DeleteLicenseFile"."License_Hash";
$$;

-- Each licence with the number of rules, packages, builds and projects that use it.
CREATE OR REPLACE FUNCTION "Licenses_GetLicensesUsage"()
RETURNS TABLE ("External_Id" text, "License_Id" integer, "Title_Text" text, "TotalRules_Count" integer, "UsedByBuilds_Count" integer,
    "UsedByPackage_Count" integer, "UsedByProjects_Count" integer)
LANGUAGE sql
AS $$
    SELECT L."External_Id", L."License_Id", L."Title_Text",
           (SELECT count(*)::integer FROM "PolicyLicenseRules" R WHERE R."License_Id" = L."License_Id"),
           (SELECT count(DISTINCT BP."ProjectBuild_Id")::integer FROM "PackageLicenses23" PL JOIN "ProjectBuildPackages" BP ON BP."PackageVersion_Id" = PL."PackageVersion_Id" WHERE PL."License_Id" = L."License_Id"),
           (SELECT count(*)::integer FROM "PackageLicenses23" PL WHERE PL."License_Id" = L."License_Id"),
           (SELECT count(DISTINCT B."Project_Id")::integer FROM "PackageLicenses23" PL JOIN "ProjectBuildPackages" BP ON BP."PackageVersion_Id" = PL."PackageVersion_Id"
              JOIN "ProjectBuilds" B ON B."ProjectBuild_Id" = BP."ProjectBuild_Id" WHERE PL."License_Id" = L."License_Id")
      FROM "Licenses" L
     ORDER BY L."External_Id";
$$;

CREATE OR REPLACE FUNCTION "Licenses_GetPackageVersionsByLicense"("License_Id" integer, "Count" integer DEFAULT NULL)
RETURNS SETOF "FeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT V.* FROM "FeedPackageVersions_Extended" V
     WHERE V."PackageVersion_Id" IN (SELECT PL."PackageVersion_Id" FROM "PackageLicenses23" PL WHERE PL."License_Id" = "Licenses_GetPackageVersionsByLicense"."License_Id")
     ORDER BY V."Package_Name", V."PackageVersion_Id" DESC
     LIMIT "Licenses_GetPackageVersionsByLicense"."Count";
$$;

CREATE OR REPLACE FUNCTION "Licenses_GetBuildsByLicense"("License_Id" integer, "Count" integer DEFAULT NULL)
RETURNS SETOF "ProjectBuildPackages_Extended"
LANGUAGE sql
AS $$
    SELECT BP.* FROM "ProjectBuildPackages_Extended" BP
     WHERE BP."PackageVersion_Id" IN (SELECT PL."PackageVersion_Id" FROM "PackageLicenses23" PL WHERE PL."License_Id" = "Licenses_GetBuildsByLicense"."License_Id")
     ORDER BY BP."Created_Date" DESC
     LIMIT "Licenses_GetBuildsByLicense"."Count";
$$;
