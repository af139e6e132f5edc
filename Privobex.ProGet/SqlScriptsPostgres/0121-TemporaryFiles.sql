-- Temporary files kept between requests, e.g. the manifest of a universal package being created
-- on its page until its files are uploaded. A file is written again under the same name; no user
-- is passed, so the change is recorded as SYSTEM's.

CREATE OR REPLACE PROCEDURE "TemporaryFiles_WriteFile"("File_Name" text, "Content_Bytes" bytea)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "TemporaryFiles" ("Content_Bytes", "File_Name", "ModifiedBy_User_Name", "ModifiedOn_Date")
    VALUES ("TemporaryFiles_WriteFile"."Content_Bytes", "TemporaryFiles_WriteFile"."File_Name", 'SYSTEM', now())
    ON CONFLICT ON CONSTRAINT "PK__TemporaryFiles"
    DO UPDATE SET "Content_Bytes" = EXCLUDED."Content_Bytes",
                  "ModifiedOn_Date" = EXCLUDED."ModifiedOn_Date";
END
$$;

-- One file by name, or every file when no name is given.
CREATE OR REPLACE FUNCTION "TemporaryFiles_GetFiles"("File_Name" text DEFAULT NULL)
RETURNS SETOF "TemporaryFiles"
LANGUAGE sql
AS $$
    SELECT *
      FROM "TemporaryFiles" T
     WHERE "TemporaryFiles_GetFiles"."File_Name" IS NULL OR T."File_Name" = "TemporaryFiles_GetFiles"."File_Name"
     ORDER BY T."File_Name";
$$;

CREATE OR REPLACE PROCEDURE "TemporaryFiles_DeleteFile"("File_Name" text)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "TemporaryFiles" T WHERE T."File_Name" = "TemporaryFiles_DeleteFile"."File_Name";
END
$$;
