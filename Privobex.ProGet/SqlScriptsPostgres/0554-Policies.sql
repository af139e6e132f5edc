-- Policies (/administration/policies, /policies/edit-policy pages): their rules, exceptions and
-- feeds. A change marks the feeds it may touch (every feed for the global policy) as updated, so
-- that the stored analyses of their packages are not reused.

CREATE OR REPLACE PROCEDURE policies_touch_feeds("Policy_Id" integer)
LANGUAGE sql
AS $$
    UPDATE "Feeds" F
       SET "LastPolicyUpdate_Date" = now()
     WHERE EXISTS (SELECT 1 FROM "Policies" P
                    WHERE P."Policy_Id" = policies_touch_feeds."Policy_Id"
                      AND (lower(P."Policy_Name") IN ('global', lower(F."Feed_Name"))
                           OR EXISTS (SELECT 1 FROM "FeedPolicies" FP WHERE FP."Policy_Id" = P."Policy_Id" AND FP."Feed_Id" = F."Feed_Id")));
$$;

CREATE OR REPLACE PROCEDURE "Policies_CreateOrUpdatePolicy"("Policy_Name" text, "PriorityOverride_Code" text DEFAULT NULL, "OtherRules_Configuration" text DEFAULT NULL,
    "RiskProfile_Configuration" text DEFAULT NULL, INOUT "Policy_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Policies_CreateOrUpdatePolicy"."Policy_Id" IS NULL THEN
        INSERT INTO "Policies" ("LastUpdated_Date", "OtherRules_Configuration", "Policy_Name", "PriorityOverride_Code", "RiskProfile_Configuration")
        VALUES (now(), "Policies_CreateOrUpdatePolicy"."OtherRules_Configuration", "Policies_CreateOrUpdatePolicy"."Policy_Name",
                "Policies_CreateOrUpdatePolicy"."PriorityOverride_Code", "Policies_CreateOrUpdatePolicy"."RiskProfile_Configuration")
        RETURNING "Policies"."Policy_Id" INTO "Policies_CreateOrUpdatePolicy"."Policy_Id";
    ELSE
        UPDATE "Policies" P
           SET "LastUpdated_Date" = now(),
               "OtherRules_Configuration" = "Policies_CreateOrUpdatePolicy"."OtherRules_Configuration",
               "Policy_Name" = "Policies_CreateOrUpdatePolicy"."Policy_Name",
               "PriorityOverride_Code" = "Policies_CreateOrUpdatePolicy"."PriorityOverride_Code",
               "RiskProfile_Configuration" = "Policies_CreateOrUpdatePolicy"."RiskProfile_Configuration"
         WHERE P."Policy_Id" = "Policies_CreateOrUpdatePolicy"."Policy_Id";
    END IF;
    CALL policies_touch_feeds("Policies_CreateOrUpdatePolicy"."Policy_Id");
END
$$;

CREATE OR REPLACE PROCEDURE "Policies_DeletePolicy"("Policy_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    CALL policies_touch_feeds("Policies_DeletePolicy"."Policy_Id");
    DELETE FROM "PolicyLicenseRules" R WHERE R."Policy_Id" = "Policies_DeletePolicy"."Policy_Id";
    DELETE FROM "PolicyAssessmentTypeRules26" R WHERE R."Policy_Id" = "Policies_DeletePolicy"."Policy_Id";
    DELETE FROM "PolicyExceptions" E WHERE E."Policy_Id" = "Policies_DeletePolicy"."Policy_Id";
    DELETE FROM "FeedPolicies" F WHERE F."Policy_Id" = "Policies_DeletePolicy"."Policy_Id";
    DELETE FROM "ProjectPolicies" P WHERE P."Policy_Id" = "Policies_DeletePolicy"."Policy_Id";
    DELETE FROM "Policies" P WHERE P."Policy_Id" = "Policies_DeletePolicy"."Policy_Id";
END
$$;

-- The policy's feeds become those listed.
CREATE OR REPLACE PROCEDURE "Policies_SetFeeds"("Policy_Id" integer, "FeedIds_Csv" text)
LANGUAGE plpgsql
AS $$
BEGIN
    CALL policies_touch_feeds("Policies_SetFeeds"."Policy_Id");
    DELETE FROM "FeedPolicies" F WHERE F."Policy_Id" = "Policies_SetFeeds"."Policy_Id";
    INSERT INTO "FeedPolicies" ("Feed_Id", "Policy_Id")
    SELECT DISTINCT trim(x)::integer, "Policies_SetFeeds"."Policy_Id"
      FROM unnest(string_to_array(coalesce("Policies_SetFeeds"."FeedIds_Csv", ''), ',')) x
     WHERE trim(x) <> '';
    CALL policies_touch_feeds("Policies_SetFeeds"."Policy_Id");
END
$$;

-- The policy's licence rules become the rows given (License_Id, Rule_Code).
CREATE OR REPLACE PROCEDURE "Policies_UpdatePolicyLicenseRules"("Policy_Id" integer, "LicenseRules_Table" jsonb)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "PolicyLicenseRules" R WHERE R."Policy_Id" = "Policies_UpdatePolicyLicenseRules"."Policy_Id";
    INSERT INTO "PolicyLicenseRules" ("License_Id", "Policy_Id", "Rule_Code")
    SELECT DISTINCT ON (T."License_Id") T."License_Id", "Policies_UpdatePolicyLicenseRules"."Policy_Id", T."Rule_Code"
      FROM jsonb_to_recordset(coalesce("Policies_UpdatePolicyLicenseRules"."LicenseRules_Table", '[]'::jsonb)) AS T("License_Id" integer, "Rule_Code" text);
    CALL policies_touch_feeds("Policies_UpdatePolicyLicenseRules"."Policy_Id");
END
$$;

-- The policy's assessment type rules become the rows given (AssessmentType_Id, Rule_Code).
CREATE OR REPLACE PROCEDURE "Policies_UpdatePolicyAssessmentRules"("Policy_Id" integer, "AssessmentRules_Table" jsonb)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "PolicyAssessmentTypeRules26" R WHERE R."Policy_Id" = "Policies_UpdatePolicyAssessmentRules"."Policy_Id";
    INSERT INTO "PolicyAssessmentTypeRules26" ("AssessmentType_Id", "Policy_Id", "Rule_Code")
    SELECT DISTINCT ON (T."AssessmentType_Id") T."AssessmentType_Id", "Policies_UpdatePolicyAssessmentRules"."Policy_Id", T."Rule_Code"
      FROM jsonb_to_recordset(coalesce("Policies_UpdatePolicyAssessmentRules"."AssessmentRules_Table", '[]'::jsonb)) AS T("AssessmentType_Id" integer, "Rule_Code" text);
    CALL policies_touch_feeds("Policies_UpdatePolicyAssessmentRules"."Policy_Id");
END
$$;

CREATE OR REPLACE PROCEDURE "Policies_CreateOrUpdateException"("Policy_Id" integer, "PolicyException_Configuration" text, INOUT "PolicyException_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Policies_CreateOrUpdateException"."PolicyException_Id" IS NULL THEN
        INSERT INTO "PolicyExceptions" ("Policy_Id", "PolicyException_Configuration")
        VALUES ("Policies_CreateOrUpdateException"."Policy_Id", "Policies_CreateOrUpdateException"."PolicyException_Configuration")
        RETURNING "PolicyExceptions"."PolicyException_Id" INTO "Policies_CreateOrUpdateException"."PolicyException_Id";
    ELSE
        UPDATE "PolicyExceptions" E
           SET "Policy_Id" = "Policies_CreateOrUpdateException"."Policy_Id",
               "PolicyException_Configuration" = "Policies_CreateOrUpdateException"."PolicyException_Configuration"
         WHERE E."PolicyException_Id" = "Policies_CreateOrUpdateException"."PolicyException_Id";
    END IF;
    CALL policies_touch_feeds("Policies_CreateOrUpdateException"."Policy_Id");
END
$$;

CREATE OR REPLACE PROCEDURE "Policies_DeleteException"("PolicyException_Id" integer)
LANGUAGE plpgsql
AS $$
DECLARE
    policy_id integer;
BEGIN
    DELETE FROM "PolicyExceptions" E WHERE E."PolicyException_Id" = "Policies_DeleteException"."PolicyException_Id"
    RETURNING E."Policy_Id" INTO policy_id;
    CALL policies_touch_feeds(policy_id);
END
$$;
