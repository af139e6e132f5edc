-- Feed lookups of the web sign-in path (WebUserContext.ValidatePrivilegesForAtLeastOneFeed).

-- Active feeds by name; inactive ones too when IncludeInactive_Indicator is Y.
CREATE OR REPLACE FUNCTION "Feeds_GetFeeds"("IncludeInactive_Indicator" boolean)
RETURNS SETOF "Feeds"
LANGUAGE sql
AS $$
    SELECT *
      FROM "Feeds" F
     WHERE F."Active_Indicator"
        OR coalesce("Feeds_GetFeeds"."IncludeInactive_Indicator", false)
     ORDER BY F."Feed_Name";
$$;
