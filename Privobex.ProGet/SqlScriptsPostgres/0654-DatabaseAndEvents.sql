-- What the database and software information pages show of the database, and the event log.

-- Whether the connected role owns the database: PostgreSQL's counterpart of SQL Server's
-- db_owner membership.
CREATE OR REPLACE FUNCTION "CheckSqlServerDbo"()
RETURNS TABLE ("Dbo_Indicator" boolean)
LANGUAGE sql
AS $$
    SELECT pg_catalog.pg_get_userbyid(D.datdba) = current_user
      FROM pg_catalog.pg_database D
     WHERE D.datname = current_database();
$$;

-- The database's name, server version and collation; the SQL Server-only values stay empty.
CREATE OR REPLACE FUNCTION "Database_GetInfo"()
RETURNS TABLE ("Collation_Name" text, "Database_Name" text, "IsAutoUpdateStatsOn" integer, "IsReadCommittedSnapshotOn" integer, "RecoveryModel" integer,
    "RecoveryModelDesc_Text" text, "ServerVersion_Text" text)
LANGUAGE sql
AS $$
    SELECT D.datcollate::text, current_database()::text, NULL::integer, NULL::integer, NULL::integer, NULL::text, version()
      FROM pg_catalog.pg_database D
     WHERE D.datname = current_database();
$$;

CREATE OR REPLACE PROCEDURE "Database_UpdateStats"()
LANGUAGE plpgsql
AS $$
BEGIN
    ANALYZE;
END
$$;

CREATE OR REPLACE FUNCTION "EventTypes_GetEventTypes"()
RETURNS SETOF "EventTypes"
LANGUAGE sql
AS $$
    SELECT * FROM "EventTypes" ORDER BY "Event_Code";
$$;

CREATE OR REPLACE FUNCTION "EventOccurrences_GetOccurrence"("EventOccurrence_Id" integer)
RETURNS SETOF "EventOccurrences"
LANGUAGE sql
AS $$
    SELECT * FROM "EventOccurrences" E WHERE E."EventOccurrence_Id" = "EventOccurrences_GetOccurrence"."EventOccurrence_Id";
$$;

-- The newest Value2 events, of a feed and a user when given.
CREATE OR REPLACE FUNCTION "EventOccurrences_GetOccurrences"("Feed_Id" integer DEFAULT NULL, "User_Name" text DEFAULT NULL, "Value2" integer DEFAULT NULL)
RETURNS SETOF "EventOccurrences"
LANGUAGE sql
AS $$
    SELECT *
      FROM "EventOccurrences" E
     WHERE ("EventOccurrences_GetOccurrences"."Feed_Id" IS NULL OR E."Feed_Id" = "EventOccurrences_GetOccurrences"."Feed_Id")
       AND ("EventOccurrences_GetOccurrences"."User_Name" IS NULL OR lower(E."User_Name") = lower("EventOccurrences_GetOccurrences"."User_Name"))
     ORDER BY E."EventOccurrence_Id" DESC
     LIMIT "EventOccurrences_GetOccurrences"."Value2";
$$;

-- One row for each user who caused an event: that user's latest event.
CREATE OR REPLACE FUNCTION "EventOccurrences_GetUsers"()
RETURNS SETOF "EventOccurrences"
LANGUAGE sql
AS $$
    SELECT DISTINCT ON (E."User_Name") * FROM "EventOccurrences" E ORDER BY E."User_Name", E."EventOccurrence_Id" DESC;
$$;
