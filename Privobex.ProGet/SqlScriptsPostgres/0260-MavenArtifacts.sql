-- The versions of a Maven (Legacy) artifact: each version any of its files has.
CREATE OR REPLACE FUNCTION "MavenArtifacts_GetArtifactVersions"("Feed_Id" integer, "Group_Id" text, "Artifact_Id" text)
RETURNS TABLE ("Version_Text" text)
LANGUAGE sql
AS $$
    SELECT DISTINCT MF."Version_Text"
      FROM "MavenArtifactFiles" MF
      JOIN "MavenArtifacts" A ON A."MavenArtifact_Id" = MF."MavenArtifact_Id"
     WHERE A."Feed_Id" = "MavenArtifacts_GetArtifactVersions"."Feed_Id"
       AND A."GroupId_Text" = "MavenArtifacts_GetArtifactVersions"."Group_Id"
       AND A."ArtifactId_Text" = "MavenArtifacts_GetArtifactVersions"."Artifact_Id"
     ORDER BY 1;
$$;

-- Deletes the files of one version of a Maven (Legacy) artifact (of one file type when given);
-- the artifact then takes the new latest version, or goes when no version is left.
CREATE OR REPLACE PROCEDURE "MavenArtifacts_DeleteArtifact"("Feed_Id" integer, "Group_Id" text, "Artifact_Id" text, "MavenArtifact_Version" text,
    "File_Type" text DEFAULT NULL, "NewLatest_Version" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    "Id" integer;
BEGIN
    SELECT A."MavenArtifact_Id" INTO "Id"
      FROM "MavenArtifacts" A
     WHERE A."Feed_Id" = "MavenArtifacts_DeleteArtifact"."Feed_Id"
       AND A."GroupId_Text" = "MavenArtifacts_DeleteArtifact"."Group_Id"
       AND A."ArtifactId_Text" = "MavenArtifacts_DeleteArtifact"."Artifact_Id";

    DELETE FROM "MavenArtifactFiles" MF
     WHERE MF."MavenArtifact_Id" = "Id"
       AND MF."Version_Text" = "MavenArtifacts_DeleteArtifact"."MavenArtifact_Version"
       AND ("MavenArtifacts_DeleteArtifact"."File_Type" IS NULL OR MF."File_Type" = "MavenArtifacts_DeleteArtifact"."File_Type");

    IF EXISTS (SELECT 1 FROM "MavenArtifactFiles" MF WHERE MF."MavenArtifact_Id" = "Id") THEN
        UPDATE "MavenArtifacts" A
           SET "LatestVersion_Text" = coalesce("MavenArtifacts_DeleteArtifact"."NewLatest_Version", A."LatestVersion_Text")
         WHERE A."MavenArtifact_Id" = "Id";
    ELSE
        DELETE FROM "MavenArtifacts" A WHERE A."MavenArtifact_Id" = "Id";
    END IF;
END;
$$;
