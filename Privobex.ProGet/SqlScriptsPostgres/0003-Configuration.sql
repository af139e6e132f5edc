-- Server configuration (ProGetConfig through Configuration/ConfigSource, the licence key, the
-- schema version) and per-user settings. Keys are matched exactly, as ConfigSource writes them;
-- a null value removes the key, so the setting falls back to its default.

CREATE OR REPLACE FUNCTION "Configuration_GetConfiguration"()
RETURNS SETOF "Configuration"
LANGUAGE sql
AS $$
    SELECT * FROM "Configuration" ORDER BY "Key_Name";
$$;

CREATE OR REPLACE FUNCTION "Configuration_GetValue"("Key_Name" text)
RETURNS SETOF "Configuration"
LANGUAGE sql
AS $$
    SELECT * FROM "Configuration" C WHERE C."Key_Name" = "Configuration_GetValue"."Key_Name";
$$;

CREATE OR REPLACE PROCEDURE "Configuration_SetValue"("Key_Name" text, "Value_Text" text)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Configuration_SetValue"."Value_Text" IS NULL THEN
        DELETE FROM "Configuration" C WHERE C."Key_Name" = "Configuration_SetValue"."Key_Name";
    ELSE
        INSERT INTO "Configuration" ("Key_Name", "Value_Text")
        VALUES ("Configuration_SetValue"."Key_Name", "Configuration_SetValue"."Value_Text")
        ON CONFLICT ON CONSTRAINT "PK__Configuration"
        DO UPDATE SET "Value_Text" = EXCLUDED."Value_Text";
    END IF;
END
$$;

CREATE OR REPLACE FUNCTION "UserConfiguration_GetUserConfiguration"("User_Name" text DEFAULT NULL)
RETURNS SETOF "UserConfiguration"
LANGUAGE sql
AS $$
    SELECT *
      FROM "UserConfiguration" UC
     WHERE "UserConfiguration_GetUserConfiguration"."User_Name" IS NULL
        OR lower(UC."User_Name") = lower("UserConfiguration_GetUserConfiguration"."User_Name")
     ORDER BY UC."User_Name", UC."Key_Name";
$$;

-- The value comes back in the INOUT argument Value_Text (null when the key is not set).
CREATE OR REPLACE PROCEDURE "UserConfiguration_GetValue"("User_Name" text, "Key_Name" text, INOUT "Value_Text" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    SELECT UC."Value_Text"
      INTO "UserConfiguration_GetValue"."Value_Text"
      FROM "UserConfiguration" UC
     WHERE lower(UC."User_Name") = lower("UserConfiguration_GetValue"."User_Name")
       AND UC."Key_Name" = "UserConfiguration_GetValue"."Key_Name";
END
$$;

CREATE OR REPLACE PROCEDURE "UserConfiguration_SetValue"("User_Name" text, "Key_Name" text, "Value_Text" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "UserConfiguration" UC
     WHERE lower(UC."User_Name") = lower("UserConfiguration_SetValue"."User_Name")
       AND UC."Key_Name" = "UserConfiguration_SetValue"."Key_Name";

    IF "UserConfiguration_SetValue"."Value_Text" IS NOT NULL THEN
        INSERT INTO "UserConfiguration" ("Key_Name", "User_Name", "Value_Text")
        VALUES ("UserConfiguration_SetValue"."Key_Name", "UserConfiguration_SetValue"."User_Name", "UserConfiguration_SetValue"."Value_Text");
    END IF;
END
$$;
