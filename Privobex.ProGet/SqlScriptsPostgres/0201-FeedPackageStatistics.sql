-- The most downloaded packages of a feed (the latest version of each name), at most Package_Count
-- of them: the featured versions PackageFeed.GetLatestPackageVersionsAsync keeps among versions
-- known only from connectors.
CREATE OR REPLACE FUNCTION "Feed_Packages_GetFeedPackageStatistics2"("Feed_Id" integer, "Package_Count" integer DEFAULT NULL)
RETURNS TABLE ("Max_PackageVersion_Id" integer, "Package_Name" text, "Package_Name_Lower" text, "Package_Version" text, "PackageGroup_Name" text,
    "PackageGroup_Name_Lower" text, "PackageName_Id" integer, "PackageType_Name" text, "PackageVersion_Id" integer, "Qualifier_Text" text)
LANGUAGE sql
AS $$
    SELECT S."Max_PackageVersion_Id", N."Package_Name", N."Package_Name_Lower", V."Package_Version", N."PackageGroup_Name",
           N."PackageGroup_Name_Lower", N."PackageName_Id", N."PackageType_Name", V."PackageVersion_Id", V."Qualifier_Text"
      FROM (SELECT V."PackageName_Id", max(FPV."PackageVersion_Id") AS "Max_PackageVersion_Id", sum(FPV."Download_Count") AS "Download_Count"
              FROM "FeedPackageVersions" FPV
                   INNER JOIN "PackageVersionIds" V
                           ON V."PackageVersion_Id" = FPV."PackageVersion_Id"
             WHERE FPV."Feed_Id" = "Feed_Packages_GetFeedPackageStatistics2"."Feed_Id"
             GROUP BY V."PackageName_Id") S
           INNER JOIN "PackageNameIds" N
                   ON N."PackageName_Id" = S."PackageName_Id"
           INNER JOIN "PackageVersionIds" V
                   ON V."PackageVersion_Id" = S."Max_PackageVersion_Id"
     ORDER BY S."Download_Count" DESC, N."Package_Name"
     LIMIT "Feed_Packages_GetFeedPackageStatistics2"."Package_Count";
$$;
