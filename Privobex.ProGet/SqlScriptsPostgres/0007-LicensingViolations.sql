-- Connector licensing violations recorded by the feed endpoints and listed on the licensing pages.

-- A repeat of the same resource (Lookup_Hash) on the same feed counts up the existing row.
CREATE OR REPLACE PROCEDURE "ProGetLicensingViolations_RecordViolation"("Feed_Id" integer, "Connector_Id" integer, "Lookup_Hash" bytea, "ConnectedTo_Url" text, "ConnectedFrom_IP" text, "ConnectedFrom_UserAgent" text)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "ProGetLicensingViolations" ("ConnectedFrom_IP", "ConnectedFrom_UserAgent", "ConnectedTo_Url", "Connector_Id", "Feed_Id", "LastModified_Date", "Lookup_Hash", "Violation_Count")
    VALUES ("ProGetLicensingViolations_RecordViolation"."ConnectedFrom_IP", "ProGetLicensingViolations_RecordViolation"."ConnectedFrom_UserAgent",
            "ProGetLicensingViolations_RecordViolation"."ConnectedTo_Url", "ProGetLicensingViolations_RecordViolation"."Connector_Id",
            "ProGetLicensingViolations_RecordViolation"."Feed_Id", now(), "ProGetLicensingViolations_RecordViolation"."Lookup_Hash", 1)
    ON CONFLICT ON CONSTRAINT "UQ__ProGetLicensingViolations"
    DO UPDATE SET "Violation_Count" = "ProGetLicensingViolations"."Violation_Count" + 1,
                  "LastModified_Date" = EXCLUDED."LastModified_Date",
                  "Connector_Id" = EXCLUDED."Connector_Id",
                  "ConnectedTo_Url" = EXCLUDED."ConnectedTo_Url",
                  "ConnectedFrom_IP" = EXCLUDED."ConnectedFrom_IP",
                  "ConnectedFrom_UserAgent" = EXCLUDED."ConnectedFrom_UserAgent";
END
$$;

-- The most recent first: Violation_Count rows (100 when null), of one feed or of all.
CREATE OR REPLACE FUNCTION "ProGetLicensingViolations_GetViolations"("Feed_Id" integer DEFAULT NULL, "Violation_Count" integer DEFAULT NULL)
RETURNS SETOF "ProGetLicensingViolations_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "ProGetLicensingViolations_Extended" V
     WHERE "ProGetLicensingViolations_GetViolations"."Feed_Id" IS NULL
        OR V."Feed_Id" = "ProGetLicensingViolations_GetViolations"."Feed_Id"
     ORDER BY V."LastModified_Date" DESC, V."Violation_Id" DESC
     LIMIT coalesce("ProGetLicensingViolations_GetViolations"."Violation_Count", 100);
$$;

CREATE OR REPLACE PROCEDURE "ProGetLicensingViolations_DeleteAllViolations"()
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "ProGetLicensingViolations";
END
$$;
