-- Bower feeds: the package names registered in a feed with their repository URLs (register through
-- /bower/{feed}/packages and the Bower package pages, list, search, lookup, delete). The rows go with
-- their feed.

CREATE TABLE IF NOT EXISTS "BowerPackages"
(
    "Feed_Id" integer NOT NULL,
    "Hit_Count" integer NOT NULL DEFAULT 0,
    "LastRequested_Date" timestamptz,
    "Package_Name" text NOT NULL,
    "Repository_Url" text NOT NULL,
    CONSTRAINT "PK__BowerPackages" PRIMARY KEY ("Feed_Id", "Package_Name"),
    CONSTRAINT "FK__BowerPackages__Feeds" FOREIGN KEY ("Feed_Id") REFERENCES "Feeds" ("Feed_Id") ON DELETE CASCADE
);

-- Registers the name, or points an existing name at the new URL.
CREATE OR REPLACE PROCEDURE "BowerPackages_CreateOrUpdatePackage"("Feed_Id" integer, "Package_Name" text, "Repository_Url" text)
LANGUAGE sql
AS $$
    INSERT INTO "BowerPackages" ("Feed_Id", "Package_Name", "Repository_Url")
    VALUES ("BowerPackages_CreateOrUpdatePackage"."Feed_Id", "BowerPackages_CreateOrUpdatePackage"."Package_Name", "BowerPackages_CreateOrUpdatePackage"."Repository_Url")
    ON CONFLICT ("Feed_Id", "Package_Name") DO UPDATE SET "Repository_Url" = EXCLUDED."Repository_Url";
$$;

CREATE OR REPLACE PROCEDURE "BowerPackages_DeletePackage"("Feed_Id" integer, "Package_Name" text)
LANGUAGE sql
AS $$
    DELETE FROM "BowerPackages" B
     WHERE B."Feed_Id" = "BowerPackages_DeletePackage"."Feed_Id"
       AND B."Package_Name" = "BowerPackages_DeletePackage"."Package_Name";
$$;

CREATE OR REPLACE FUNCTION "BowerPackages_GetPackage"("Feed_Id" integer, "Package_Name" text)
RETURNS SETOF "BowerPackages"
LANGUAGE sql
AS $$
    SELECT B.*
      FROM "BowerPackages" B
     WHERE B."Feed_Id" = "BowerPackages_GetPackage"."Feed_Id"
       AND B."Package_Name" = "BowerPackages_GetPackage"."Package_Name";
$$;

CREATE OR REPLACE FUNCTION "BowerPackages_GetPackages"("Feed_Id" integer)
RETURNS SETOF "BowerPackages"
LANGUAGE sql
AS $$
    SELECT B.*
      FROM "BowerPackages" B
     WHERE B."Feed_Id" = "BowerPackages_GetPackages"."Feed_Id"
     ORDER BY B."Package_Name";
$$;
