-- The compliance report (/sca, /sca/compliance-report): the stored analyses of feed packages.

-- Packages by feed and analysis result, for the feeds listed (every feed when none is).
CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetAnalysisStatistics"("FeedIdsCommaSeparated" text DEFAULT NULL)
RETURNS TABLE ("Feed_Id" integer, "PackageVersion_Count" integer, "Result_Code" text)
LANGUAGE sql
AS $$
    SELECT A."Feed_Id", count(*)::integer, A."Result_Code"
      FROM "FeedPackageVersionAnalyses" A
     WHERE nullif("FeedPackageVersions_GetAnalysisStatistics"."FeedIdsCommaSeparated", '') IS NULL
        OR A."Feed_Id" = ANY(string_to_array("FeedPackageVersions_GetAnalysisStatistics"."FeedIdsCommaSeparated", ',')::integer[])
     GROUP BY A."Feed_Id", A."Result_Code";
$$;

-- Feed packages with their analysis: of the feeds listed (or all), with one result (or any),
-- analysed in the last days given (or ever), newest analyses first, at most Row_Count of them.
CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetPackagesWithAnalysis"("FeedIds_Csv" text DEFAULT NULL, "Result_Code" text DEFAULT NULL, "SinceDays_Count" integer DEFAULT NULL, "Row_Count" integer DEFAULT NULL)
RETURNS TABLE ("Allow_Indicator" boolean, "Analysis_Date" timestamptz, "Cached_Indicator" boolean, "Deprecated_Indicator" boolean, "DeprecationReason_Text" text,
    "Detail_Text" text, "Download_Count" bigint, "Feed_Id" integer, "Feed_Name" text, "FeedType_Name" text, "LastDownloaded_Date" timestamptz, "Listed_Indicator" boolean,
    "Package_Name" text, "Package_Version" text, "PackageGroup_Name" text, "PackageName_Id" integer, "PackageType_Name" text, "PackageVersion_Id" integer,
    "Qualifier_Text" text, "Result_Code" text)
LANGUAGE sql
AS $$
    SELECT V."Allow_Indicator", A."Analysis_Date", V."Cached_Indicator", V."Deprecated_Indicator", V."DeprecationReason_Text",
           A."Detail_Text", V."Download_Count", V."Feed_Id", V."Feed_Name", V."FeedType_Name", V."LastDownloaded_Date", V."Listed_Indicator",
           V."Package_Name", V."Package_Version", V."PackageGroup_Name", V."PackageName_Id", V."PackageType_Name", V."PackageVersion_Id",
           V."Qualifier_Text", A."Result_Code"
      FROM "FeedPackageVersions_Extended" V
      JOIN "FeedPackageVersionAnalyses" A ON A."Feed_Id" = V."Feed_Id" AND A."PackageVersion_Id" = V."PackageVersion_Id"
     WHERE (nullif("FeedPackageVersions_GetPackagesWithAnalysis"."FeedIds_Csv", '') IS NULL
            OR V."Feed_Id" = ANY(string_to_array("FeedPackageVersions_GetPackagesWithAnalysis"."FeedIds_Csv", ',')::integer[]))
       AND ("FeedPackageVersions_GetPackagesWithAnalysis"."Result_Code" IS NULL OR A."Result_Code" = "FeedPackageVersions_GetPackagesWithAnalysis"."Result_Code")
       AND ("FeedPackageVersions_GetPackagesWithAnalysis"."SinceDays_Count" IS NULL
            OR A."Analysis_Date" >= now() - make_interval(days => "FeedPackageVersions_GetPackagesWithAnalysis"."SinceDays_Count"))
     ORDER BY A."Analysis_Date" DESC
     LIMIT "FeedPackageVersions_GetPackagesWithAnalysis"."Row_Count";
$$;
