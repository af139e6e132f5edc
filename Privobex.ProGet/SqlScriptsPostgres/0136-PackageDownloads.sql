-- Download records of a package (its usage pages): the newest first, of one version when one is
-- given, at most Downloads_Count of them when that is given; and the records entered by hand
-- from this machine (IP 127.0.0.x) deleted.

CREATE OR REPLACE FUNCTION "PackageDownloads_GetDownloads"("Feed_Name" text, "Package_Id" text, "Version_Text" text DEFAULT NULL, "Downloads_Count" integer DEFAULT NULL)
RETURNS SETOF "PackageDownloads"
LANGUAGE sql
AS $$
    SELECT *
      FROM "PackageDownloads" D
     WHERE D."Feed_Name" = "PackageDownloads_GetDownloads"."Feed_Name"
       AND D."Package_Id" = "PackageDownloads_GetDownloads"."Package_Id"
       AND ("PackageDownloads_GetDownloads"."Version_Text" IS NULL OR D."Version_Text" = "PackageDownloads_GetDownloads"."Version_Text")
     ORDER BY D."Download_Date" DESC
     LIMIT "PackageDownloads_GetDownloads"."Downloads_Count";
$$;

CREATE OR REPLACE PROCEDURE "PackageDownloads_DeleteFakeDownloads"("Feed_Name" text, "Package_Id" text, "Version_Text" text)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "PackageDownloads" D
     WHERE D."Feed_Name" = "PackageDownloads_DeleteFakeDownloads"."Feed_Name"
       AND D."Package_Id" = "PackageDownloads_DeleteFakeDownloads"."Package_Id"
       AND D."Version_Text" = "PackageDownloads_DeleteFakeDownloads"."Version_Text"
       AND D."IP_Address" LIKE '127.0.0.%';
END
$$;
