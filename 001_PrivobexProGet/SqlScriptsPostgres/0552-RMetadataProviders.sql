-- Remote metadata providers, read by the build analyzer to find a package that no feed holds
-- (none is set up unless an administrator adds one).

CREATE OR REPLACE FUNCTION "RMetadata_GetProviders"()
RETURNS TABLE ("LastSearch_Date" timestamptz, "PackageType_Name" text, "Result_Count" integer, "RMetadataProvider_Configuration" text,
    "RMetadataProvider_Id" integer, "Url_Text" text)
LANGUAGE sql
AS $$
    SELECT (SELECT max(X."LastSearch_Date") FROM "RMetadataPackages" X WHERE X."RMetadataProvider_Id" = P."RMetadataProvider_Id"),
           P."PackageType_Name",
           (SELECT count(*)::integer FROM "RMetadataPackages" X WHERE X."RMetadataProvider_Id" = P."RMetadataProvider_Id"),
           P."RMetadataProvider_Configuration", P."RMetadataProvider_Id", P."Url_Text"
      FROM "RMetadataProviders" P
     ORDER BY P."RMetadataProvider_Id";
$$;
