-- Users, groups and user directories of the built-in directory (BuiltInUserDirectory), roles
-- ("tasks" in the UI), the secured tasks they grant, privileges, and the API key lookups of the
-- web sign-in. User and group names are matched without regard to case, as on SQL Server.

CREATE OR REPLACE FUNCTION "Users_GetUsers"("User_Name" text DEFAULT NULL)
RETURNS SETOF "Users"
LANGUAGE sql
AS $$
    SELECT *
      FROM "Users" U
     WHERE "Users_GetUsers"."User_Name" IS NULL
        OR lower(U."User_Name") = lower("Users_GetUsers"."User_Name")
     ORDER BY U."User_Name";
$$;

CREATE OR REPLACE FUNCTION "Users_GetGroups"()
RETURNS SETOF "Groups"
LANGUAGE sql
AS $$
    SELECT * FROM "Groups" ORDER BY "Group_Name";
$$;

CREATE OR REPLACE FUNCTION "Users_GetUserGroups"("User_Name" text DEFAULT NULL)
RETURNS SETOF "UserGroups"
LANGUAGE sql
AS $$
    SELECT *
      FROM "UserGroups" UG
     WHERE "Users_GetUserGroups"."User_Name" IS NULL
        OR lower(UG."User_Name") = lower("Users_GetUserGroups"."User_Name")
     ORDER BY UG."User_Name", UG."Group_Name";
$$;

CREATE OR REPLACE PROCEDURE "Users_CreateGroup"("Group_Name" text)
LANGUAGE plpgsql
AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM "Groups" G WHERE lower(G."Group_Name") = lower("Users_CreateGroup"."Group_Name")) THEN
        INSERT INTO "Groups" ("Group_Name") VALUES ("Users_CreateGroup"."Group_Name");
    END IF;
END
$$;

-- Groups_Xml is <groups><group>name</group>...</groups>: the user's groups become exactly those
-- (groups not yet defined are created); a null Groups_Xml leaves the memberships as they are.
CREATE OR REPLACE PROCEDURE "Users_CreateOrUpdateUser"("User_Name" text, "Display_Name" text, "Email_Address" text, "Groups_Xml" text)
LANGUAGE plpgsql
AS $$
DECLARE
    existing_name text;
    group_name text;
BEGIN
    SELECT U."User_Name" INTO existing_name
      FROM "Users" U
     WHERE lower(U."User_Name") = lower("Users_CreateOrUpdateUser"."User_Name");

    IF existing_name IS NULL THEN
        existing_name := "Users_CreateOrUpdateUser"."User_Name";
        INSERT INTO "Users" ("Display_Name", "Email_Address", "User_Name")
        VALUES (coalesce("Users_CreateOrUpdateUser"."Display_Name", existing_name), "Users_CreateOrUpdateUser"."Email_Address", existing_name);
    ELSE
        UPDATE "Users" U
           SET "Display_Name" = coalesce("Users_CreateOrUpdateUser"."Display_Name", U."Display_Name"),
               "Email_Address" = "Users_CreateOrUpdateUser"."Email_Address"
         WHERE U."User_Name" = existing_name;
    END IF;

    IF "Users_CreateOrUpdateUser"."Groups_Xml" IS NOT NULL THEN
        DELETE FROM "UserGroups" UG WHERE UG."User_Name" = existing_name;

        FOR group_name IN
            SELECT DISTINCT trim(x::text)
              FROM unnest(xpath('/groups/group/text()', "Users_CreateOrUpdateUser"."Groups_Xml"::xml)) AS x
        LOOP
            CALL "Users_CreateGroup"(group_name);
            INSERT INTO "UserGroups" ("Group_Name", "User_Name")
            SELECT G."Group_Name", existing_name
              FROM "Groups" G
             WHERE lower(G."Group_Name") = lower(group_name)
            ON CONFLICT DO NOTHING;
        END LOOP;
    END IF;
END
$$;

-- Password_Bytes is the PBKDF2 hash BuiltInUserDirectory.SetPassword computes with Salt_Bytes.
CREATE OR REPLACE PROCEDURE "Users_SetPassword"("User_Name" text, "Password_Bytes" bytea, "Salt_Bytes" bytea)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Users" U
       SET "Password_Bytes" = "Users_SetPassword"."Password_Bytes",
           "Salt_Bytes" = "Users_SetPassword"."Salt_Bytes"
     WHERE lower(U."User_Name") = lower("Users_SetPassword"."User_Name");
END
$$;

CREATE OR REPLACE FUNCTION "UserDirectories_GetDirectories"()
RETURNS SETOF "UserDirectories"
LANGUAGE sql
AS $$
    SELECT * FROM "UserDirectories" ORDER BY "UserDirectory_Id";
$$;

-- With a UserDirectory_Id the directory is updated, or created under that id when there is none
-- (the built-in directory is id 1); without one a new directory is created. The id comes back in
-- UserDirectory_Id. A null Enabled_Indicator keeps the current state (a new directory is enabled).
CREATE OR REPLACE PROCEDURE "UserDirectories_CreateOrUpdateDirectory"("UserDirectory_Name" text, "UserDirectory_Configuration" text, "Enabled_Indicator" boolean DEFAULT NULL, INOUT "UserDirectory_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "UserDirectories_CreateOrUpdateDirectory"."UserDirectory_Id" IS NOT NULL THEN
        UPDATE "UserDirectories" D
           SET "UserDirectory_Name" = "UserDirectories_CreateOrUpdateDirectory"."UserDirectory_Name",
               "UserDirectory_Configuration" = "UserDirectories_CreateOrUpdateDirectory"."UserDirectory_Configuration",
               "Enabled_Indicator" = coalesce("UserDirectories_CreateOrUpdateDirectory"."Enabled_Indicator", D."Enabled_Indicator")
         WHERE D."UserDirectory_Id" = "UserDirectories_CreateOrUpdateDirectory"."UserDirectory_Id";

        IF NOT FOUND THEN
            INSERT INTO "UserDirectories" ("Enabled_Indicator", "UserDirectory_Configuration", "UserDirectory_Id", "UserDirectory_Name")
            VALUES (coalesce("UserDirectories_CreateOrUpdateDirectory"."Enabled_Indicator", true), "UserDirectories_CreateOrUpdateDirectory"."UserDirectory_Configuration",
                    "UserDirectories_CreateOrUpdateDirectory"."UserDirectory_Id", "UserDirectories_CreateOrUpdateDirectory"."UserDirectory_Name");
            -- keep the identity ahead of the id given explicitly
            PERFORM setval(pg_get_serial_sequence('"UserDirectories"', 'UserDirectory_Id'), (SELECT max(D."UserDirectory_Id") FROM "UserDirectories" D));
        END IF;
    ELSE
        INSERT INTO "UserDirectories" ("Enabled_Indicator", "UserDirectory_Configuration", "UserDirectory_Name")
        VALUES (coalesce("UserDirectories_CreateOrUpdateDirectory"."Enabled_Indicator", true), "UserDirectories_CreateOrUpdateDirectory"."UserDirectory_Configuration",
                "UserDirectories_CreateOrUpdateDirectory"."UserDirectory_Name")
        RETURNING "UserDirectories"."UserDirectory_Id" INTO "UserDirectories_CreateOrUpdateDirectory"."UserDirectory_Id";
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "UserDirectories_SetEnabled"("UserDirectory_Id" integer, "Enabled_Indicator" boolean)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "UserDirectories" D
       SET "Enabled_Indicator" = coalesce("UserDirectories_SetEnabled"."Enabled_Indicator", false)
     WHERE D."UserDirectory_Id" = "UserDirectories_SetEnabled"."UserDirectory_Id";
END
$$;

CREATE OR REPLACE FUNCTION "Security_GetTasks"()
RETURNS SETOF "Tasks"
LANGUAGE sql
AS $$
    SELECT * FROM "Tasks" ORDER BY "Task_Id";
$$;

CREATE OR REPLACE FUNCTION "Security_GetRoles"("Role_Id" integer DEFAULT NULL)
RETURNS SETOF "Roles"
LANGUAGE sql
AS $$
    SELECT *
      FROM "Roles" R
     WHERE "Security_GetRoles"."Role_Id" IS NULL
        OR R."Role_Id" = "Security_GetRoles"."Role_Id"
     ORDER BY R."Role_Name";
$$;

CREATE OR REPLACE FUNCTION "Security_GetRoleTasks"("Role_Id" integer DEFAULT NULL)
RETURNS SETOF "RoleTasks_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "RoleTasks_Extended" RT
     WHERE "Security_GetRoleTasks"."Role_Id" IS NULL
        OR RT."Role_Id" = "Security_GetRoleTasks"."Role_Id"
     ORDER BY RT."Role_Name", RT."Task_Id";
$$;

-- Creates the role (Role_Id null) or updates it; its tasks become exactly the ids in TaskIds_Csv
-- ("1,2,3"). A role can be scoped to feeds only when every one of its tasks can. The id comes back
-- in Role_Id.
CREATE OR REPLACE PROCEDURE "Security_CreateOrUpdateRole"(INOUT "Role_Id" integer DEFAULT NULL, "Role_Name" text DEFAULT NULL, "Role_Description" text DEFAULT NULL, "TaskIds_Csv" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Security_CreateOrUpdateRole"."Role_Id" IS NULL THEN
        INSERT INTO "Roles" ("FeedScopable_Indicator", "Role_Description", "Role_Name")
        VALUES (false, "Security_CreateOrUpdateRole"."Role_Description", "Security_CreateOrUpdateRole"."Role_Name")
        RETURNING "Roles"."Role_Id" INTO "Security_CreateOrUpdateRole"."Role_Id";
    ELSE
        UPDATE "Roles" R
           SET "Role_Name" = "Security_CreateOrUpdateRole"."Role_Name",
               "Role_Description" = "Security_CreateOrUpdateRole"."Role_Description"
         WHERE R."Role_Id" = "Security_CreateOrUpdateRole"."Role_Id";
    END IF;

    DELETE FROM "RoleTasks" RT WHERE RT."Role_Id" = "Security_CreateOrUpdateRole"."Role_Id";

    INSERT INTO "RoleTasks" ("Role_Id", "Task_Id")
    SELECT DISTINCT "Security_CreateOrUpdateRole"."Role_Id", T."Task_Id"
      FROM unnest(string_to_array("Security_CreateOrUpdateRole"."TaskIds_Csv", ',')) AS S(id)
           INNER JOIN "Tasks" T
                   ON T."Task_Id" = trim(S.id)::integer
     WHERE trim(S.id) <> '';

    UPDATE "Roles" R
       SET "FeedScopable_Indicator" = coalesce((SELECT bool_and(T."Feed_Scopeable_Indicator")
                                                  FROM "RoleTasks" RT
                                                       INNER JOIN "Tasks" T
                                                               ON T."Task_Id" = RT."Task_Id"
                                                 WHERE RT."Role_Id" = R."Role_Id"), false)
     WHERE R."Role_Id" = "Security_CreateOrUpdateRole"."Role_Id";
END
$$;

CREATE OR REPLACE FUNCTION "Security_GetPrivileges"("PrincipalType_Code" text DEFAULT NULL)
RETURNS SETOF "Privileges_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "Privileges_Extended" P
     WHERE "Security_GetPrivileges"."PrincipalType_Code" IS NULL
        OR P."PrincipalType_Code" = "Security_GetPrivileges"."PrincipalType_Code"
     ORDER BY P."Principal_Name", P."Privilege_Id";
$$;

-- Grants (PrivilegeType_Code G) or denies (D) a role to a user (PrincipalType_Code U) or group (G),
-- on every feed or one feed or feed group. With a Privilege_Id that privilege is changed; an
-- identical privilege is not added twice. The id comes back in Privilege_Id.
CREATE OR REPLACE PROCEDURE "Security_AddPrivilege"(INOUT "Privilege_Id" integer DEFAULT NULL, "Principal_Name" text DEFAULT NULL, "PrincipalType_Code" text DEFAULT NULL, "Role_Id" integer DEFAULT NULL, "Feed_Id" integer DEFAULT NULL, "FeedGroup_Id" integer DEFAULT NULL, "PrivilegeType_Code" text DEFAULT 'G')
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Security_AddPrivilege"."Privilege_Id" IS NOT NULL THEN
        UPDATE "Privileges" P
           SET "Principal_Name" = "Security_AddPrivilege"."Principal_Name",
               "PrincipalType_Code" = upper("Security_AddPrivilege"."PrincipalType_Code"),
               "Role_Id" = "Security_AddPrivilege"."Role_Id",
               "Feed_Id" = "Security_AddPrivilege"."Feed_Id",
               "FeedGroup_Id" = "Security_AddPrivilege"."FeedGroup_Id",
               "PrivilegeType_Code" = upper("Security_AddPrivilege"."PrivilegeType_Code")
         WHERE P."Privilege_Id" = "Security_AddPrivilege"."Privilege_Id";
        RETURN;
    END IF;

    SELECT P."Privilege_Id" INTO "Security_AddPrivilege"."Privilege_Id"
      FROM "Privileges" P
     WHERE lower(P."Principal_Name") = lower("Security_AddPrivilege"."Principal_Name")
       AND P."PrincipalType_Code" = upper("Security_AddPrivilege"."PrincipalType_Code")
       AND P."Role_Id" = "Security_AddPrivilege"."Role_Id"
       AND P."Feed_Id" IS NOT DISTINCT FROM "Security_AddPrivilege"."Feed_Id"
       AND P."FeedGroup_Id" IS NOT DISTINCT FROM "Security_AddPrivilege"."FeedGroup_Id"
       AND P."PrivilegeType_Code" = upper("Security_AddPrivilege"."PrivilegeType_Code");

    IF "Security_AddPrivilege"."Privilege_Id" IS NULL THEN
        INSERT INTO "Privileges" ("Feed_Id", "FeedGroup_Id", "Principal_Name", "PrincipalType_Code", "PrivilegeType_Code", "Role_Id")
        VALUES ("Security_AddPrivilege"."Feed_Id", "Security_AddPrivilege"."FeedGroup_Id", "Security_AddPrivilege"."Principal_Name",
                upper("Security_AddPrivilege"."PrincipalType_Code"), upper("Security_AddPrivilege"."PrivilegeType_Code"), "Security_AddPrivilege"."Role_Id")
        RETURNING "Privileges"."Privilege_Id" INTO "Security_AddPrivilege"."Privilege_Id";
    END IF;
END
$$;

-- API key sign-in (WebApiContext): the key is found by its text or by the hash of its text; a
-- disabled key is not found, so it is refused as an unknown one is.
CREATE OR REPLACE FUNCTION "ApiKeys_GetApiKeyByKey"("ApiKey_Text" text DEFAULT NULL, "ApiKey_Bytes" bytea DEFAULT NULL)
RETURNS SETOF "ApiKeys"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ApiKeys" K
     WHERE (("ApiKeys_GetApiKeyByKey"."ApiKey_Text" IS NOT NULL AND K."ApiKey_Text" = "ApiKeys_GetApiKeyByKey"."ApiKey_Text")
        OR ("ApiKeys_GetApiKeyByKey"."ApiKey_Bytes" IS NOT NULL AND K."ApiKey_Bytes" = "ApiKeys_GetApiKeyByKey"."ApiKey_Bytes"))
       AND K."Disabled_Indicator" IS NOT TRUE
     LIMIT 1;
$$;

CREATE OR REPLACE FUNCTION "ApiKeys_GetApiKeyTasks"("ApiKey_Id" integer)
RETURNS SETOF "ApiKeyTasks"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ApiKeyTasks" T
     WHERE T."ApiKey_Id" = "ApiKeys_GetApiKeyTasks"."ApiKey_Id"
     ORDER BY T."ApiKeyTask_Id";
$$;
