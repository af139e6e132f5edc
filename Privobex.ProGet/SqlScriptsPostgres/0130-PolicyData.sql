-- Every policy with its rules, exceptions, feeds and projects, read at once by the policy cache
-- (package analysis on the package pages): six result sets in the order the C# wrapper reads them.

CREATE OR REPLACE FUNCTION "Policies_GetAllPolicyData"()
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    policies refcursor := 'Policies';
    assessmentTypeRules refcursor := 'PolicyAssessmentTypeRules26';
    licenseRules refcursor := 'PolicyLicenseRules';
    exceptions refcursor := 'PolicyExceptions';
    feedPolicies refcursor := 'FeedPolicies';
    projectPolicies refcursor := 'ProjectPolicies';
BEGIN
    OPEN policies FOR SELECT * FROM "Policies" ORDER BY "Policy_Id";
    RETURN NEXT policies;
    OPEN assessmentTypeRules FOR SELECT * FROM "PolicyAssessmentTypeRules26";
    RETURN NEXT assessmentTypeRules;
    OPEN licenseRules FOR SELECT * FROM "PolicyLicenseRules";
    RETURN NEXT licenseRules;
    OPEN exceptions FOR SELECT * FROM "PolicyExceptions";
    RETURN NEXT exceptions;
    OPEN feedPolicies FOR SELECT * FROM "FeedPolicies";
    RETURN NEXT feedPolicies;
    OPEN projectPolicies FOR SELECT * FROM "ProjectPolicies";
    RETURN NEXT projectPolicies;
END
$$;
