-- Projects, their builds, build stages, build packages, issues, comments and imported SBOMs
-- (/projects pages, SBOM import and export, /api/sca, the build analyzer).

-- A new build starts in the stage with the lowest display sequence; an SBOM import puts a new
-- build in "Build": that stage is there from the start.
INSERT INTO "ProjectBuildStages" ("ProjectBuildStage_Name")
SELECT 'Build'
 WHERE NOT EXISTS (SELECT 1 FROM "ProjectBuildStages");

CREATE OR REPLACE VIEW "ProjectBuilds_Extended" AS
SELECT B.*,
       P."FeedGroup_Id",
       P."Project_Name",
       P."Project_Description",
       (SELECT count(*)::integer FROM "ProjectBuildPackages" BP WHERE BP."ProjectBuild_Id" = B."ProjectBuild_Id") AS "PackageCount",
       (SELECT count(*)::integer FROM "ProjectIssues" I WHERE I."ProjectBuild_Id" = B."ProjectBuild_Id") AS "IssueCount",
       (SELECT count(*)::integer FROM "ProjectIssues" I WHERE I."ProjectBuild_Id" = B."ProjectBuild_Id" AND I."ResolvedOn_Date" IS NULL) AS "Unresolved_Issue_Count",
       (SELECT count(DISTINCT L."License_Id")::integer
          FROM "ProjectBuildPackages" BP
          JOIN "PackageLicenses23" L ON L."PackageVersion_Id" = BP."PackageVersion_Id"
         WHERE BP."ProjectBuild_Id" = B."ProjectBuild_Id") AS "LicenseCount",
       B."Vulnerability_Count" AS "VunlCount"
  FROM "ProjectBuilds" B
  JOIN "Projects" P ON P."Project_Id" = B."Project_Id";

CREATE OR REPLACE VIEW "ProjectBuildPackages_Extended" AS
SELECT BP."Analysis_Date", BP."Detail_Text", BP."PackageVersion_Id", BP."ProjectBuild_Id", BP."Result_Code",
       B."Build_Number", B."Created_Date", B."LastAnalyzed_Date", B."Project_Id", B."ProjectBuildStage_Name", B."Release_Number",
       (SELECT count(*)::integer FROM "PgvdPackageVersionIds" PV WHERE PV."PackageVersion_Id" = BP."PackageVersion_Id") AS "Vulnerability_Count",
       P."Project_Name",
       V."Package_Version", V."Qualifier_Text", V."PackageName_Id",
       N."Package_Name", N."PackageGroup_Name", N."PackageType_Name"
  FROM "ProjectBuildPackages" BP
  JOIN "ProjectBuilds" B ON B."ProjectBuild_Id" = BP."ProjectBuild_Id"
  JOIN "Projects" P ON P."Project_Id" = B."Project_Id"
  JOIN "PackageVersionIds" V ON V."PackageVersion_Id" = BP."PackageVersion_Id"
  JOIN "PackageNameIds" N ON N."PackageName_Id" = V."PackageName_Id";

CREATE OR REPLACE VIEW "ProjectIssues_Extended" AS
SELECT I."CreatedOn_Date", I."Detail_Text", I."Issue_Sequence", I."PackageVersion_Id", I."Project_Id", I."ProjectBuild_Id", I."ResolvedOn_Date",
       B."Build_Number", B."Release_Number",
       P."Project_Name", P."Project_Owner",
       V."Package_Version", V."Qualifier_Text", N."PackageName_Id",
       N."Package_Name", N."PackageGroup_Name", N."PackageType_Name"
  FROM "ProjectIssues" I
  JOIN "Projects" P ON P."Project_Id" = I."Project_Id"
  LEFT JOIN "ProjectBuilds" B ON B."ProjectBuild_Id" = I."ProjectBuild_Id"
  LEFT JOIN "PackageVersionIds" V ON V."PackageVersion_Id" = I."PackageVersion_Id"
  LEFT JOIN "PackageNameIds" N ON N."PackageName_Id" = V."PackageName_Id";

CREATE OR REPLACE VIEW "PackageLicenses_Extended" AS
SELECT PL."License_Id", PL."PackageVersion_Id",
       L."External_Id", L."Title_Text",
       V."Package_Version", V."Qualifier_Text", N."PackageName_Id",
       N."Package_Name", N."Package_Name_Lower", N."PackageGroup_Name", N."PackageGroup_Name_Lower", N."PackageType_Name"
  FROM "PackageLicenses23" PL
  JOIN "Licenses" L ON L."License_Id" = PL."License_Id"
  JOIN "PackageVersionIds" V ON V."PackageVersion_Id" = PL."PackageVersion_Id"
  JOIN "PackageNameIds" N ON N."PackageName_Id" = V."PackageName_Id";

-- ---- Projects ----

CREATE OR REPLACE FUNCTION "Projects_GetProject"("Project_Id" integer DEFAULT NULL, "Project_Name" text DEFAULT NULL)
RETURNS SETOF "Projects"
LANGUAGE sql
AS $$
    SELECT P.*
      FROM "Projects" P
     WHERE P."Project_Id" = "Projects_GetProject"."Project_Id"
        OR ("Projects_GetProject"."Project_Id" IS NULL AND lower(P."Project_Name") = lower("Projects_GetProject"."Project_Name"));
$$;

CREATE OR REPLACE FUNCTION "Projects_GetProjectInfo"("Project_Id" integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    projects refcursor := 'Projects';
    feeds refcursor := 'ProjectFeeds';
    policies refcursor := 'ProjectPolicies';
BEGIN
    OPEN projects FOR SELECT * FROM "Projects" P WHERE P."Project_Id" = "Projects_GetProjectInfo"."Project_Id";
    RETURN NEXT projects;
    OPEN feeds FOR SELECT * FROM "ProjectFeeds" F WHERE F."Project_Id" = "Projects_GetProjectInfo"."Project_Id";
    RETURN NEXT feeds;
    OPEN policies FOR SELECT * FROM "ProjectPolicies" P WHERE P."Project_Id" = "Projects_GetProjectInfo"."Project_Id";
    RETURN NEXT policies;
END
$$;

-- A null PolicyIds_Csv or FeedIds_Csv leaves the project's policies or feeds as they are; an empty
-- one clears them.
CREATE OR REPLACE PROCEDURE "Projects_CreateOrUpdateProject"("Project_Name" text, "Project_Description" text, "Project_Owner" text, "Project_Configuration" text,
    "FeedGroup_Id" integer, "PolicyIds_Csv" text DEFAULT NULL, "FeedIds_Csv" text DEFAULT NULL, INOUT "Project_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Projects_CreateOrUpdateProject"."Project_Id" IS NULL THEN
        INSERT INTO "Projects" ("FeedGroup_Id", "Project_Configuration", "Project_Description", "Project_Name", "Project_Owner")
        VALUES ("Projects_CreateOrUpdateProject"."FeedGroup_Id", "Projects_CreateOrUpdateProject"."Project_Configuration", "Projects_CreateOrUpdateProject"."Project_Description",
                "Projects_CreateOrUpdateProject"."Project_Name", "Projects_CreateOrUpdateProject"."Project_Owner")
        RETURNING "Projects"."Project_Id" INTO "Projects_CreateOrUpdateProject"."Project_Id";
    ELSE
        UPDATE "Projects" P
           SET "FeedGroup_Id" = "Projects_CreateOrUpdateProject"."FeedGroup_Id",
               "Project_Configuration" = "Projects_CreateOrUpdateProject"."Project_Configuration",
               "Project_Description" = "Projects_CreateOrUpdateProject"."Project_Description",
               "Project_Name" = "Projects_CreateOrUpdateProject"."Project_Name",
               "Project_Owner" = "Projects_CreateOrUpdateProject"."Project_Owner"
         WHERE P."Project_Id" = "Projects_CreateOrUpdateProject"."Project_Id";
    END IF;

    IF "Projects_CreateOrUpdateProject"."PolicyIds_Csv" IS NOT NULL THEN
        DELETE FROM "ProjectPolicies" P WHERE P."Project_Id" = "Projects_CreateOrUpdateProject"."Project_Id";
        INSERT INTO "ProjectPolicies" ("Policy_Id", "Project_Id")
        SELECT DISTINCT trim(x)::integer, "Projects_CreateOrUpdateProject"."Project_Id"
          FROM unnest(string_to_array("Projects_CreateOrUpdateProject"."PolicyIds_Csv", ',')) x
         WHERE trim(x) <> '';
    END IF;

    IF "Projects_CreateOrUpdateProject"."FeedIds_Csv" IS NOT NULL THEN
        DELETE FROM "ProjectFeeds" F WHERE F."Project_Id" = "Projects_CreateOrUpdateProject"."Project_Id";
        INSERT INTO "ProjectFeeds" ("Feed_Id", "Project_Id")
        SELECT DISTINCT trim(x)::integer, "Projects_CreateOrUpdateProject"."Project_Id"
          FROM unnest(string_to_array("Projects_CreateOrUpdateProject"."FeedIds_Csv", ',')) x
         WHERE trim(x) <> '';
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "Projects_DeleteProject"("Project_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "ProjectBuildPackages" BP USING "ProjectBuilds" B
     WHERE BP."ProjectBuild_Id" = B."ProjectBuild_Id" AND B."Project_Id" = "Projects_DeleteProject"."Project_Id";
    DELETE FROM "ProjectBuildComments" C USING "ProjectBuilds" B
     WHERE C."ProjectBuild_Id" = B."ProjectBuild_Id" AND B."Project_Id" = "Projects_DeleteProject"."Project_Id";
    DELETE FROM "ProjectBuildSboms" S USING "ProjectBuilds" B
     WHERE S."ProjectBuild_Id" = B."ProjectBuild_Id" AND B."Project_Id" = "Projects_DeleteProject"."Project_Id";
    DELETE FROM "ProjectIssues" I WHERE I."Project_Id" = "Projects_DeleteProject"."Project_Id";
    DELETE FROM "ProjectBuilds" B WHERE B."Project_Id" = "Projects_DeleteProject"."Project_Id";
    DELETE FROM "ProjectFeeds" F WHERE F."Project_Id" = "Projects_DeleteProject"."Project_Id";
    DELETE FROM "ProjectPolicies" P WHERE P."Project_Id" = "Projects_DeleteProject"."Project_Id";
    DELETE FROM "Projects" P WHERE P."Project_Id" = "Projects_DeleteProject"."Project_Id";
END
$$;

-- Each project with its latest build (by creation) and its build counts.
CREATE OR REPLACE FUNCTION "Projects_GetProjectsDashboard"()
RETURNS TABLE ("Active_Build_Count" integer, "FeedGroup_Id" integer, "Latest_Build_Number" text, "Latest_BuildStage_Name" text,
    "Latest_LastAnalyzed_Date" timestamptz, "Latest_LastAnalyzed_Result_Code" text, "Latest_ProjectBuild_Id" integer,
    "Latest_Total_Issue_Count" integer, "Latest_Unresolved_Issue_Count" integer, "Latest_Vulnerability_Count" integer,
    "Project_Configuration" text, "Project_Description" text, "Project_Id" integer, "Project_Name" text, "Project_Owner" text,
    "Total_Build_Count" integer, "Unassessed_Build_Count" integer)
LANGUAGE sql
AS $$
    SELECT (SELECT count(*)::integer FROM "ProjectBuilds" B WHERE B."Project_Id" = P."Project_Id" AND B."BuildStatus_Code" = 'A'),
           P."FeedGroup_Id", L."Build_Number", L."ProjectBuildStage_Name", L."LastAnalyzed_Date", L."LastAnalyzed_Result_Code", L."ProjectBuild_Id",
           L."IssueCount", L."Unresolved_Issue_Count", L."Vulnerability_Count",
           P."Project_Configuration", P."Project_Description", P."Project_Id", P."Project_Name", P."Project_Owner",
           (SELECT count(*)::integer FROM "ProjectBuilds" B WHERE B."Project_Id" = P."Project_Id"),
           (SELECT count(*)::integer FROM "ProjectBuilds" B WHERE B."Project_Id" = P."Project_Id" AND B."LastAnalyzed_Date" IS NULL)
      FROM "Projects" P
      LEFT JOIN LATERAL (SELECT * FROM "ProjectBuilds_Extended" B WHERE B."Project_Id" = P."Project_Id"
                          ORDER BY B."Created_Date" DESC, B."ProjectBuild_Id" DESC LIMIT 1) L ON true
     ORDER BY P."Project_Name";
$$;

-- ---- Builds ----

CREATE OR REPLACE FUNCTION "Projects_GetBuild"("ProjectBuild_Id" integer)
RETURNS SETOF "ProjectBuilds_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "ProjectBuilds_Extended" B WHERE B."ProjectBuild_Id" = "Projects_GetBuild"."ProjectBuild_Id";
$$;

CREATE OR REPLACE FUNCTION "Projects_GetBuildByProject"("Project_Id" integer, "Build_Number" text)
RETURNS SETOF "ProjectBuilds_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "ProjectBuilds_Extended" B
     WHERE B."Project_Id" = "Projects_GetBuildByProject"."Project_Id"
       AND B."Build_Number" = "Projects_GetBuildByProject"."Build_Number"
     ORDER BY B."ProjectBuild_Id" DESC
     LIMIT 1;
$$;

-- Archived builds (status "U") only when IncludeArchived_Indicator is Y or a status is asked for;
-- ShouldFilterByLastBuild_Indicator keeps each project's latest build; newest first.
CREATE OR REPLACE FUNCTION "Projects_GetBuilds"("Project_Id" integer DEFAULT NULL, "IncludeArchived_Indicator" boolean DEFAULT NULL, "BuildStatus_Code" text DEFAULT NULL,
    "Release_Number" text DEFAULT NULL, "Page_Size" integer DEFAULT NULL, "ShouldFilterByLastBuild_Indicator" boolean DEFAULT NULL)
RETURNS SETOF "ProjectBuilds_Extended"
LANGUAGE sql
AS $$
    SELECT B.*
      FROM "ProjectBuilds_Extended" B
     WHERE ("Projects_GetBuilds"."Project_Id" IS NULL OR B."Project_Id" = "Projects_GetBuilds"."Project_Id")
       AND ("Projects_GetBuilds"."Release_Number" IS NULL OR B."Release_Number" = "Projects_GetBuilds"."Release_Number")
       AND CASE WHEN "Projects_GetBuilds"."BuildStatus_Code" IS NOT NULL THEN B."BuildStatus_Code" = "Projects_GetBuilds"."BuildStatus_Code"
                WHEN "Projects_GetBuilds"."IncludeArchived_Indicator" IS FALSE THEN B."BuildStatus_Code" <> 'U'
                ELSE true END
       AND (NOT coalesce("Projects_GetBuilds"."ShouldFilterByLastBuild_Indicator", false)
            OR B."ProjectBuild_Id" = (SELECT max(X."ProjectBuild_Id") FROM "ProjectBuilds" X WHERE X."Project_Id" = B."Project_Id"))
     ORDER BY B."Created_Date" DESC, B."ProjectBuild_Id" DESC
     LIMIT "Projects_GetBuilds"."Page_Size";
$$;

CREATE OR REPLACE PROCEDURE "Projects_CreateOrUpdateBuild"("Project_Id" integer DEFAULT NULL, "Release_Number" text DEFAULT NULL, "Build_Number" text DEFAULT NULL,
    "ProjectBuildStage_Name" text DEFAULT NULL, "BuildStatus_Code" text DEFAULT NULL, "ProjectBuild_Configuration" text DEFAULT NULL,
    "LastAnalyzed_Date" timestamptz DEFAULT NULL, "LastAnalyzed_Result_Code" text DEFAULT NULL, "Vulnerability_Count" integer DEFAULT NULL,
    INOUT "ProjectBuild_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    -- A new build comes with no id, or with 0 from /api/sca/builds (an id no build has).
    IF NOT EXISTS (SELECT 1 FROM "ProjectBuilds" B WHERE B."ProjectBuild_Id" = "Projects_CreateOrUpdateBuild"."ProjectBuild_Id") THEN
        INSERT INTO "ProjectBuilds" ("Build_Number", "BuildStatus_Code", "Created_Date", "LastAnalyzed_Date", "LastAnalyzed_Result_Code", "Project_Id",
                                     "ProjectBuild_Configuration", "ProjectBuildStage_Name", "Release_Number", "Updated_Date", "Vulnerability_Count")
        VALUES ("Projects_CreateOrUpdateBuild"."Build_Number", coalesce("Projects_CreateOrUpdateBuild"."BuildStatus_Code", 'A'), now(),
                "Projects_CreateOrUpdateBuild"."LastAnalyzed_Date", "Projects_CreateOrUpdateBuild"."LastAnalyzed_Result_Code", "Projects_CreateOrUpdateBuild"."Project_Id",
                "Projects_CreateOrUpdateBuild"."ProjectBuild_Configuration", "Projects_CreateOrUpdateBuild"."ProjectBuildStage_Name",
                "Projects_CreateOrUpdateBuild"."Release_Number", now(), coalesce("Projects_CreateOrUpdateBuild"."Vulnerability_Count", 0))
        RETURNING "ProjectBuilds"."ProjectBuild_Id" INTO "Projects_CreateOrUpdateBuild"."ProjectBuild_Id";
    ELSE
        UPDATE "ProjectBuilds" B
           SET "Build_Number" = coalesce("Projects_CreateOrUpdateBuild"."Build_Number", B."Build_Number"),
               "BuildStatus_Code" = coalesce("Projects_CreateOrUpdateBuild"."BuildStatus_Code", B."BuildStatus_Code"),
               "LastAnalyzed_Date" = "Projects_CreateOrUpdateBuild"."LastAnalyzed_Date",
               "LastAnalyzed_Result_Code" = "Projects_CreateOrUpdateBuild"."LastAnalyzed_Result_Code",
               "Project_Id" = coalesce("Projects_CreateOrUpdateBuild"."Project_Id", B."Project_Id"),
               "ProjectBuild_Configuration" = "Projects_CreateOrUpdateBuild"."ProjectBuild_Configuration",
               "ProjectBuildStage_Name" = coalesce("Projects_CreateOrUpdateBuild"."ProjectBuildStage_Name", B."ProjectBuildStage_Name"),
               "Release_Number" = "Projects_CreateOrUpdateBuild"."Release_Number",
               "Updated_Date" = now(),
               "Vulnerability_Count" = coalesce("Projects_CreateOrUpdateBuild"."Vulnerability_Count", B."Vulnerability_Count")
         WHERE B."ProjectBuild_Id" = "Projects_CreateOrUpdateBuild"."ProjectBuild_Id";
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "Projects_DeleteBuild"("ProjectBuild_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "ProjectBuildPackages" BP WHERE BP."ProjectBuild_Id" = "Projects_DeleteBuild"."ProjectBuild_Id";
    DELETE FROM "ProjectBuildComments" C WHERE C."ProjectBuild_Id" = "Projects_DeleteBuild"."ProjectBuild_Id";
    DELETE FROM "ProjectBuildSboms" S WHERE S."ProjectBuild_Id" = "Projects_DeleteBuild"."ProjectBuild_Id";
    DELETE FROM "ProjectIssues" I WHERE I."ProjectBuild_Id" = "Projects_DeleteBuild"."ProjectBuild_Id";
    DELETE FROM "ProjectBuilds" B WHERE B."ProjectBuild_Id" = "Projects_DeleteBuild"."ProjectBuild_Id";
END
$$;

CREATE OR REPLACE PROCEDURE "Projects_PromoteBuild"("ProjectBuild_Id" integer, "ProjectBuildStage_Name" text)
LANGUAGE sql
AS $$
    UPDATE "ProjectBuilds" B
       SET "ProjectBuildStage_Name" = "Projects_PromoteBuild"."ProjectBuildStage_Name",
           "Updated_Date" = now()
     WHERE B."ProjectBuild_Id" = "Projects_PromoteBuild"."ProjectBuild_Id";
$$;

-- Value1 is the new status code.
CREATE OR REPLACE PROCEDURE "Projects_SetBuildStatus"("ProjectBuild_Id" integer, "Value1" text)
LANGUAGE sql
AS $$
    UPDATE "ProjectBuilds" B
       SET "BuildStatus_Code" = "Projects_SetBuildStatus"."Value1",
           "Updated_Date" = now()
     WHERE B."ProjectBuild_Id" = "Projects_SetBuildStatus"."ProjectBuild_Id";
$$;

-- Result sets in the order the C# wrapper reads them: the build, its packages, the feeds that hold
-- them (the project's feeds, or any feed when it has none), its issues, its comments, the
-- packages' licences.
CREATE OR REPLACE FUNCTION "Projects_GetBuildInfo"("ProjectBuild_Id" integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    build refcursor := 'ProjectBuilds_Extended';
    packages refcursor := 'ProjectBuildPackages_Extended';
    feeds refcursor := 'ProjectBuildPackages_Feeds';
    issues refcursor := 'ProjectIssues_Extended';
    comments refcursor := 'ProjectBuildComments';
    licenses refcursor := 'PackageLicenses_Extended';
BEGIN
    OPEN build FOR SELECT * FROM "ProjectBuilds_Extended" B WHERE B."ProjectBuild_Id" = "Projects_GetBuildInfo"."ProjectBuild_Id";
    RETURN NEXT build;
    OPEN packages FOR SELECT * FROM "ProjectBuildPackages_Extended" BP WHERE BP."ProjectBuild_Id" = "Projects_GetBuildInfo"."ProjectBuild_Id"
                       ORDER BY BP."PackageType_Name", BP."PackageGroup_Name", BP."Package_Name", BP."Package_Version";
    RETURN NEXT packages;
    OPEN feeds FOR
        SELECT DISTINCT ON (BP."PackageVersion_Id") FPV."Feed_Id", BP."Package_Version", BP."PackageName_Id", BP."ProjectBuild_Id"
          FROM "ProjectBuildPackages_Extended" BP
          JOIN "FeedPackageVersions" FPV ON FPV."PackageVersion_Id" = BP."PackageVersion_Id"
         WHERE BP."ProjectBuild_Id" = "Projects_GetBuildInfo"."ProjectBuild_Id"
           AND (NOT EXISTS (SELECT 1 FROM "ProjectFeeds" PF WHERE PF."Project_Id" = BP."Project_Id")
                OR EXISTS (SELECT 1 FROM "ProjectFeeds" PF WHERE PF."Project_Id" = BP."Project_Id" AND PF."Feed_Id" = FPV."Feed_Id"))
         ORDER BY BP."PackageVersion_Id", FPV."Feed_Id";
    RETURN NEXT feeds;
    OPEN issues FOR SELECT * FROM "ProjectIssues_Extended" I WHERE I."ProjectBuild_Id" = "Projects_GetBuildInfo"."ProjectBuild_Id" ORDER BY I."Issue_Sequence";
    RETURN NEXT issues;
    OPEN comments FOR SELECT * FROM "ProjectBuildComments" C WHERE C."ProjectBuild_Id" = "Projects_GetBuildInfo"."ProjectBuild_Id" ORDER BY C."Comment_Sequence";
    RETURN NEXT comments;
    OPEN licenses FOR
        SELECT L.* FROM "PackageLicenses_Extended" L
         WHERE L."PackageVersion_Id" IN (SELECT BP."PackageVersion_Id" FROM "ProjectBuildPackages" BP WHERE BP."ProjectBuild_Id" = "Projects_GetBuildInfo"."ProjectBuild_Id");
    RETURN NEXT licenses;
END
$$;

-- ---- Build packages ----

CREATE OR REPLACE PROCEDURE "Projects_CreateBuildPackage"("ProjectBuild_Id" integer, "PackageType_Name" text, "PackageGroup_Name" text, "Package_Name" text,
    "Package_Version" text, "Qualifier_Text" text)
LANGUAGE plpgsql
AS $$
DECLARE
    name_id integer;
    version_id integer;
BEGIN
    CALL "PackageNameIds_GetOrCreatePackageNameId"("Projects_CreateBuildPackage"."PackageType_Name", "Projects_CreateBuildPackage"."PackageGroup_Name",
                                                   "Projects_CreateBuildPackage"."Package_Name", true, name_id);
    CALL "PackageVersionIds_GetOrCreatePackageVersionId"(name_id, "Projects_CreateBuildPackage"."Package_Version", nullif("Projects_CreateBuildPackage"."Qualifier_Text", ''), true, version_id);
    INSERT INTO "ProjectBuildPackages" ("PackageVersion_Id", "ProjectBuild_Id", "Result_Code")
    VALUES (version_id, "Projects_CreateBuildPackage"."ProjectBuild_Id", 'I')
    ON CONFLICT ON CONSTRAINT "PK__ProjectBuildPackages" DO NOTHING;
END
$$;

CREATE OR REPLACE PROCEDURE "Projects_DeleteBuildPackage"("ProjectBuild_Id" integer, "PackageVersion_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "ProjectBuildPackages" BP
     WHERE BP."ProjectBuild_Id" = "Projects_DeleteBuildPackage"."ProjectBuild_Id"
       AND BP."PackageVersion_Id" = "Projects_DeleteBuildPackage"."PackageVersion_Id";
$$;

-- Value3 is the analysis detail.
CREATE OR REPLACE PROCEDURE "Projects_SetPackageAnalysis"("ProjectBuild_Id" integer, "PackageVersion_Id" integer, "Result_Code" text, "Value3" text DEFAULT NULL)
LANGUAGE sql
AS $$
    UPDATE "ProjectBuildPackages" BP
       SET "Result_Code" = "Projects_SetPackageAnalysis"."Result_Code",
           "Detail_Text" = "Projects_SetPackageAnalysis"."Value3",
           "Analysis_Date" = now()
     WHERE BP."ProjectBuild_Id" = "Projects_SetPackageAnalysis"."ProjectBuild_Id"
       AND BP."PackageVersion_Id" = "Projects_SetPackageAnalysis"."PackageVersion_Id";
$$;

-- ---- Build stages ----

CREATE OR REPLACE FUNCTION "Projects_GetBuildStages"()
RETURNS SETOF "ProjectBuildStages"
LANGUAGE sql
AS $$
    SELECT * FROM "ProjectBuildStages" S ORDER BY S."ProjectBuildStage_Id";
$$;

CREATE OR REPLACE PROCEDURE "Projects_CreateOrUpdateBuildStage"("ProjectBuildStage_Name" text, "ProjectBuildStage_Configuration" text, INOUT "ProjectBuildStage_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    old_name text;
BEGIN
    IF "Projects_CreateOrUpdateBuildStage"."ProjectBuildStage_Id" IS NULL THEN
        INSERT INTO "ProjectBuildStages" ("ProjectBuildStage_Configuration", "ProjectBuildStage_Name")
        VALUES ("Projects_CreateOrUpdateBuildStage"."ProjectBuildStage_Configuration", "Projects_CreateOrUpdateBuildStage"."ProjectBuildStage_Name")
        RETURNING "ProjectBuildStages"."ProjectBuildStage_Id" INTO "Projects_CreateOrUpdateBuildStage"."ProjectBuildStage_Id";
    ELSE
        SELECT S."ProjectBuildStage_Name" INTO old_name FROM "ProjectBuildStages" S WHERE S."ProjectBuildStage_Id" = "Projects_CreateOrUpdateBuildStage"."ProjectBuildStage_Id";
        UPDATE "ProjectBuildStages" S
           SET "ProjectBuildStage_Configuration" = "Projects_CreateOrUpdateBuildStage"."ProjectBuildStage_Configuration",
               "ProjectBuildStage_Name" = "Projects_CreateOrUpdateBuildStage"."ProjectBuildStage_Name"
         WHERE S."ProjectBuildStage_Id" = "Projects_CreateOrUpdateBuildStage"."ProjectBuildStage_Id";
        -- builds name their stage: a renamed stage keeps its builds
        UPDATE "ProjectBuilds" B SET "ProjectBuildStage_Name" = "Projects_CreateOrUpdateBuildStage"."ProjectBuildStage_Name" WHERE B."ProjectBuildStage_Name" = old_name;
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "Projects_DeleteBuildStage"("ProjectBuildStage_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "ProjectBuildStages" S WHERE S."ProjectBuildStage_Id" = "Projects_DeleteBuildStage"."ProjectBuildStage_Id";
$$;

-- ---- Issues ----

CREATE OR REPLACE FUNCTION "Projects_GetIssue"("Project_Id" integer, "Issue_Number" integer)
RETURNS SETOF "ProjectIssues_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "ProjectIssues_Extended" I
     WHERE I."Project_Id" = "Projects_GetIssue"."Project_Id" AND I."Issue_Sequence" = "Projects_GetIssue"."Issue_Number";
$$;

CREATE OR REPLACE PROCEDURE "Projects_ResolveIssue"("Project_Id" integer, "Issue_Sequence" integer)
LANGUAGE sql
AS $$
    UPDATE "ProjectIssues" I
       SET "ResolvedOn_Date" = now()
     WHERE I."Project_Id" = "Projects_ResolveIssue"."Project_Id" AND I."Issue_Sequence" = "Projects_ResolveIssue"."Issue_Sequence";
$$;

CREATE OR REPLACE PROCEDURE "Projects_DeleteIssue"("Project_Id" integer, "Issue_Sequence" integer)
LANGUAGE sql
AS $$
    DELETE FROM "ProjectIssues" I
     WHERE I."Project_Id" = "Projects_DeleteIssue"."Project_Id" AND I."Issue_Sequence" = "Projects_DeleteIssue"."Issue_Sequence";
$$;

-- An issue for each of the build's noncompliant packages that has none yet; returns the issues added.
CREATE OR REPLACE FUNCTION "Projects_UpdateIssuesForBuild"("ProjectBuild_Id" integer)
RETURNS SETOF "ProjectIssues_Extended"
LANGUAGE plpgsql
AS $$
DECLARE
    project_id integer;
    next_sequence integer;
    added integer[] := '{}';
    pkg record;
BEGIN
    SELECT B."Project_Id" INTO project_id FROM "ProjectBuilds" B WHERE B."ProjectBuild_Id" = "Projects_UpdateIssuesForBuild"."ProjectBuild_Id";
    SELECT coalesce(max(I."Issue_Sequence"), 0) INTO next_sequence FROM "ProjectIssues" I WHERE I."Project_Id" = project_id;
    FOR pkg IN
        SELECT BP."PackageVersion_Id", BP."Detail_Text"
          FROM "ProjectBuildPackages" BP
         WHERE BP."ProjectBuild_Id" = "Projects_UpdateIssuesForBuild"."ProjectBuild_Id"
           AND BP."Result_Code" = 'N'
           AND NOT EXISTS (SELECT 1 FROM "ProjectIssues" I
                            WHERE I."ProjectBuild_Id" = BP."ProjectBuild_Id" AND I."PackageVersion_Id" = BP."PackageVersion_Id")
         ORDER BY BP."PackageVersion_Id"
    LOOP
        next_sequence := next_sequence + 1;
        INSERT INTO "ProjectIssues" ("CreatedOn_Date", "Detail_Text", "Issue_Sequence", "PackageVersion_Id", "Project_Id", "ProjectBuild_Id")
        VALUES (now(), pkg."Detail_Text", next_sequence, pkg."PackageVersion_Id", project_id, "Projects_UpdateIssuesForBuild"."ProjectBuild_Id");
        added := added || next_sequence;
    END LOOP;
    RETURN QUERY SELECT * FROM "ProjectIssues_Extended" I WHERE I."Project_Id" = project_id AND I."Issue_Sequence" = ANY(added) ORDER BY I."Issue_Sequence";
END
$$;

-- ---- Comments ----

CREATE OR REPLACE FUNCTION "Projects_GetBuildComment"("ProjectBuild_Id" integer, "Comment_Sequence" integer)
RETURNS SETOF "ProjectBuildComments"
LANGUAGE sql
AS $$
    SELECT * FROM "ProjectBuildComments" C
     WHERE C."ProjectBuild_Id" = "Projects_GetBuildComment"."ProjectBuild_Id" AND C."Comment_Sequence" = "Projects_GetBuildComment"."Comment_Sequence";
$$;

CREATE OR REPLACE PROCEDURE "Projects_CreateOrUpdateBuildComment"("ProjectBuild_Id" integer, "Comment_Text" text, INOUT "Comment_Sequence" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Projects_CreateOrUpdateBuildComment"."Comment_Sequence" IS NULL THEN
        SELECT coalesce(max(C."Comment_Sequence"), 0) + 1 INTO "Projects_CreateOrUpdateBuildComment"."Comment_Sequence"
          FROM "ProjectBuildComments" C WHERE C."ProjectBuild_Id" = "Projects_CreateOrUpdateBuildComment"."ProjectBuild_Id";
        INSERT INTO "ProjectBuildComments" ("Comment_Sequence", "Comment_Text", "CommentedBy_User_Name", "CommentedOn_Date", "ProjectBuild_Id")
        VALUES ("Projects_CreateOrUpdateBuildComment"."Comment_Sequence", "Projects_CreateOrUpdateBuildComment"."Comment_Text",
                'SYSTEM', now(), "Projects_CreateOrUpdateBuildComment"."ProjectBuild_Id");
    ELSE
        UPDATE "ProjectBuildComments" C
           SET "Comment_Text" = "Projects_CreateOrUpdateBuildComment"."Comment_Text"
         WHERE C."ProjectBuild_Id" = "Projects_CreateOrUpdateBuildComment"."ProjectBuild_Id"
           AND C."Comment_Sequence" = "Projects_CreateOrUpdateBuildComment"."Comment_Sequence";
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "Projects_DeleteBuildComment"("ProjectBuild_Id" integer, "Comment_Sequence" integer)
LANGUAGE sql
AS $$
    DELETE FROM "ProjectBuildComments" C
     WHERE C."ProjectBuild_Id" = "Projects_DeleteBuildComment"."ProjectBuild_Id" AND C."Comment_Sequence" = "Projects_DeleteBuildComment"."Comment_Sequence";
$$;

-- ---- SBOMs ----

-- The original SBOM as imported (Brotli-compressed by the caller); Project_Date is the upload date.
CREATE OR REPLACE PROCEDURE "Projects_ImportBuildSbom"("Build_Id" integer, "OriginalSbom_Bytes" bytea, "OriginalFormat_Code" text, "Project_Date" timestamptz)
LANGUAGE sql
AS $$
    INSERT INTO "ProjectBuildSboms" ("Format_Code", "OribinalSbom_Bytes", "ProjectBuild_Id", "Upload_Date")
    VALUES ("Projects_ImportBuildSbom"."OriginalFormat_Code", "Projects_ImportBuildSbom"."OriginalSbom_Bytes",
            "Projects_ImportBuildSbom"."Build_Id", coalesce("Projects_ImportBuildSbom"."Project_Date", now()));
$$;

-- Value1, when given, is a format code to keep to.
CREATE OR REPLACE FUNCTION "Projects_GetBuildSboms"("ProjectBuild_Id" integer, "Value1" text DEFAULT NULL)
RETURNS SETOF "ProjectBuildSboms"
LANGUAGE sql
AS $$
    SELECT * FROM "ProjectBuildSboms" S
     WHERE S."ProjectBuild_Id" = "Projects_GetBuildSboms"."ProjectBuild_Id"
       AND ("Projects_GetBuildSboms"."Value1" IS NULL OR S."Format_Code" = "Projects_GetBuildSboms"."Value1")
     ORDER BY S."Upload_Date";
$$;

CREATE OR REPLACE FUNCTION "Projects_GetBuildSbom"("Sbom_Id" integer)
RETURNS SETOF "ProjectBuildSboms"
LANGUAGE sql
AS $$
    SELECT * FROM "ProjectBuildSboms" S WHERE S."ProjectBuildSbom_Id" = "Projects_GetBuildSbom"."Sbom_Id";
$$;

CREATE OR REPLACE PROCEDURE "Projects_DeleteBuildSbom"("ProjectBuildSbom_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "ProjectBuildSboms" S WHERE S."ProjectBuildSbom_Id" = "Projects_DeleteBuildSbom"."ProjectBuildSbom_Id";
$$;

-- ---- Builds of a package, builds of a vulnerability ----

-- The builds that hold a package (any of its versions when none is given); Value4 and Value5 are
-- not used.
CREATE OR REPLACE FUNCTION "Projects_GetBuildsByPackage"("PackageType_Name" text, "PackageGroup_Name" text, "Package_Name" text, "Package_Version" text DEFAULT NULL,
    "Value4" text DEFAULT NULL, "Value5" text DEFAULT NULL)
RETURNS SETOF "ProjectBuilds_Extended"
LANGUAGE sql
AS $$
    SELECT B.* FROM "ProjectBuilds_Extended" B
     WHERE B."ProjectBuild_Id" IN (
           SELECT BP."ProjectBuild_Id" FROM "ProjectBuildPackages_Extended" BP
            WHERE BP."PackageType_Name" = "Projects_GetBuildsByPackage"."PackageType_Name"
              AND lower(BP."Package_Name") = lower("Projects_GetBuildsByPackage"."Package_Name")
              AND lower(coalesce(BP."PackageGroup_Name", '')) = lower(coalesce("Projects_GetBuildsByPackage"."PackageGroup_Name", ''))
              AND ("Projects_GetBuildsByPackage"."Package_Version" IS NULL OR BP."Package_Version" = "Projects_GetBuildsByPackage"."Package_Version"))
     ORDER BY B."Created_Date" DESC;
$$;

CREATE OR REPLACE FUNCTION "Projects_GetBuildPackagesByVulnerability"("VulnerabilityId" integer)
RETURNS SETOF "ProjectBuildPackages_Extended"
LANGUAGE sql
AS $$
    SELECT BP.* FROM "ProjectBuildPackages_Extended" BP
     WHERE BP."PackageVersion_Id" IN (SELECT V."PackageVersion_Id" FROM "PgvdPackageVersionIds" V WHERE V."Vulnerability_Id" = "Projects_GetBuildPackagesByVulnerability"."VulnerabilityId")
     ORDER BY BP."Created_Date" DESC;
$$;
