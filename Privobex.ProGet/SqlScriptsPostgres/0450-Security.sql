-- Deleting built-in users, groups, roles, privileges and user directories, the members of a group,
-- and the API key access logs (/administration/security/*, /administration/api-keys/access-logs).
-- User and group names are matched without regard to case, as in 0004-Security.sql.

CREATE OR REPLACE FUNCTION "Users_GetUsersInGroup"("Group_Name" text)
RETURNS SETOF "Users"
LANGUAGE sql
AS $$
    SELECT U.*
      FROM "Users" U
           INNER JOIN "UserGroups" UG
                   ON UG."User_Name" = U."User_Name"
     WHERE lower(UG."Group_Name") = lower("Users_GetUsersInGroup"."Group_Name")
     ORDER BY U."User_Name";
$$;

-- Memberships go with the user or group (the UserGroups keys cascade).
CREATE OR REPLACE PROCEDURE "Users_DeleteUser"("User_Name" text)
LANGUAGE sql
AS $$
    DELETE FROM "Users" U WHERE lower(U."User_Name") = lower("Users_DeleteUser"."User_Name");
$$;

CREATE OR REPLACE PROCEDURE "Users_DeleteGroup"("Group_Name" text)
LANGUAGE sql
AS $$
    DELETE FROM "Groups" G WHERE lower(G."Group_Name") = lower("Users_DeleteGroup"."Group_Name");
$$;

-- The role's tasks and privileges go with it (their keys cascade).
CREATE OR REPLACE PROCEDURE "Security_DeleteRole"("Role_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "Roles" R WHERE R."Role_Id" = "Security_DeleteRole"."Role_Id";
$$;

CREATE OR REPLACE PROCEDURE "Security_RemovePrivilege"("Privilege_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "Privileges" P WHERE P."Privilege_Id" = "Security_RemovePrivilege"."Privilege_Id";
$$;

CREATE OR REPLACE PROCEDURE "UserDirectories_DeleteDirectory"("UserDirectory_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "UserDirectories" D WHERE D."UserDirectory_Id" = "UserDirectories_DeleteDirectory"."UserDirectory_Id";
$$;

CREATE OR REPLACE FUNCTION "ApiKeys_GetAccessLog"("ApiKeyAccessLog25_Id" integer)
RETURNS SETOF "ApiKeyAccessLogs25"
LANGUAGE sql
AS $$
    SELECT * FROM "ApiKeyAccessLogs25" L WHERE L."ApiKeyAccessLog25_Id" = "ApiKeys_GetAccessLog"."ApiKeyAccessLog25_Id";
$$;

-- The newest Log_Count entries (all with a null count), of one key or of every key.
CREATE OR REPLACE FUNCTION "ApiKeys_GetAccessLogs"("ApiKey_Id" integer DEFAULT NULL, "Log_Count" integer DEFAULT NULL)
RETURNS SETOF "ApiKeyAccessLogs25"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ApiKeyAccessLogs25" L
     WHERE "ApiKeys_GetAccessLogs"."ApiKey_Id" IS NULL
        OR L."ApiKey_Id" = "ApiKeys_GetAccessLogs"."ApiKey_Id"
     ORDER BY L."Request_Date" DESC, L."ApiKeyAccessLog25_Id" DESC
     LIMIT "ApiKeys_GetAccessLogs"."Log_Count";
$$;

-- Keeps the newest KeepApiAccessLog_Count entries of each key; a null count keeps them all.
CREATE OR REPLACE PROCEDURE "ApiKeys_PurgeAccessLogs"("KeepApiAccessLog_Count" integer DEFAULT NULL)
LANGUAGE sql
AS $$
    DELETE FROM "ApiKeyAccessLogs25" L
     WHERE "ApiKeys_PurgeAccessLogs"."KeepApiAccessLog_Count" IS NOT NULL
       AND L."ApiKeyAccessLog25_Id" IN (SELECT R."ApiKeyAccessLog25_Id"
                                           FROM (SELECT A."ApiKeyAccessLog25_Id",
                                                        row_number() OVER (PARTITION BY A."ApiKey_Id" ORDER BY A."Request_Date" DESC, A."ApiKeyAccessLog25_Id" DESC) AS n
                                                   FROM "ApiKeyAccessLogs25" A) R
                                          WHERE R.n > "ApiKeys_PurgeAccessLogs"."KeepApiAccessLog_Count");
$$;
