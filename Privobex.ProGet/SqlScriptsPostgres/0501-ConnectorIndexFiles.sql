-- The local index files of connectors, one row per connector and server (the index files page,
-- the connector page, the package list and the index file updater).

CREATE OR REPLACE FUNCTION "ConnectorIndexFiles_GetConnectorIndexFiles"()
RETURNS SETOF "ConnectorIndexFiles"
LANGUAGE sql
AS $$
    SELECT I.*
      FROM "ConnectorIndexFiles" I
     ORDER BY I."Connector_Id", I."Machine_Name";
$$;

CREATE OR REPLACE PROCEDURE "ConnectorIndexFiles_DeleteEntry"("Connector_Id" integer, "Machine_Name" text)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "ConnectorIndexFiles" I
     WHERE I."Connector_Id" = "ConnectorIndexFiles_DeleteEntry"."Connector_Id"
       AND lower(I."Machine_Name") = lower("ConnectorIndexFiles_DeleteEntry"."Machine_Name");
END
$$;

-- Whether the server's index file of the connector is locked (being written); given back in
-- Locked_Indicator, false when the server has no row.
CREATE OR REPLACE PROCEDURE "ConnectorIndexFiles_IsLockTaken"("Connector_Id" integer, "Machine_Name" text, INOUT "Locked_Indicator" boolean DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    SELECT coalesce(bool_or(I."Locked_Indicator"), false) INTO "ConnectorIndexFiles_IsLockTaken"."Locked_Indicator"
      FROM "ConnectorIndexFiles" I
     WHERE I."Connector_Id" = "ConnectorIndexFiles_IsLockTaken"."Connector_Id"
       AND lower(I."Machine_Name") = lower("ConnectorIndexFiles_IsLockTaken"."Machine_Name");
END
$$;

-- Removes the rows of connectors that no longer exist and, when the servers of the cluster are
-- known, of servers that are not among them.
CREATE OR REPLACE PROCEDURE "ConnectorIndexFiles_PurgeUnknownNodes"()
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "ConnectorIndexFiles" I
     WHERE NOT EXISTS (SELECT 1 FROM "Connectors" C WHERE C."Connector_Id" = I."Connector_Id")
        OR (EXISTS (SELECT 1 FROM "ClusterNodes2")
            AND NOT EXISTS (SELECT 1 FROM "ClusterNodes2" N WHERE lower(N."Node_Name") = lower(I."Machine_Name")));
END
$$;
