-- Reindexing with deduplication folds each duplicate id of 0656's lists into its canonical id:
-- every row of the schema's tables that refers to the duplicate is pointed at the canonical id, but
-- a row that would then collide under a primary key or unique constraint with a row of the
-- canonical id is deleted instead, its download counts first added to that row's.

CREATE OR REPLACE PROCEDURE "PackageIds_FoldId"("Column_Name" text, "Canonical_Id" integer, "Duplicate_Id" integer, "Ids_Table_Name" text)
LANGUAGE plpgsql
AS $$
DECLARE
    "Table" text;
    "Collides" text;
    "Count" text;
BEGIN
    FOR "Table", "Collides" IN
        -- Per table: the other columns of each key that holds the column, equal in a row of each id.
        SELECT C.table_name,
               (SELECT string_agg('(' || coalesce((SELECT string_agg(format('C.%1$I = D.%1$I', K.column_name), ' AND ')
                                                     FROM information_schema.key_column_usage K
                                                    WHERE K.constraint_schema = U.constraint_schema AND K.constraint_name = U.constraint_name
                                                      AND K.table_name = U.table_name AND K.column_name <> C.column_name), 'true') || ')', ' OR ')
                  FROM information_schema.table_constraints U
                 WHERE U.table_schema = C.table_schema AND U.table_name = C.table_name AND U.constraint_type IN ('PRIMARY KEY', 'UNIQUE')
                   AND EXISTS (SELECT 1 FROM information_schema.key_column_usage K
                                WHERE K.constraint_schema = U.constraint_schema AND K.constraint_name = U.constraint_name
                                  AND K.table_name = U.table_name AND K.column_name = C.column_name))
          FROM information_schema.columns C
          JOIN information_schema.tables T ON T.table_schema = C.table_schema AND T.table_name = C.table_name AND T.table_type = 'BASE TABLE'
         WHERE C.table_schema = current_schema() AND C.column_name = "Column_Name" AND C.table_name <> "Ids_Table_Name"
    LOOP
        IF "Collides" IS NOT NULL THEN
            FOR "Count" IN
                SELECT column_name FROM information_schema.columns
                 WHERE table_schema = current_schema() AND table_name = "Table" AND column_name IN ('Download_Count', 'Total_Download_Count')
            LOOP
                EXECUTE format('UPDATE %1$I C SET %2$I = coalesce(C.%2$I, 0) + coalesce(D.%2$I, 0) FROM %1$I D WHERE C.%3$I = $1 AND D.%3$I = $2 AND (%4$s)',
                               "Table", "Count", "Column_Name", "Collides") USING "Canonical_Id", "Duplicate_Id";
            END LOOP;
            EXECUTE format('DELETE FROM %1$I D WHERE D.%2$I = $2 AND EXISTS (SELECT 1 FROM %1$I C WHERE C.%2$I = $1 AND (%3$s))',
                           "Table", "Column_Name", "Collides") USING "Canonical_Id", "Duplicate_Id";
        END IF;
        EXECUTE format('UPDATE %1$I SET %2$I = $1 WHERE %2$I = $2', "Table", "Column_Name") USING "Canonical_Id", "Duplicate_Id";
    END LOOP;
END;
$$;

CREATE OR REPLACE PROCEDURE "PackageVersionIds_DeduplicateId"("Canonical_PackageVersion_Id" integer, "Duplicate_PackageVersion_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    CALL "PackageIds_FoldId"('PackageVersion_Id', "Canonical_PackageVersion_Id", "Duplicate_PackageVersion_Id", 'PackageVersionIds');
    DELETE FROM "PackageVersionIds" WHERE "PackageVersion_Id" = "Duplicate_PackageVersion_Id";
END;
$$;

-- The reindex folds duplicate versions before duplicate names, so the versions of the duplicate
-- name that the canonical name also has are folded here into the canonical name's versions; the
-- duplicate name's other versions then move to the canonical name.
CREATE OR REPLACE PROCEDURE "PackageNameIds_DeduplicateId"("Canonical_PackageName_Id" integer, "Duplicate_PackageName_Id" integer)
LANGUAGE plpgsql
AS $$
DECLARE
    "Canonical_Version_Id" integer;
    "Duplicate_Version_Id" integer;
BEGIN
    FOR "Canonical_Version_Id", "Duplicate_Version_Id" IN
        SELECT C."PackageVersion_Id", D."PackageVersion_Id"
          FROM "PackageVersionIds" D
          JOIN "PackageVersionIds" C ON C."PackageName_Id" = "Canonical_PackageName_Id" AND C."Package_Version" = D."Package_Version"
                                    AND C."Qualifier_Text" IS NOT DISTINCT FROM D."Qualifier_Text"
         WHERE D."PackageName_Id" = "Duplicate_PackageName_Id"
    LOOP
        CALL "PackageVersionIds_DeduplicateId"("Canonical_Version_Id", "Duplicate_Version_Id");
    END LOOP;
    CALL "PackageIds_FoldId"('PackageName_Id', "Canonical_PackageName_Id", "Duplicate_PackageName_Id", 'PackageNameIds');
    DELETE FROM "PackageNameIds" WHERE "PackageName_Id" = "Duplicate_PackageName_Id";
END;
$$;
