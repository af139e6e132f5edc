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
