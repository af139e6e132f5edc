-- The duplicate ids the feed integrity check reports (and reindexing with deduplication folds):
-- names of one type and group that differ only by case, and versions of one name, version and
-- qualifier that have more than one id. Max_PackageVersion_Id is the highest version id of each
-- name (null for a name with no versions), and of each set of duplicate versions.

CREATE OR REPLACE FUNCTION "PackageNameIds_GetDuplicates"()
RETURNS TABLE ("Max_PackageVersion_Id" integer, "Package_Name" text, "Package_Name_Lower" text, "PackageGroup_Name" text,
               "PackageGroup_Name_Lower" text, "PackageName_Id" integer, "PackageType_Name" text)
LANGUAGE sql
AS $$
    SELECT (SELECT max(V."PackageVersion_Id") FROM "PackageVersionIds" V WHERE V."PackageName_Id" = N."PackageName_Id"),
           N."Package_Name", N."Package_Name_Lower", N."PackageGroup_Name", N."PackageGroup_Name_Lower", N."PackageName_Id", N."PackageType_Name"
      FROM "PackageNameIds" N
     WHERE EXISTS (SELECT 1
                     FROM "PackageNameIds" D
                    WHERE D."PackageName_Id" <> N."PackageName_Id"
                      AND D."PackageType_Name" = N."PackageType_Name"
                      AND D."Package_Name_Lower" = N."Package_Name_Lower"
                      AND D."PackageGroup_Name_Lower" IS NOT DISTINCT FROM N."PackageGroup_Name_Lower")
     ORDER BY N."PackageName_Id";
$$;

CREATE OR REPLACE FUNCTION "PackageVersionIds_GetDuplicates"()
RETURNS TABLE ("Max_PackageVersion_Id" integer, "Package_Name" text, "Package_Name_Lower" text, "Package_Version" text,
               "PackageGroup_Name" text, "PackageGroup_Name_Lower" text, "PackageName_Id" integer, "PackageType_Name" text,
               "PackageVersion_Id" integer, "Qualifier_Text" text)
LANGUAGE sql
AS $$
    SELECT D."Max_PackageVersion_Id", N."Package_Name", N."Package_Name_Lower", D."Package_Version", N."PackageGroup_Name",
           N."PackageGroup_Name_Lower", N."PackageName_Id", N."PackageType_Name", D."PackageVersion_Id", D."Qualifier_Text"
      FROM (SELECT V.*,
                   max(V."PackageVersion_Id") OVER (PARTITION BY V."PackageName_Id", V."Package_Version", V."Qualifier_Text") AS "Max_PackageVersion_Id",
                   count(*) OVER (PARTITION BY V."PackageName_Id", V."Package_Version", V."Qualifier_Text") AS "Count"
              FROM "PackageVersionIds" V) D
      JOIN "PackageNameIds" N ON N."PackageName_Id" = D."PackageName_Id"
     WHERE D."Count" > 1
     ORDER BY D."PackageVersion_Id";
$$;
