-- Feed & project groups (/administrations/feeds/feed-groups): the group pages list and pick
-- projects besides feeds.

CREATE OR REPLACE FUNCTION "Projects_GetProjects"()
RETURNS SETOF "Projects"
LANGUAGE sql
AS $$
    SELECT P.*
      FROM "Projects" P
     ORDER BY P."Project_Name";
$$;
