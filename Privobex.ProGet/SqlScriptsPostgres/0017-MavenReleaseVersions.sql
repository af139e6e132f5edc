-- Maven release versions: the version a feed reports as <release> in an artifact's
-- maven-metadata.xml, one per feed and package name.

-- The version comes back in the INOUT argument Release_Version (null when none is set).
CREATE OR REPLACE PROCEDURE "Maven_GetReleaseVersion"("Feed_Id" integer, "PackageName_Id" integer, INOUT "Release_Version" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    SELECT R."Release_Version"
      INTO "Maven_GetReleaseVersion"."Release_Version"
      FROM "MavenFeedPackageReleaseVersions" R
     WHERE R."Feed_Id" = "Maven_GetReleaseVersion"."Feed_Id"
       AND R."PackageName_Id" = "Maven_GetReleaseVersion"."PackageName_Id";
END
$$;

CREATE OR REPLACE PROCEDURE "Maven_SetReleaseVersion"("Feed_Id" integer, "PackageName_Id" integer, "Release_Version" text)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "MavenFeedPackageReleaseVersions" ("Feed_Id", "PackageName_Id", "Release_Version")
    VALUES ("Maven_SetReleaseVersion"."Feed_Id", "Maven_SetReleaseVersion"."PackageName_Id", "Maven_SetReleaseVersion"."Release_Version")
    ON CONFLICT ON CONSTRAINT "PK__MavenFeedPackageReleaseVersions" DO UPDATE SET "Release_Version" = EXCLUDED."Release_Version";
END
$$;
