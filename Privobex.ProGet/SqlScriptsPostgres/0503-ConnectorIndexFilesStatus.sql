-- The status of a server's index file of a connector, written as an update takes, reports and
-- releases the file's lock: locked or not, updated now; a null status text keeps the last one.

CREATE OR REPLACE PROCEDURE "ConnectorIndexFiles_UpdateStatus"("Connector_Id" integer, "Machine_Name" text, "LastStatus_Text" text, "Locked_Indicator" boolean)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "ConnectorIndexFiles" I
       SET "LastStatus_Text" = coalesce("ConnectorIndexFiles_UpdateStatus"."LastStatus_Text", I."LastStatus_Text"),
           "Locked_Indicator" = "ConnectorIndexFiles_UpdateStatus"."Locked_Indicator",
           "Updated_Date" = now()
     WHERE I."Connector_Id" = "ConnectorIndexFiles_UpdateStatus"."Connector_Id"
       AND lower(I."Machine_Name") = lower("ConnectorIndexFiles_UpdateStatus"."Machine_Name");

    IF NOT FOUND THEN
        INSERT INTO "ConnectorIndexFiles" ("Connector_Id", "Machine_Name", "LastStatus_Text", "Locked_Indicator", "Updated_Date")
        VALUES ("ConnectorIndexFiles_UpdateStatus"."Connector_Id", "ConnectorIndexFiles_UpdateStatus"."Machine_Name",
                "ConnectorIndexFiles_UpdateStatus"."LastStatus_Text", "ConnectorIndexFiles_UpdateStatus"."Locked_Indicator", now());
    END IF;
END
$$;
