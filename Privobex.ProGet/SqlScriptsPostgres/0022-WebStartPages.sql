-- Routines the start pages (log-in, error, licensing) and the health report call.

-- The page layout lists the custom languages to offer; the Slim rows leave out the XML.
CREATE OR REPLACE FUNCTION "CustomLanguages_GetLanguages"()
RETURNS TABLE ("Active_Indicator" boolean, "Culture_Name" text, "CustomLanguage_Id" integer, "Language_Name" text)
LANGUAGE sql
AS $$
    SELECT CL."Active_Indicator", CL."Culture_Name", CL."CustomLanguage_Id", CL."Language_Name"
      FROM "CustomLanguages" CL
     ORDER BY CL."Language_Name";
$$;

-- The JSON health report (and replication) read every replication; the caller skips drafts.
CREATE OR REPLACE FUNCTION "FeedReplications_GetReplications"()
RETURNS SETOF "FeedReplications"
LANGUAGE sql
AS $$
    SELECT * FROM "FeedReplications" FR ORDER BY FR."FeedReplication_Id";
$$;

-- As 0010 says: a later set of scripts ends by setting the schema version again.
CALL "Configuration_SetValue"('Diagnostics.DbVersion', '24.0.20.0');
