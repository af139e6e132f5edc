-- The ProGet 2022 package data the feed migration (retry-migration) imports. A PostgreSQL database
-- never held it (its schema starts with the 2023 package tables), so each feed's legacy packages
-- are empty result sets and there are no legacy symbol packages to move.

CREATE OR REPLACE FUNCTION "Legacy_GetCondaPackages"("Feed_Id" integer)
RETURNS TABLE ("Feed_Id" integer)
LANGUAGE sql
AS $$
    SELECT NULL::integer WHERE false;
$$;

CREATE OR REPLACE FUNCTION "Legacy_GetDebianPackages"("Feed_Id" integer)
RETURNS TABLE ("Feed_Id" integer)
LANGUAGE sql
AS $$
    SELECT NULL::integer WHERE false;
$$;

CREATE OR REPLACE FUNCTION "Legacy_GetPypiPackages"("Feed_Id" integer)
RETURNS TABLE ("Feed_Id" integer)
LANGUAGE sql
AS $$
    SELECT NULL::integer WHERE false;
$$;

-- Packages, versions and tags.
CREATE OR REPLACE FUNCTION "Legacy_GetNpmPackages"("Feed_Id" integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    packages refcursor;
    versions refcursor;
    tags refcursor;
BEGIN
    OPEN packages FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
    RETURN NEXT packages;
    OPEN versions FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
    RETURN NEXT versions;
    OPEN tags FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
    RETURN NEXT tags;
END
$$;

-- Packages, versions and symbol packages.
CREATE OR REPLACE FUNCTION "Legacy_GetNuGetPackages"("Feed_Id" integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    packages refcursor;
    versions refcursor;
    symbols refcursor;
BEGIN
    OPEN packages FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
    RETURN NEXT packages;
    OPEN versions FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
    RETURN NEXT versions;
    OPEN symbols FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
    RETURN NEXT symbols;
END
$$;

-- Packages, then versions.
CREATE OR REPLACE FUNCTION "Legacy_GetRpmPackages"("Feed_Id" integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    packages refcursor;
    versions refcursor;
BEGIN
    OPEN packages FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
    RETURN NEXT packages;
    OPEN versions FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
    RETURN NEXT versions;
END
$$;

-- Packages, then versions.
CREATE OR REPLACE FUNCTION "Legacy_GetUniversalPackages"("Feed_Id" integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    packages refcursor;
    versions refcursor;
BEGIN
    OPEN packages FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
    RETURN NEXT packages;
    OPEN versions FOR SELECT NULL::integer AS "Feed_Id" WHERE false;
    RETURN NEXT versions;
END
$$;

CREATE OR REPLACE PROCEDURE "Legacy_MigrateNuGetSymbolPackages"("Feed_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
END
$$;
