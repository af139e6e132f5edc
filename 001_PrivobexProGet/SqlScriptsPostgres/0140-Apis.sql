-- HTTP APIs: the licences and variables the feed management API (/api/management/feeds) reads.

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
