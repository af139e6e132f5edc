-- The stored compliance analysis of a package version in a feed: written by the package analyzer
-- (package pages, downloads) and read back to reuse a recent one.

CREATE OR REPLACE PROCEDURE "FeedPackageVersions_SetAnalysis"("Feed_Id" integer, "PackageVersion_Id" integer, "Result_Code" text, "Detail_Text" text)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "FeedPackageVersionAnalyses" ("Analysis_Date", "Detail_Text", "Feed_Id", "PackageVersion_Id", "Result_Code")
    VALUES (now(), "FeedPackageVersions_SetAnalysis"."Detail_Text", "FeedPackageVersions_SetAnalysis"."Feed_Id",
            "FeedPackageVersions_SetAnalysis"."PackageVersion_Id", "FeedPackageVersions_SetAnalysis"."Result_Code")
    ON CONFLICT ON CONSTRAINT "PK__FeedPackageVersionAnalyses"
    DO UPDATE SET "Analysis_Date" = EXCLUDED."Analysis_Date",
                  "Detail_Text" = EXCLUDED."Detail_Text",
                  "Result_Code" = EXCLUDED."Result_Code";
END
$$;

-- Package_Id is the package version's id.
CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetAnalysis"("Feed_Id" integer, "Package_Id" integer)
RETURNS SETOF "FeedPackageVersionAnalyses"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedPackageVersionAnalyses" A
     WHERE A."Feed_Id" = "FeedPackageVersions_GetAnalysis"."Feed_Id"
       AND A."PackageVersion_Id" = "FeedPackageVersions_GetAnalysis"."Package_Id";
$$;
