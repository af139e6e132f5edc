-- The ProGet 2022 package data the feed migration (retry-migration) imports. A PostgreSQL database
-- never held it (its schema starts with the 2023 package tables), so each feed's legacy packages
-- are empty result sets and there are no legacy symbol packages to move. (Debian and RPM read
-- their legacy tables: 0301.)

-- Conda packages.
CREATE OR REPLACE FUNCTION "Legacy_GetCondaPackages"("Feed_Id" integer)
RETURNS TABLE ("Feed_Id" integer)
LANGUAGE sql
AS $$
    SELECT NULL::integer WHERE false;
$$;

-- PyPI packages.
CREATE OR REPLACE FUNCTION "Legacy_GetPypiPackages"("Feed_Id" integer)
RETURNS TABLE ("Feed_Id" integer)
LANGUAGE sql
AS $$
    SELECT NULL::integer WHERE false;
$$;

-- The given number of empty result sets.
CREATE OR REPLACE FUNCTION "Legacy_EmptyResultSets"("Count" integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    results refcursor;
BEGIN
    FOR i IN 1.."Count" LOOP
        results := NULL;
        OPEN results FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
        RETURN NEXT results;
    END LOOP;
END
$$;

-- Packages, versions and tags.
CREATE OR REPLACE FUNCTION "Legacy_GetNpmPackages"("Feed_Id" integer)
RETURNS SETOF refcursor
LANGUAGE sql
AS $$
    SELECT "Legacy_EmptyResultSets"(3);
$$;

-- Packages, versions and symbol packages.
CREATE OR REPLACE FUNCTION "Legacy_GetNuGetPackages"("Feed_Id" integer)
RETURNS SETOF refcursor
LANGUAGE sql
AS $$
    SELECT "Legacy_EmptyResultSets"(3);
$$;

-- Packages, then versions.
CREATE OR REPLACE FUNCTION "Legacy_GetUniversalPackages"("Feed_Id" integer)
RETURNS SETOF refcursor
LANGUAGE sql
AS $$
    SELECT "Legacy_EmptyResultSets"(2);
$$;

CREATE OR REPLACE PROCEDURE "Legacy_MigrateNuGetSymbolPackages"("Feed_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
END
$$;
