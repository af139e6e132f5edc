-- High availability (FailoverDetectionRunner): one service node ("S") holds the primary role. It
-- keeps it while its row is refreshed; once the primary's row is older than Stale_Minutes, or no
-- node is primary, the calling node takes the role over. Primary_Indicator returns whether the
-- calling node is primary now.
CREATE OR REPLACE PROCEDURE "ClusterNodes_ClaimPrimary"("ClusterNode_Id" integer, "Stale_Minutes" integer, INOUT "Primary_Indicator" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    -- Serializes claims, so two nodes cannot take over at the same time.
    LOCK TABLE "ClusterNodes2" IN SHARE ROW EXCLUSIVE MODE;

    IF NOT EXISTS (SELECT 1
                     FROM "ClusterNodes2" N
                    WHERE N."NodeType_Code" = 'S'
                      AND N."Primary_Indicator"
                      AND N."LastUpdated_Date" > now() - make_interval(mins => "ClusterNodes_ClaimPrimary"."Stale_Minutes")) THEN
        UPDATE "ClusterNodes2" N
           SET "Primary_Indicator" = (N."ClusterNode_Id" = "ClusterNodes_ClaimPrimary"."ClusterNode_Id")
         WHERE N."NodeType_Code" = 'S';
    END IF;

    SELECT N."Primary_Indicator"
      INTO "ClusterNodes_ClaimPrimary"."Primary_Indicator"
      FROM "ClusterNodes2" N
     WHERE N."ClusterNode_Id" = "ClusterNodes_ClaimPrimary"."ClusterNode_Id";
END
$$;
