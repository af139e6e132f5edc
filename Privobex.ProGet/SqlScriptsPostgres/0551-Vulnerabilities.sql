-- Vulnerabilities as the package and build pages show them: each one with its latest assessment
-- and that assessment's type.

CREATE OR REPLACE VIEW "PgvdVulnerabilities_Extended" AS
SELECT V."Vulnerability_Id", V."PgvdId_Text", V."GlobalPvrs_Category",
       A."AssessedBy_User_Name", A."Assessment_Date", A."Assessment_Id", A."Expiry_Date", A."AssessmentType_Id",
       (A."Assessment_Id" IS NOT NULL AND A."AssessedBy_User_Name" IS NOT NULL) AS "AssessmentOverridden_Indicator",
       T."Description_Text" AS "AssessmentType_Description_Text", T."AssessmentType_Name", T."Color_Value", T."Severity_Code"
  FROM "PgvdVulnerabilities26" V
  LEFT JOIN LATERAL (SELECT * FROM "PgvdAssessments26" X WHERE X."Vulnerability_Id" = V."Vulnerability_Id"
                      ORDER BY X."Assessment_Date" DESC, X."Assessment_Id" DESC LIMIT 1) A ON true
  LEFT JOIN "PgvdAssessmentTypes" T ON T."AssessmentType_Id" = A."AssessmentType_Id";

-- The vulnerabilities of a build's packages.
CREATE OR REPLACE FUNCTION "PgvdVulnerabilities_GetBuildVulnerabilities"("ProjectBuild_Id" integer)
RETURNS SETOF "PgvdVulnerabilities_Extended"
LANGUAGE sql
AS $$
    SELECT V.*
      FROM "PgvdVulnerabilities_Extended" V
     WHERE V."Vulnerability_Id" IN (SELECT PV."Vulnerability_Id"
                                      FROM "PgvdPackageVersionIds" PV
                                      JOIN "ProjectBuildPackages" BP ON BP."PackageVersion_Id" = PV."PackageVersion_Id"
                                     WHERE BP."ProjectBuild_Id" = "PgvdVulnerabilities_GetBuildVulnerabilities"."ProjectBuild_Id")
     ORDER BY V."PgvdId_Text";
$$;

CREATE OR REPLACE FUNCTION "PgvdVulnerabilities_GetAllVulnerabilities"()
RETURNS SETOF "PgvdVulnerabilities_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "PgvdVulnerabilities_Extended" V ORDER BY V."PgvdId_Text";
$$;

CREATE OR REPLACE FUNCTION "PgvdVulnerabilities_GetVulnerability"("Vulnerability_Id" integer DEFAULT NULL, "PgvdId_Text" text DEFAULT NULL)
RETURNS SETOF "PgvdVulnerabilities_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "PgvdVulnerabilities_Extended" V
     WHERE V."Vulnerability_Id" = "PgvdVulnerabilities_GetVulnerability"."Vulnerability_Id"
        OR ("PgvdVulnerabilities_GetVulnerability"."Vulnerability_Id" IS NULL AND V."PgvdId_Text" = "PgvdVulnerabilities_GetVulnerability"."PgvdId_Text");
$$;

CREATE OR REPLACE FUNCTION "PgvdVulnerabilities_GetOrCreateVulnerability"("PgvdId_Text" text)
RETURNS SETOF "PgvdVulnerabilities_Extended"
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "PgvdVulnerabilities26" ("PgvdId_Text")
    SELECT "PgvdVulnerabilities_GetOrCreateVulnerability"."PgvdId_Text"
     WHERE NOT EXISTS (SELECT 1 FROM "PgvdVulnerabilities26" V WHERE V."PgvdId_Text" = "PgvdVulnerabilities_GetOrCreateVulnerability"."PgvdId_Text");
    RETURN QUERY SELECT * FROM "PgvdVulnerabilities_Extended" V WHERE V."PgvdId_Text" = "PgvdVulnerabilities_GetOrCreateVulnerability"."PgvdId_Text";
END
$$;

CREATE OR REPLACE PROCEDURE "PgvdVulnerabilities_SetPackageVersion"("Vulnerability_Id" integer, "PackageVersion_Id" integer)
LANGUAGE sql
AS $$
    INSERT INTO "PgvdPackageVersionIds" ("PackageVersion_Id", "Vulnerability_Id")
    VALUES ("PgvdVulnerabilities_SetPackageVersion"."PackageVersion_Id", "PgvdVulnerabilities_SetPackageVersion"."Vulnerability_Id")
    ON CONFLICT ON CONSTRAINT "PK__PgvdPackageVersionIds" DO NOTHING;
$$;

-- The vulnerability (created when new) gets its category and the package versions listed.
CREATE OR REPLACE PROCEDURE "PgvdVulnerabilities_UpdateVulnerability"("PgvdId_Text" text, "PackageVersionIds_Csv" text DEFAULT NULL, "GlobalPvrs_Category" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    id integer;
BEGIN
    SELECT V."Vulnerability_Id" INTO id FROM "PgvdVulnerabilities26" V WHERE V."PgvdId_Text" = "PgvdVulnerabilities_UpdateVulnerability"."PgvdId_Text";
    IF id IS NULL THEN
        INSERT INTO "PgvdVulnerabilities26" ("GlobalPvrs_Category", "PgvdId_Text")
        VALUES ("PgvdVulnerabilities_UpdateVulnerability"."GlobalPvrs_Category", "PgvdVulnerabilities_UpdateVulnerability"."PgvdId_Text")
        RETURNING "PgvdVulnerabilities26"."Vulnerability_Id" INTO id;
    ELSE
        UPDATE "PgvdVulnerabilities26" V SET "GlobalPvrs_Category" = "PgvdVulnerabilities_UpdateVulnerability"."GlobalPvrs_Category" WHERE V."Vulnerability_Id" = id;
    END IF;
    INSERT INTO "PgvdPackageVersionIds" ("PackageVersion_Id", "Vulnerability_Id")
    SELECT DISTINCT trim(x)::integer, id FROM unnest(string_to_array(coalesce("PgvdVulnerabilities_UpdateVulnerability"."PackageVersionIds_Csv", ''), ',')) x WHERE trim(x) <> ''
    ON CONFLICT ON CONSTRAINT "PK__PgvdPackageVersionIds" DO NOTHING;
END
$$;

-- ---- Assessment types ----

CREATE OR REPLACE FUNCTION "PgvdAssessmentTypes_GetPgvdAssessmentTypes"("IncludeInactive_Indicator" boolean DEFAULT NULL)
RETURNS SETOF "PgvdAssessmentTypes"
LANGUAGE sql
AS $$
    SELECT * FROM "PgvdAssessmentTypes" T
     WHERE T."Active_Indicator" OR coalesce("PgvdAssessmentTypes_GetPgvdAssessmentTypes"."IncludeInactive_Indicator", false)
     ORDER BY T."AssessmentType_Name";
$$;

CREATE OR REPLACE PROCEDURE "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"("AssessmentType_Name" text, "Expiration_Days" integer DEFAULT NULL, "Severity_Code" text DEFAULT NULL,
    "Color_Value" integer DEFAULT NULL, "AutoAssess_CVSS_Range" text DEFAULT NULL, "Active_Indicator" boolean DEFAULT NULL, "AutoAssess_Pvrs_Csv" text DEFAULT NULL,
    "Description_Text" text DEFAULT NULL, INOUT "AssessmentType_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."AssessmentType_Id" IS NULL THEN
        INSERT INTO "PgvdAssessmentTypes" ("Active_Indicator", "AssessmentType_Name", "AutoAssess_CVSS_Range", "AutoAssess_Pvrs_Csv", "Color_Value", "Description_Text", "Expiration_Days", "Severity_Code")
        VALUES (coalesce("PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."Active_Indicator", true), "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."AssessmentType_Name",
                "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."AutoAssess_CVSS_Range", "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."AutoAssess_Pvrs_Csv",
                coalesce("PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."Color_Value", 0), "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."Description_Text",
                "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."Expiration_Days", coalesce("PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."Severity_Code", 'L'))
        RETURNING "PgvdAssessmentTypes"."AssessmentType_Id" INTO "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."AssessmentType_Id";
    ELSE
        UPDATE "PgvdAssessmentTypes" T
           SET "Active_Indicator" = coalesce("PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."Active_Indicator", T."Active_Indicator"),
               "AssessmentType_Name" = "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."AssessmentType_Name",
               "AutoAssess_CVSS_Range" = "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."AutoAssess_CVSS_Range",
               "AutoAssess_Pvrs_Csv" = "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."AutoAssess_Pvrs_Csv",
               "Color_Value" = coalesce("PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."Color_Value", T."Color_Value"),
               "Description_Text" = "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."Description_Text",
               "Expiration_Days" = "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."Expiration_Days",
               "Severity_Code" = coalesce("PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."Severity_Code", T."Severity_Code")
         WHERE T."AssessmentType_Id" = "PgvdAssessmentTypes_CreateOrUpdateAssessmentType"."AssessmentType_Id";
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "PgvdAssessmentTypes_DeleteAssessmentType"("AssessmentType_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "PgvdAssessments26" A WHERE A."AssessmentType_Id" = "PgvdAssessmentTypes_DeleteAssessmentType"."AssessmentType_Id";
    DELETE FROM "PolicyAssessmentTypeRules26" R WHERE R."AssessmentType_Id" = "PgvdAssessmentTypes_DeleteAssessmentType"."AssessmentType_Id";
    DELETE FROM "PgvdAssessmentTypes" T WHERE T."AssessmentType_Id" = "PgvdAssessmentTypes_DeleteAssessmentType"."AssessmentType_Id";
END
$$;

-- ---- Assessments ----

CREATE OR REPLACE VIEW "PgvdAssessments_Extended" AS
SELECT A."AssessedBy_User_Name", A."Assessment_Date", A."Assessment_Id", A."AssessmentType_Id", A."Expiry_Date", A."Policy_Id", A."Project_Id", A."Vulnerability_Id",
       T."AssessmentType_Name", T."Color_Value", T."Description_Text", T."Severity_Code", V."PgvdId_Text"
  FROM "PgvdAssessments26" A
  JOIN "PgvdAssessmentTypes" T ON T."AssessmentType_Id" = A."AssessmentType_Id"
  JOIN "PgvdVulnerabilities26" V ON V."Vulnerability_Id" = A."Vulnerability_Id";

-- Every assessment, or those of one vulnerability.
CREATE OR REPLACE FUNCTION "PgvdAssessments_GetAssessments"("Vulnerability_Id" integer DEFAULT NULL)
RETURNS SETOF "PgvdAssessments_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "PgvdAssessments_Extended" A
     WHERE "PgvdAssessments_GetAssessments"."Vulnerability_Id" IS NULL OR A."Vulnerability_Id" = "PgvdAssessments_GetAssessments"."Vulnerability_Id"
     ORDER BY A."Assessment_Date" DESC;
$$;

-- One assessment per vulnerability, policy and project: a new one replaces the old.
CREATE OR REPLACE PROCEDURE "PgvdAssessments_AssessVulnerability"("PgvdId_Text" text, "Policy_Id" integer DEFAULT NULL, "Project_Id" integer DEFAULT NULL,
    "AssessmentType_Id" integer DEFAULT NULL, "Expiry_Date" timestamptz DEFAULT NULL, "AssessedBy_User_Name" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    id integer;
BEGIN
    SELECT V."Vulnerability_Id" INTO id FROM "PgvdVulnerabilities26" V WHERE V."PgvdId_Text" = "PgvdAssessments_AssessVulnerability"."PgvdId_Text";
    IF id IS NULL THEN
        INSERT INTO "PgvdVulnerabilities26" ("PgvdId_Text") VALUES ("PgvdAssessments_AssessVulnerability"."PgvdId_Text")
        RETURNING "PgvdVulnerabilities26"."Vulnerability_Id" INTO id;
    END IF;
    DELETE FROM "PgvdAssessments26" A
     WHERE A."Vulnerability_Id" = id
       AND A."Policy_Id" IS NOT DISTINCT FROM "PgvdAssessments_AssessVulnerability"."Policy_Id"
       AND A."Project_Id" IS NOT DISTINCT FROM "PgvdAssessments_AssessVulnerability"."Project_Id";
    IF "PgvdAssessments_AssessVulnerability"."AssessmentType_Id" IS NOT NULL THEN
        INSERT INTO "PgvdAssessments26" ("AssessedBy_User_Name", "Assessment_Date", "AssessmentType_Id", "Expiry_Date", "Policy_Id", "Project_Id", "Vulnerability_Id")
        VALUES ("PgvdAssessments_AssessVulnerability"."AssessedBy_User_Name", now(), "PgvdAssessments_AssessVulnerability"."AssessmentType_Id",
                "PgvdAssessments_AssessVulnerability"."Expiry_Date", "PgvdAssessments_AssessVulnerability"."Policy_Id", "PgvdAssessments_AssessVulnerability"."Project_Id", id);
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "PgvdAssessments_DeleteAssessment"("Assessment_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "PgvdAssessments26" A WHERE A."Assessment_Id" = "PgvdAssessments_DeleteAssessment"."Assessment_Id";
$$;

-- ---- Comments ----

CREATE OR REPLACE FUNCTION "PgvdComments_GetComments"("Vulnerability_Id" integer)
RETURNS SETOF "PgvdComments26"
LANGUAGE sql
AS $$
    SELECT * FROM "PgvdComments26" C WHERE C."Vulnerability_Id" = "PgvdComments_GetComments"."Vulnerability_Id" ORDER BY C."Comment_Sequence";
$$;

CREATE OR REPLACE PROCEDURE "PgvdComments_CreateOrUpdateComment"("PgvdId_Text" text, "Comment_Text" text, "CommentedBy_User_Name" text, "CommentedOn_Date" timestamptz DEFAULT NULL,
    INOUT "Comment_Sequence" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    id integer;
BEGIN
    SELECT V."Vulnerability_Id" INTO id FROM "PgvdVulnerabilities26" V WHERE V."PgvdId_Text" = "PgvdComments_CreateOrUpdateComment"."PgvdId_Text";
    IF "PgvdComments_CreateOrUpdateComment"."Comment_Sequence" IS NULL THEN
        SELECT coalesce(max(C."Comment_Sequence"), 0) + 1 INTO "PgvdComments_CreateOrUpdateComment"."Comment_Sequence" FROM "PgvdComments26" C WHERE C."Vulnerability_Id" = id;
        INSERT INTO "PgvdComments26" ("Comment_Date", "Comment_Sequence", "Comment_Text", "Comment_User_Name", "Vulnerability_Id")
        VALUES (coalesce("PgvdComments_CreateOrUpdateComment"."CommentedOn_Date", now()), "PgvdComments_CreateOrUpdateComment"."Comment_Sequence",
                "PgvdComments_CreateOrUpdateComment"."Comment_Text", "PgvdComments_CreateOrUpdateComment"."CommentedBy_User_Name", id);
    ELSE
        UPDATE "PgvdComments26" C SET "Comment_Text" = "PgvdComments_CreateOrUpdateComment"."Comment_Text"
         WHERE C."Vulnerability_Id" = id AND C."Comment_Sequence" = "PgvdComments_CreateOrUpdateComment"."Comment_Sequence";
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "PgvdComments_DeleteComment"("Vulnerability_Id" integer, "Comment_Sequence" integer)
LANGUAGE sql
AS $$
    DELETE FROM "PgvdComments26" C WHERE C."Vulnerability_Id" = "PgvdComments_DeleteComment"."Vulnerability_Id" AND C."Comment_Sequence" = "PgvdComments_DeleteComment"."Comment_Sequence";
$$;
