-- HTTP APIs: the licences and variables the feed management API (/api/management/feeds) reads, and
-- the procedures the native API (/api/json) offers.

-- Two result sets: the licences, then their URLs.
CREATE OR REPLACE FUNCTION "Licenses_GetLicenses"()
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    licenses refcursor := 'licenses';
    urls refcursor := 'license_urls';
BEGIN
    OPEN licenses FOR
        SELECT L."External_Id", L."License_Id", L."Title_Text"
          FROM "Licenses" L
         ORDER BY L."External_Id";
    RETURN NEXT licenses;

    OPEN urls FOR
        SELECT U.*
          FROM "LicenseUrls" U
         ORDER BY U."License_Id", U."License_Url";
    RETURN NEXT urls;
END
$$;

-- Every variable, global (no Feed_Id) and per feed; the feed models of /api/management list them.
CREATE OR REPLACE FUNCTION "Variables_GetVariables"()
RETURNS SETOF "Variables"
LANGUAGE sql
AS $$
    SELECT V.*
      FROM "Variables" V
     ORDER BY V."Feed_Id" NULLS FIRST, V."Variable_Name";
$$;

-- The stored procedures the native API (/api/json/<name>) and the API reference page offer: every
-- routine of this schema named as a procedure (Prefix_Name), with its comment as description.
CREATE OR REPLACE FUNCTION "__GetStoredProcInfo"()
RETURNS TABLE ("StoredProc_Name" text, "Internal_Indicator" boolean, "ReturnType_Name" text, "DataTableNames_Csv" text,
    "OutputPropertyNames_Csv" text, "Description_Text" text, "Remarks_Text" text)
LANGUAGE sql
AS $$
    SELECT P.proname::text, false, NULL::text, NULL::text, NULL::text, obj_description(P.oid, 'pg_proc'), NULL::text
      FROM pg_proc P
     WHERE P.pronamespace = current_schema()::regnamespace
       AND P.proname ~ '^[A-Z][A-Za-z0-9]*_[A-Za-z0-9_]+$'
     ORDER BY P.proname;
$$;
