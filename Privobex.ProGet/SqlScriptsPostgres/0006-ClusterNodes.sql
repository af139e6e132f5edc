-- Registration of this server's web and service nodes (ClusterNodeConfiguration.GetOrUpdateId,
-- called at web start and by the service heartbeat): one row per node name and type code.

-- Creates or refreshes the node's row (marked live, LastUpdated_Date now); its id comes back in
-- ClusterNode_Id.
CREATE OR REPLACE PROCEDURE "ClusterNodes_CreateOrUpdate"("Node_Name" text, "NodeType_Code" text, "Node_Configuration" text, INOUT "ClusterNode_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "ClusterNodes2" ("LastUpdated_Date", "Live_Indicator", "Node_Configuration", "Node_Name", "NodeType_Code", "Primary_Indicator")
    VALUES (now(), true, "ClusterNodes_CreateOrUpdate"."Node_Configuration", "ClusterNodes_CreateOrUpdate"."Node_Name", "ClusterNodes_CreateOrUpdate"."NodeType_Code", false)
    ON CONFLICT ON CONSTRAINT "UQ__ClusterNodes2"
    DO UPDATE SET "LastUpdated_Date" = EXCLUDED."LastUpdated_Date",
                  "Live_Indicator" = true,
                  "Node_Configuration" = EXCLUDED."Node_Configuration"
    RETURNING "ClusterNodes2"."ClusterNode_Id" INTO "ClusterNodes_CreateOrUpdate"."ClusterNode_Id";
END
$$;

CREATE OR REPLACE FUNCTION "ClusterNodes_GetNodes"("NodeType_Code" text DEFAULT NULL)
RETURNS SETOF "ClusterNodes2"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ClusterNodes2" N
     WHERE "ClusterNodes_GetNodes"."NodeType_Code" IS NULL
        OR N."NodeType_Code" = "ClusterNodes_GetNodes"."NodeType_Code"
     ORDER BY N."NodeType_Code", N."Node_Name";
$$;
