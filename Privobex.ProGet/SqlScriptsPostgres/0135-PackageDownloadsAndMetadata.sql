-- Downloads recorded in bulk (FeedDownloadRecorder writes the downloads that piled up while an
-- earlier write ran; the batch may be empty), and a version's metadata overridden by an
-- administrator (/packages/override).

CREATE OR REPLACE PROCEDURE "FeedPackageVersions_RecordDownloadBulk"("Downloads_Table" jsonb)
LANGUAGE plpgsql
AS $$
BEGIN
    WITH D AS (
        SELECT R."Feed_Id", R."PackageVersion_Id", R."PackageName_Id", R."IncrementBy_Count", R."LastDownloaded_Date"
          FROM jsonb_to_recordset(coalesce("FeedPackageVersions_RecordDownloadBulk"."Downloads_Table", '[]'::jsonb))
               AS R("Feed_Id" integer, "PackageVersion_Id" integer, "PackageName_Id" integer, "IncrementBy_Count" integer, "LastDownloaded_Date" timestamptz)
    )
    UPDATE "FeedPackageVersions" FPV
       SET "Download_Count" = FPV."Download_Count" + D."IncrementBy_Count",
           "LastDownloaded_Date" = greatest(FPV."LastDownloaded_Date", D."LastDownloaded_Date")
      FROM D
     WHERE FPV."Feed_Id" = D."Feed_Id"
       AND FPV."PackageVersion_Id" = D."PackageVersion_Id";

    WITH D AS (
        SELECT R."Feed_Id", R."PackageName_Id", sum(R."IncrementBy_Count") AS "IncrementBy_Count"
          FROM jsonb_to_recordset(coalesce("FeedPackageVersions_RecordDownloadBulk"."Downloads_Table", '[]'::jsonb))
               AS R("Feed_Id" integer, "PackageName_Id" integer, "IncrementBy_Count" integer)
         GROUP BY R."Feed_Id", R."PackageName_Id"
    )
    UPDATE "FeedPackages" FP
       SET "Total_Download_Count" = FP."Total_Download_Count" + D."IncrementBy_Count"
      FROM D
     WHERE FP."Feed_Id" = D."Feed_Id"
       AND FP."PackageName_Id" = D."PackageName_Id";
END
$$;

-- A null date or count keeps the stored one; the publisher and origin are set as given.
CREATE OR REPLACE PROCEDURE "FeedPackageVersions_OverrideMetadata"("Feed_Id" integer, "PackageVersion_Id" integer, "LastDownloaded_Date" timestamptz DEFAULT NULL,
    "Download_Count" integer DEFAULT NULL, "Published_Date" timestamptz DEFAULT NULL, "PublishedBy_User_Name" text DEFAULT NULL, "Origin_Url" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "FeedPackageVersions" FPV
       SET "LastDownloaded_Date" = coalesce("FeedPackageVersions_OverrideMetadata"."LastDownloaded_Date", FPV."LastDownloaded_Date"),
           "Download_Count" = coalesce("FeedPackageVersions_OverrideMetadata"."Download_Count", FPV."Download_Count"),
           "Published_Date" = coalesce("FeedPackageVersions_OverrideMetadata"."Published_Date", FPV."Published_Date"),
           "PublishedBy_User_Name" = "FeedPackageVersions_OverrideMetadata"."PublishedBy_User_Name",
           "Origin_Url" = "FeedPackageVersions_OverrideMetadata"."Origin_Url"
     WHERE FPV."Feed_Id" = "FeedPackageVersions_OverrideMetadata"."Feed_Id"
       AND FPV."PackageVersion_Id" = "FeedPackageVersions_OverrideMetadata"."PackageVersion_Id";
END
$$;
