-- Debian feeds: the distinct qualifiers (arch, component, distro) of a feed's package versions,
-- from which its distros, components and architectures are listed.

CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetUniqueQualifiers"("Feed_Id" integer)
RETURNS TABLE("Feed_Id" integer, "Qualifier_Text" text)
LANGUAGE sql
AS $$
    SELECT DISTINCT P."Feed_Id", P."Qualifier_Text"
      FROM "FeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "FeedPackageVersions_GetUniqueQualifiers"."Feed_Id"
       AND P."Qualifier_Text" IS NOT NULL;
$$;
