-- Run by NodeMessageCleanupRunner: removes processed node messages and those created before
-- Cutoff_Date; the number removed comes back in NodeMessage_Id.
CREATE OR REPLACE PROCEDURE "NodeMessages_PurgeMessages"("Cutoff_Date" timestamptz, INOUT "NodeMessage_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "NodeMessages" M
     WHERE M."Processed_Indicator"
        OR M."Created_Date" < "NodeMessages_PurgeMessages"."Cutoff_Date";
    GET DIAGNOSTICS "NodeMessage_Id" = ROW_COUNT;
END
$$;
