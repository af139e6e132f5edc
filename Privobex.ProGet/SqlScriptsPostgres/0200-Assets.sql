-- Asset directories (feeds of type Asset): the files and folders of a feed as a tree of AssetItems
-- (a folder is an item with Directory_Indicator set; a root item has no parent), their user
-- metadata, the old versions kept while versioning is on, and the list of asset directories.

CREATE OR REPLACE VIEW "AssetItems_Extended" AS
SELECT I.*
  FROM "AssetItems" I;

-- One item as the XML data set AssetFeed.GetAssetItemFromXml reads: the row, its user metadata,
-- its path from the root (CanonicalAssetPath) and the cache configuration of its nearest folder
-- that has one (Inherited_CacheConfiguration); a missing item gives the empty data set.
CREATE OR REPLACE FUNCTION "AssetItems_GetItemXml"("AssetItem_Id" integer)
RETURNS text
LANGUAGE sql
AS $$
    WITH RECURSIVE "Up" AS (
        SELECT I."AssetItem_Id", I."AssetItem_Name", I."Parent_AssetItem_Id", I."CacheConfiguration_XML", 0 AS "Depth"
          FROM "AssetItems" I
         WHERE I."AssetItem_Id" = "AssetItems_GetItemXml"."AssetItem_Id"
        UNION ALL
        SELECT P."AssetItem_Id", P."AssetItem_Name", P."Parent_AssetItem_Id", P."CacheConfiguration_XML", U."Depth" + 1
          FROM "Up" U
               INNER JOIN "AssetItems" P
                       ON P."AssetItem_Id" = U."Parent_AssetItem_Id"
    )
    SELECT coalesce((
        SELECT xmlelement(name "AssetItemData",
                   xmlelement(name "AssetItems_Extended_Items",
                       xmlelement(name "AssetItems_Extended",
                           xmlforest(I."AssetItem_Id", I."AssetItem_Lower_Name", I."AssetItem_Name", I."AssetItem_Size", I."CacheConfiguration_XML",
                                     I."ContentType_Text", I."Created_Date", I."CreatedBy_User_Name", I."Deleted_Date", I."Directory_Indicator",
                                     I."Download_Count", I."Feed_Id", I."LastDownloaded_Date", I."MD5Hash_Bytes", I."Modified_Date",
                                     I."ModifiedBy_User_Name", I."Parent_AssetItem_Id", I."SHA1Hash_Bytes", I."SHA256Hash_Bytes", I."SHA512Hash_Bytes"))),
                   xmlelement(name "AssetItemMetadata_Items",
                       (SELECT xmlagg(xmlelement(name "AssetItemMetadata",
                                          xmlforest(M."AssetItem_Id", M."IncludeInResponseHeader_Boolean", M."Key_Name", M."Value_Text")) ORDER BY M."Key_Name")
                          FROM "AssetItemMetadata" M
                         WHERE M."AssetItem_Id" = I."AssetItem_Id")),
                   xmlelement(name "CanonicalAssetPath", (SELECT string_agg(U."AssetItem_Name", '/' ORDER BY U."Depth" DESC) FROM "Up" U)),
                   xmlforest((SELECT U."CacheConfiguration_XML"
                                FROM "Up" U
                               WHERE U."Depth" > 0
                                 AND nullif(U."CacheConfiguration_XML", '') IS NOT NULL
                               ORDER BY U."Depth"
                               LIMIT 1) AS "Inherited_CacheConfiguration"))::text
          FROM "AssetItems" I
         WHERE I."AssetItem_Id" = "AssetItems_GetItemXml"."AssetItem_Id"), '<AssetItemData />');
$$;

-- The item by id, or else by feed and path (as Assets_GetItemFromPath, case kept).
CREATE OR REPLACE PROCEDURE "Assets_GetItem"("AssetItem_Id" integer DEFAULT NULL, "Item_Path" text DEFAULT NULL, "Feed_Id" integer DEFAULT NULL, INOUT "AssetItem_Xml" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Assets_GetItem"."AssetItem_Id" IS NULL THEN
        CALL "Assets_GetItemFromPath"("Feed_Id" => "Assets_GetItem"."Feed_Id", "Full_Path" => "Assets_GetItem"."Item_Path", "AssetItem_Xml" => "Assets_GetItem"."AssetItem_Xml");
    ELSE
        "Assets_GetItem"."AssetItem_Xml" := "AssetItems_GetItemXml"("Assets_GetItem"."AssetItem_Id");
    END IF;
END
$$;

-- Follows the path ("a/b/c.txt") from the feed's root one name at a time; names match exactly, or
-- without regard to case in CaseInsensitiveMode (an exact match first). Deleted items are passed
-- over unless IncludeDeleted.
CREATE OR REPLACE PROCEDURE "Assets_GetItemFromPath"("Feed_Id" integer, "Full_Path" text, "IncludeDeleted" boolean DEFAULT NULL, "CaseInsensitiveMode" boolean DEFAULT NULL,
    "IncludeProperties_Indicator" boolean DEFAULT NULL, "IncludeMetadata_Indicator" boolean DEFAULT NULL, INOUT "AssetItem_Xml" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    "Item_Id" integer;
    "Name" text;
BEGIN
    FOREACH "Name" IN ARRAY string_to_array(trim(BOTH '/' FROM coalesce("Assets_GetItemFromPath"."Full_Path", '')), '/')
    LOOP
        SELECT I."AssetItem_Id" INTO "Item_Id"
          FROM "AssetItems" I
         WHERE I."Feed_Id" = "Assets_GetItemFromPath"."Feed_Id"
           AND I."Parent_AssetItem_Id" IS NOT DISTINCT FROM "Item_Id"
           AND (I."AssetItem_Name" = "Name"
                OR (coalesce("Assets_GetItemFromPath"."CaseInsensitiveMode", false) AND lower(I."AssetItem_Name") = lower("Name")))
           AND (I."Deleted_Date" IS NULL OR coalesce("Assets_GetItemFromPath"."IncludeDeleted", false))
         ORDER BY (I."AssetItem_Name" = "Name") DESC, (I."Deleted_Date" IS NULL) DESC, I."AssetItem_Id"
         LIMIT 1;

        EXIT WHEN "Item_Id" IS NULL;
    END LOOP;

    "Assets_GetItemFromPath"."AssetItem_Xml" := "AssetItems_GetItemXml"("Item_Id");
END
$$;

-- The items of a folder (Directory_Id; null for the feed's root), with every item below it when
-- Recursive_Indicator is set; folders first, then by name.
CREATE OR REPLACE FUNCTION "Assets_GetItems"("Feed_Id" integer, "Directory_Id" integer DEFAULT NULL, "Recursive_Indicator" boolean DEFAULT NULL, "IncludeDeleted" boolean DEFAULT NULL,
    "IncludeProperties_Indicator" boolean DEFAULT NULL, "IncludeMetadata_Indicator" boolean DEFAULT NULL)
RETURNS SETOF "AssetItems_Extended"
LANGUAGE sql
AS $$
    WITH RECURSIVE "Tree" AS (
        SELECT I."AssetItem_Id"
          FROM "AssetItems" I
         WHERE I."Feed_Id" = "Assets_GetItems"."Feed_Id"
           AND I."Parent_AssetItem_Id" IS NOT DISTINCT FROM "Assets_GetItems"."Directory_Id"
           AND (I."Deleted_Date" IS NULL OR coalesce("Assets_GetItems"."IncludeDeleted", false))
        UNION ALL
        SELECT C."AssetItem_Id"
          FROM "Tree" T
               INNER JOIN "AssetItems" C
                       ON C."Parent_AssetItem_Id" = T."AssetItem_Id"
         WHERE coalesce("Assets_GetItems"."Recursive_Indicator", false)
           AND (C."Deleted_Date" IS NULL OR coalesce("Assets_GetItems"."IncludeDeleted", false))
    )
    SELECT X.*
      FROM "AssetItems_Extended" X
           INNER JOIN "Tree" T
                   ON T."AssetItem_Id" = X."AssetItem_Id"
     ORDER BY X."Directory_Indicator" DESC, X."AssetItem_Name";
$$;

-- With AssetItem_Id, changes only the columns given (a null argument keeps the column; an empty
-- content type or cache configuration clears it; Parent_AssetItem_Id -1 moves the item to the
-- root) and undeletes the item. Without it, the item of that name in that folder (a deleted one
-- too, so that its old versions stay with it) is changed, or else a new item is added; its id
-- comes back in AssetItem_Id.
CREATE OR REPLACE PROCEDURE "Assets_CreateOrUpdateItem"("Feed_Id" integer DEFAULT NULL, "AssetItem_Name" text DEFAULT NULL, "Parent_AssetItem_Id" integer DEFAULT NULL,
    "AssetItem_Size" bigint DEFAULT NULL, "ContentType_Text" text DEFAULT NULL, "MD5Hash_Bytes" bytea DEFAULT NULL, "SHA1Hash_Bytes" bytea DEFAULT NULL,
    "SHA256Hash_Bytes" bytea DEFAULT NULL, "SHA512Hash_Bytes" bytea DEFAULT NULL, "Modified_Date" timestamptz DEFAULT NULL, "Created_Date" timestamptz DEFAULT NULL,
    "Directory_Indicator" boolean DEFAULT NULL, "CacheConfiguration_XML" text DEFAULT NULL, INOUT "AssetItem_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Assets_CreateOrUpdateItem"."AssetItem_Id" IS NULL THEN
        SELECT I."AssetItem_Id" INTO "Assets_CreateOrUpdateItem"."AssetItem_Id"
          FROM "AssetItems" I
         WHERE I."Feed_Id" = "Assets_CreateOrUpdateItem"."Feed_Id"
           AND I."Parent_AssetItem_Id" IS NOT DISTINCT FROM nullif("Assets_CreateOrUpdateItem"."Parent_AssetItem_Id", -1)
           AND I."AssetItem_Name" = "Assets_CreateOrUpdateItem"."AssetItem_Name"
         ORDER BY (I."Deleted_Date" IS NULL) DESC, I."AssetItem_Id"
         LIMIT 1;
    END IF;

    IF "Assets_CreateOrUpdateItem"."AssetItem_Id" IS NULL THEN
        INSERT INTO "AssetItems" ("AssetItem_Lower_Name", "AssetItem_Name", "AssetItem_Size", "CacheConfiguration_XML", "ContentType_Text", "Created_Date",
                                  "Directory_Indicator", "Download_Count", "Feed_Id", "MD5Hash_Bytes", "Modified_Date", "Parent_AssetItem_Id",
                                  "SHA1Hash_Bytes", "SHA256Hash_Bytes", "SHA512Hash_Bytes")
        VALUES (lower("Assets_CreateOrUpdateItem"."AssetItem_Name"), "Assets_CreateOrUpdateItem"."AssetItem_Name", "Assets_CreateOrUpdateItem"."AssetItem_Size",
                nullif("Assets_CreateOrUpdateItem"."CacheConfiguration_XML", ''), nullif("Assets_CreateOrUpdateItem"."ContentType_Text", ''),
                coalesce("Assets_CreateOrUpdateItem"."Created_Date", now()), coalesce("Assets_CreateOrUpdateItem"."Directory_Indicator", false), 0,
                "Assets_CreateOrUpdateItem"."Feed_Id", "Assets_CreateOrUpdateItem"."MD5Hash_Bytes", "Assets_CreateOrUpdateItem"."Modified_Date",
                nullif("Assets_CreateOrUpdateItem"."Parent_AssetItem_Id", -1), "Assets_CreateOrUpdateItem"."SHA1Hash_Bytes",
                "Assets_CreateOrUpdateItem"."SHA256Hash_Bytes", "Assets_CreateOrUpdateItem"."SHA512Hash_Bytes")
        RETURNING "AssetItems"."AssetItem_Id" INTO "Assets_CreateOrUpdateItem"."AssetItem_Id";
    ELSE
        UPDATE "AssetItems" I
           SET "AssetItem_Name" = coalesce("Assets_CreateOrUpdateItem"."AssetItem_Name", I."AssetItem_Name"),
               "AssetItem_Lower_Name" = lower(coalesce("Assets_CreateOrUpdateItem"."AssetItem_Name", I."AssetItem_Name")),
               "Parent_AssetItem_Id" = CASE WHEN "Assets_CreateOrUpdateItem"."Parent_AssetItem_Id" IS NULL THEN I."Parent_AssetItem_Id"
                                            ELSE nullif("Assets_CreateOrUpdateItem"."Parent_AssetItem_Id", -1) END,
               "AssetItem_Size" = coalesce("Assets_CreateOrUpdateItem"."AssetItem_Size", I."AssetItem_Size"),
               "ContentType_Text" = CASE WHEN "Assets_CreateOrUpdateItem"."ContentType_Text" IS NULL THEN I."ContentType_Text"
                                         ELSE nullif("Assets_CreateOrUpdateItem"."ContentType_Text", '') END,
               "MD5Hash_Bytes" = coalesce("Assets_CreateOrUpdateItem"."MD5Hash_Bytes", I."MD5Hash_Bytes"),
               "SHA1Hash_Bytes" = coalesce("Assets_CreateOrUpdateItem"."SHA1Hash_Bytes", I."SHA1Hash_Bytes"),
               "SHA256Hash_Bytes" = coalesce("Assets_CreateOrUpdateItem"."SHA256Hash_Bytes", I."SHA256Hash_Bytes"),
               "SHA512Hash_Bytes" = coalesce("Assets_CreateOrUpdateItem"."SHA512Hash_Bytes", I."SHA512Hash_Bytes"),
               "Modified_Date" = coalesce("Assets_CreateOrUpdateItem"."Modified_Date", I."Modified_Date"),
               "Created_Date" = coalesce("Assets_CreateOrUpdateItem"."Created_Date", I."Created_Date"),
               "Directory_Indicator" = coalesce("Assets_CreateOrUpdateItem"."Directory_Indicator", I."Directory_Indicator"),
               "CacheConfiguration_XML" = CASE WHEN "Assets_CreateOrUpdateItem"."CacheConfiguration_XML" IS NULL THEN I."CacheConfiguration_XML"
                                               ELSE nullif("Assets_CreateOrUpdateItem"."CacheConfiguration_XML", '') END,
               "Deleted_Date" = NULL
         WHERE I."AssetItem_Id" = "Assets_CreateOrUpdateItem"."AssetItem_Id";
    END IF;
END
$$;

-- With versioning, a file is kept as an old version (its stored copy is moved aside by the
-- caller) and marked deleted; otherwise the item and its metadata are removed.
CREATE OR REPLACE PROCEDURE "Assets_DeleteItem"("AssetItem_Id" integer, "VersioningEnabled" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF coalesce("Assets_DeleteItem"."VersioningEnabled", false) THEN
        INSERT INTO "AssetItemOldVersions" ("AssetItem_Id", "AssetItem_Size", "Deleted_Date", "DeletedBy_User_Name", "Modified_Date", "ModifiedBy_User_Name", "SHA256Hash_Bytes")
        SELECT I."AssetItem_Id", coalesce(I."AssetItem_Size", 0), now(), 'SYSTEM', coalesce(I."Modified_Date", I."Created_Date"), I."ModifiedBy_User_Name", I."SHA256Hash_Bytes"
          FROM "AssetItems" I
         WHERE I."AssetItem_Id" = "Assets_DeleteItem"."AssetItem_Id"
           AND NOT I."Directory_Indicator"
           AND I."SHA256Hash_Bytes" IS NOT NULL;

        UPDATE "AssetItems" I
           SET "Deleted_Date" = now()
         WHERE I."AssetItem_Id" = "Assets_DeleteItem"."AssetItem_Id";
    ELSE
        DELETE FROM "AssetItemMetadata" M WHERE M."AssetItem_Id" = "Assets_DeleteItem"."AssetItem_Id";
        DELETE FROM "AssetItems" I WHERE I."AssetItem_Id" = "Assets_DeleteItem"."AssetItem_Id";
    END IF;
END
$$;

-- The old versions of an item, the latest first.
CREATE OR REPLACE FUNCTION "Assets_GetItemHistory"("AssetItem_Id" integer)
RETURNS SETOF "AssetItemOldVersions"
LANGUAGE sql
AS $$
    SELECT V.*
      FROM "AssetItemOldVersions" V
     WHERE V."AssetItem_Id" = "Assets_GetItemHistory"."AssetItem_Id"
     ORDER BY V."Deleted_Date" DESC, V."AssetItemOldVersion_Id" DESC;
$$;

CREATE OR REPLACE PROCEDURE "Assets_IncrementDownloadCount"("Item_Id" integer)
LANGUAGE sql
AS $$
    UPDATE "AssetItems"
       SET "Download_Count" = "Download_Count" + 1,
           "LastDownloaded_Date" = now()
     WHERE "AssetItem_Id" = "Assets_IncrementDownloadCount"."Item_Id";
$$;

-- UserMetadata: a JSON array of Key_Name, Value_Text, IncludeInResponseHeader_Boolean. The entries
-- are added or replace those of the same name; with Replace_Indicator, the other entries go.
CREATE OR REPLACE PROCEDURE "Assets_UpdateUserMetadata"("Asset_Id" integer, "UserMetadata" jsonb, "Replace_Indicator" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF coalesce("Assets_UpdateUserMetadata"."Replace_Indicator", false) THEN
        DELETE FROM "AssetItemMetadata" M WHERE M."AssetItem_Id" = "Assets_UpdateUserMetadata"."Asset_Id";
    END IF;

    INSERT INTO "AssetItemMetadata" ("AssetItem_Id", "IncludeInResponseHeader_Boolean", "Key_Name", "Value_Text")
    SELECT "Assets_UpdateUserMetadata"."Asset_Id", coalesce(R."IncludeInResponseHeader_Boolean", false), R."Key_Name", coalesce(R."Value_Text", '')
      FROM jsonb_to_recordset(coalesce("Assets_UpdateUserMetadata"."UserMetadata", '[]'::jsonb)) AS R("Key_Name" text, "Value_Text" text, "IncludeInResponseHeader_Boolean" boolean)
    ON CONFLICT ("AssetItem_Id", "Key_Name") DO UPDATE
       SET "IncludeInResponseHeader_Boolean" = EXCLUDED."IncludeInResponseHeader_Boolean",
           "Value_Text" = EXCLUDED."Value_Text";
END
$$;

-- An existing entry of that name is replaced only with OverwriteIfExists_Boolean.
CREATE OR REPLACE PROCEDURE "Assets_CreateOrUpdateUserMetadataEntry"("AssetItem_Id" integer, "Key_Name" text, "Value_Text" text, "IncludeInResponseHeader_Boolean" boolean DEFAULT NULL,
    "OverwriteIfExists_Boolean" boolean DEFAULT NULL)
LANGUAGE sql
AS $$
    INSERT INTO "AssetItemMetadata" ("AssetItem_Id", "IncludeInResponseHeader_Boolean", "Key_Name", "Value_Text")
    VALUES ("Assets_CreateOrUpdateUserMetadataEntry"."AssetItem_Id", coalesce("Assets_CreateOrUpdateUserMetadataEntry"."IncludeInResponseHeader_Boolean", false),
            "Assets_CreateOrUpdateUserMetadataEntry"."Key_Name", coalesce("Assets_CreateOrUpdateUserMetadataEntry"."Value_Text", ''))
    ON CONFLICT ("AssetItem_Id", "Key_Name") DO UPDATE
       SET "IncludeInResponseHeader_Boolean" = EXCLUDED."IncludeInResponseHeader_Boolean",
           "Value_Text" = EXCLUDED."Value_Text"
     WHERE coalesce("Assets_CreateOrUpdateUserMetadataEntry"."OverwriteIfExists_Boolean", false);
$$;

CREATE OR REPLACE PROCEDURE "Assets_DeleteUserMetadataEntry"("AssetItem_Id" integer, "Key_Name" text)
LANGUAGE sql
AS $$
    DELETE FROM "AssetItemMetadata"
     WHERE "AssetItem_Id" = "Assets_DeleteUserMetadataEntry"."AssetItem_Id"
       AND "Key_Name" = "Assets_DeleteUserMetadataEntry"."Key_Name";
$$;

-- The asset feeds, with the number and total size of their files and their latest change and
-- download.
CREATE OR REPLACE FUNCTION "Assets_GetAssetDirectories"()
RETURNS TABLE ("Active_Indicator" boolean, "AllowNoncompliant_Indicator" boolean, "AllowUnassessedVulnerabilities_Indicator" boolean, "AllowUnknownLicenses_Indicator" boolean,
    "Cache_Connectors_Indicator" boolean, "DropPath_Text" text, "Feed_Description" text, "Feed_Id" integer, "Feed_Name" text, "FeedConfiguration_Xml" text,
    "FeedGroup_Id" integer, "FeedPathOverride_Text" text, "FeedState_Number" integer, "FeedType_Name" text, "Last_Modified_Date" timestamptz,
    "LastDownloaded_Date" timestamptz, "LastPackageUpdate_Date" timestamptz, "LastPolicyUpdate_Date" timestamptz, "LastSync_Date" timestamptz,
    "PackageStoreConfiguration_Xml" text, "ReplicationConfiguration_Xml" text, "Total_AssetItem_Count" integer, "Total_AssetItem_Size" bigint)
LANGUAGE sql
AS $$
    SELECT F."Active_Indicator", F."AllowNoncompliant_Indicator", F."AllowUnassessedVulnerabilities_Indicator", F."AllowUnknownLicenses_Indicator",
           F."Cache_Connectors_Indicator", F."DropPath_Text", F."Feed_Description", F."Feed_Id", F."Feed_Name", F."FeedConfiguration_Xml",
           F."FeedGroup_Id", F."FeedPathOverride_Text", F."FeedState_Number", F."FeedType_Name", A."Last_Modified_Date",
           A."LastDownloaded_Date", F."LastPackageUpdate_Date", F."LastPolicyUpdate_Date", F."LastSync_Date",
           F."PackageStoreConfiguration_Xml", F."ReplicationConfiguration_Xml", coalesce(A."Total_AssetItem_Count", 0), coalesce(A."Total_AssetItem_Size", 0)
      FROM "Feeds" F
           LEFT JOIN LATERAL (SELECT max(coalesce(I."Modified_Date", I."Created_Date")) AS "Last_Modified_Date",
                                     max(I."LastDownloaded_Date") AS "LastDownloaded_Date",
                                     count(*)::integer AS "Total_AssetItem_Count",
                                     sum(I."AssetItem_Size")::bigint AS "Total_AssetItem_Size"
                                FROM "AssetItems" I
                               WHERE I."Feed_Id" = F."Feed_Id"
                                 AND NOT I."Directory_Indicator"
                                 AND I."Deleted_Date" IS NULL) A ON true
     WHERE F."FeedType_Name" = 'Asset';
$$;

-- Items whose name holds SearchString (without regard to case), under Asset_Path when given (null
-- for the whole feed), at most Max_Results of them, with their paths from the root.
CREATE OR REPLACE FUNCTION "Assets_SearchItems"("Feed_Id" integer, "SearchString" text, "Asset_Path" text DEFAULT NULL, "Max_Results" integer DEFAULT NULL)
RETURNS TABLE ("AssetItem_Id" integer, "AssetItem_Lower_Name" text, "AssetItem_Name" text, "AssetItem_Size" bigint, "CacheConfiguration_XML" text,
    "Canonical_AssetItem_Path" text, "ContentType_Text" text, "Created_Date" timestamptz, "CreatedBy_User_Name" text, "Deleted_Date" timestamptz,
    "Directory_Indicator" boolean, "Download_Count" integer, "Feed_Id" integer, "Inhereted_CacheConfiguration_Xml" text, "LastDownloaded_Date" timestamptz,
    "MD5Hash_Bytes" bytea, "Modified_Date" timestamptz, "ModifiedBy_User_Name" text, "Parent_AssetItem_Id" integer, "SHA1Hash_Bytes" bytea,
    "SHA256Hash_Bytes" bytea, "SHA512Hash_Bytes" bytea)
LANGUAGE sql
AS $$
    WITH RECURSIVE "Paths" AS (
        SELECT I."AssetItem_Id", I."AssetItem_Name" AS "Path", nullif(I."CacheConfiguration_XML", '') AS "Inherited"
          FROM "AssetItems" I
         WHERE I."Feed_Id" = "Assets_SearchItems"."Feed_Id"
           AND I."Parent_AssetItem_Id" IS NULL
           AND I."Deleted_Date" IS NULL
        UNION ALL
        SELECT C."AssetItem_Id", P."Path" || '/' || C."AssetItem_Name", coalesce(nullif(C."CacheConfiguration_XML", ''), P."Inherited")
          FROM "Paths" P
               INNER JOIN "AssetItems" C
                       ON C."Parent_AssetItem_Id" = P."AssetItem_Id"
         WHERE C."Deleted_Date" IS NULL
    )
    SELECT I."AssetItem_Id", I."AssetItem_Lower_Name", I."AssetItem_Name", I."AssetItem_Size", I."CacheConfiguration_XML",
           P."Path", I."ContentType_Text", I."Created_Date", I."CreatedBy_User_Name", I."Deleted_Date",
           I."Directory_Indicator", I."Download_Count", I."Feed_Id", P."Inherited", I."LastDownloaded_Date",
           I."MD5Hash_Bytes", I."Modified_Date", I."ModifiedBy_User_Name", I."Parent_AssetItem_Id", I."SHA1Hash_Bytes",
           I."SHA256Hash_Bytes", I."SHA512Hash_Bytes"
      FROM "Paths" P
           INNER JOIN "AssetItems" I
                   ON I."AssetItem_Id" = P."AssetItem_Id"
     WHERE strpos(lower(I."AssetItem_Name"), lower("Assets_SearchItems"."SearchString")) > 0
       AND ("Assets_SearchItems"."Asset_Path" IS NULL
            OR P."Path" LIKE replace(replace(replace(trim(BOTH '/' FROM "Assets_SearchItems"."Asset_Path"), '\', '\\'), '%', '\%'), '_', '\_') || '/%')
     ORDER BY P."Path"
     LIMIT "Assets_SearchItems"."Max_Results";
$$;
