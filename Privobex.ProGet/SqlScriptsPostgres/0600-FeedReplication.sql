-- Feed replication: the replication configurations (the /replication pages and wizard, the
-- FeedReplicationRunner) and the incoming side's record of the clients that connect to it
-- (FeedSyncHandler, FeedSyncV3Handler, the manual connection pages, the health report).

CREATE OR REPLACE FUNCTION "FeedReplications_GetReplication"("FeedReplication_Id" integer)
RETURNS SETOF "FeedReplications"
LANGUAGE sql
AS $$
    SELECT * FROM "FeedReplications" FR WHERE FR."FeedReplication_Id" = "FeedReplications_GetReplication"."FeedReplication_Id";
$$;

-- Updates the replication with the given id, or else adds it (under the given id, when one is
-- given, as the wizard does when it restores an edited replication); a null Draft_Indicator keeps
-- the row's draft state (a new row is not a draft). The id comes back in FeedReplication_Id.
CREATE OR REPLACE PROCEDURE "FeedReplications_CreateOrUpdateReplication"("FeedReplication_Configuration" text, "Draft_Indicator" boolean DEFAULT NULL, INOUT "FeedReplication_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "FeedReplications" FR
       SET "FeedReplication_Configuration" = "FeedReplications_CreateOrUpdateReplication"."FeedReplication_Configuration",
           "Draft_Indicator" = coalesce("FeedReplications_CreateOrUpdateReplication"."Draft_Indicator", FR."Draft_Indicator"),
           "ModifiedOn_Date" = now()
     WHERE FR."FeedReplication_Id" = "FeedReplications_CreateOrUpdateReplication"."FeedReplication_Id";

    IF NOT FOUND THEN
        IF "FeedReplications_CreateOrUpdateReplication"."FeedReplication_Id" IS NULL THEN
            INSERT INTO "FeedReplications" ("Draft_Indicator", "FeedReplication_Configuration", "ModifiedBy_User", "ModifiedOn_Date")
            VALUES (coalesce("FeedReplications_CreateOrUpdateReplication"."Draft_Indicator", false), "FeedReplications_CreateOrUpdateReplication"."FeedReplication_Configuration", 'SYSTEM', now())
            RETURNING "FeedReplications"."FeedReplication_Id" INTO "FeedReplications_CreateOrUpdateReplication"."FeedReplication_Id";
        ELSE
            INSERT INTO "FeedReplications" ("Draft_Indicator", "FeedReplication_Configuration", "FeedReplication_Id", "ModifiedBy_User", "ModifiedOn_Date")
            VALUES (coalesce("FeedReplications_CreateOrUpdateReplication"."Draft_Indicator", false), "FeedReplications_CreateOrUpdateReplication"."FeedReplication_Configuration",
                    "FeedReplications_CreateOrUpdateReplication"."FeedReplication_Id", 'SYSTEM', now());
            -- keep the identity ahead of the id given explicitly
            PERFORM setval(pg_get_serial_sequence('"FeedReplications"', 'FeedReplication_Id'), (SELECT max(FR."FeedReplication_Id") FROM "FeedReplications" FR));
        END IF;
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "FeedReplications_DeleteReplication"("FeedReplication_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "FeedReplications" FR WHERE FR."FeedReplication_Id" = "FeedReplications_DeleteReplication"."FeedReplication_Id";
$$;

-- Drafts the wizard left behind before the given date.
CREATE OR REPLACE PROCEDURE "FeedReplications_PurgeDrafts"("Before_Date" timestamptz)
LANGUAGE sql
AS $$
    DELETE FROM "FeedReplications" FR WHERE FR."Draft_Indicator" AND FR."ModifiedOn_Date" < "FeedReplications_PurgeDrafts"."Before_Date";
$$;

CREATE OR REPLACE PROCEDURE "FeedReplications_SetLastRunDate"("FeedReplication_Id" integer)
LANGUAGE sql
AS $$
    UPDATE "FeedReplications" FR SET "LastRun_Date" = now() WHERE FR."FeedReplication_Id" = "FeedReplications_SetLastRunDate"."FeedReplication_Id";
$$;

-- One row a client of a feed, found by the client's address and (when given) instance name; each
-- call marks a connection now, and a null argument keeps the row's value. Event text stamps the
-- event date; the last error is kept as the row's status text.
CREATE OR REPLACE PROCEDURE "ReplicationClients_CreateOrUpdateEntry"("Feed_Id" integer, "IPAddress_Text" text DEFAULT NULL, "Instance_Name" text DEFAULT NULL,
    "UserAgent_Text" text DEFAULT NULL, "EdgeNode_Indicator" boolean DEFAULT NULL, "InstanceCategory_Name" text DEFAULT NULL, "InstanceSubcategory_Name" text DEFAULT NULL,
    "Error_Indicator" boolean DEFAULT NULL, "Error_Text" text DEFAULT NULL, "LastEvent_Text" text DEFAULT NULL, "ExecutionLog_Url" text DEFAULT NULL,
    "Completed_Indicator" boolean DEFAULT NULL, "LastSpokeExecution_XML" text DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    client_id integer;
BEGIN
    SELECT RC."ReplicationClient_Id" INTO client_id
      FROM "ReplicationClients" RC
     WHERE RC."Feed_Id" = "ReplicationClients_CreateOrUpdateEntry"."Feed_Id"
       AND RC."IPAddress_Text" = coalesce("ReplicationClients_CreateOrUpdateEntry"."IPAddress_Text", '')
       AND ("ReplicationClients_CreateOrUpdateEntry"."Instance_Name" IS NULL OR RC."Client_Name" IS NULL
            OR lower(RC."Client_Name") = lower("ReplicationClients_CreateOrUpdateEntry"."Instance_Name"))
     ORDER BY (lower(RC."Client_Name") = lower("ReplicationClients_CreateOrUpdateEntry"."Instance_Name")) DESC NULLS LAST, RC."LastConnection_Date" DESC NULLS LAST
     LIMIT 1;

    IF client_id IS NULL THEN
        INSERT INTO "ReplicationClients" ("Client_Name", "Completed_Indicator", "EdgeNode_Indicator", "Error_Indicator", "ExecutionLog_Url", "Feed_Id",
                                          "InstanceCategory_Name", "InstanceSubcategory_Name", "IPAddress_Text", "LastConnection_Date", "LastEvent_Date",
                                          "LastEvent_Text", "LastSpokeExecution_XML", "Status_Text", "UserAgent_Text")
        VALUES ("ReplicationClients_CreateOrUpdateEntry"."Instance_Name", "ReplicationClients_CreateOrUpdateEntry"."Completed_Indicator",
                coalesce("ReplicationClients_CreateOrUpdateEntry"."EdgeNode_Indicator", false), coalesce("ReplicationClients_CreateOrUpdateEntry"."Error_Indicator", false),
                "ReplicationClients_CreateOrUpdateEntry"."ExecutionLog_Url", "ReplicationClients_CreateOrUpdateEntry"."Feed_Id",
                "ReplicationClients_CreateOrUpdateEntry"."InstanceCategory_Name", "ReplicationClients_CreateOrUpdateEntry"."InstanceSubcategory_Name",
                coalesce("ReplicationClients_CreateOrUpdateEntry"."IPAddress_Text", ''), now(),
                CASE WHEN "ReplicationClients_CreateOrUpdateEntry"."LastEvent_Text" IS NOT NULL THEN now() END,
                "ReplicationClients_CreateOrUpdateEntry"."LastEvent_Text", "ReplicationClients_CreateOrUpdateEntry"."LastSpokeExecution_XML",
                "ReplicationClients_CreateOrUpdateEntry"."Error_Text", "ReplicationClients_CreateOrUpdateEntry"."UserAgent_Text");
    ELSE
        UPDATE "ReplicationClients" RC
           SET "Client_Name" = coalesce("ReplicationClients_CreateOrUpdateEntry"."Instance_Name", RC."Client_Name"),
               "Completed_Indicator" = coalesce("ReplicationClients_CreateOrUpdateEntry"."Completed_Indicator", RC."Completed_Indicator"),
               "EdgeNode_Indicator" = coalesce("ReplicationClients_CreateOrUpdateEntry"."EdgeNode_Indicator", RC."EdgeNode_Indicator"),
               "Error_Indicator" = coalesce("ReplicationClients_CreateOrUpdateEntry"."Error_Indicator", RC."Error_Indicator"),
               "ExecutionLog_Url" = coalesce("ReplicationClients_CreateOrUpdateEntry"."ExecutionLog_Url", RC."ExecutionLog_Url"),
               "InstanceCategory_Name" = coalesce("ReplicationClients_CreateOrUpdateEntry"."InstanceCategory_Name", RC."InstanceCategory_Name"),
               "InstanceSubcategory_Name" = coalesce("ReplicationClients_CreateOrUpdateEntry"."InstanceSubcategory_Name", RC."InstanceSubcategory_Name"),
               "LastConnection_Date" = now(),
               "LastEvent_Date" = CASE WHEN "ReplicationClients_CreateOrUpdateEntry"."LastEvent_Text" IS NOT NULL THEN now() ELSE RC."LastEvent_Date" END,
               "LastEvent_Text" = coalesce("ReplicationClients_CreateOrUpdateEntry"."LastEvent_Text", RC."LastEvent_Text"),
               "LastSpokeExecution_XML" = coalesce("ReplicationClients_CreateOrUpdateEntry"."LastSpokeExecution_XML", RC."LastSpokeExecution_XML"),
               "Status_Text" = CASE WHEN "ReplicationClients_CreateOrUpdateEntry"."Error_Indicator" = false THEN NULL
                                    ELSE coalesce("ReplicationClients_CreateOrUpdateEntry"."Error_Text", RC."Status_Text") END,
               "UserAgent_Text" = coalesce("ReplicationClients_CreateOrUpdateEntry"."UserAgent_Text", RC."UserAgent_Text")
         WHERE RC."ReplicationClient_Id" = client_id;
    END IF;
END
$$;

CREATE OR REPLACE FUNCTION "ReplicationClients_GetClients"()
RETURNS SETOF "ReplicationClients"
LANGUAGE sql
AS $$
    SELECT * FROM "ReplicationClients" RC ORDER BY RC."Feed_Id", RC."ReplicationClient_Id";
$$;

CREATE OR REPLACE PROCEDURE "ReplicationClients_DeleteClient"("ReplicationClient_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "EdgeNodePackageVersionStats" S WHERE S."ReplicationClient_Id" = "ReplicationClients_DeleteClient"."ReplicationClient_Id";
    DELETE FROM "EdgeNodeDockerImageStats" S WHERE S."ReplicationClient_Id" = "ReplicationClients_DeleteClient"."ReplicationClient_Id";
    DELETE FROM "ReplicationClients" RC WHERE RC."ReplicationClient_Id" = "ReplicationClients_DeleteClient"."ReplicationClient_Id";
END
$$;

-- The downloads of one package version that the feed's edge nodes reported (the package page's
-- "Edge Node Downloads"), one row a client; the version is found as PackageVersionIds_GetPackageVersionId finds it.
CREATE OR REPLACE FUNCTION "ReplicationClients_GetEdgeNodePackageData"("Feed_Id" integer, "PUrlPackage_Type" text, "PackageGroup_Name" text, "Package_Name" text, "Package_Version" text)
RETURNS TABLE ("Client_Name" text, "Download_Count" bigint, "Feed_Id" integer, "InstanceCategory_Name" text, "InstanceSubcategory_Name" text, "IPAddress_Text" text,
               "LastDownloaded_Date" timestamptz, "PackageVersion_Id" integer, "ReplicationClient_Id" integer)
LANGUAGE sql
AS $$
    SELECT RC."Client_Name", S."Download_Count", RC."Feed_Id", RC."InstanceCategory_Name", RC."InstanceSubcategory_Name", RC."IPAddress_Text",
           S."LastDownloaded_Date", S."PackageVersion_Id", RC."ReplicationClient_Id"
      FROM "EdgeNodePackageVersionStats" S
           INNER JOIN "ReplicationClients" RC
                   ON RC."ReplicationClient_Id" = S."ReplicationClient_Id"
           INNER JOIN "PackageVersionIds" V
                   ON V."PackageVersion_Id" = S."PackageVersion_Id"
           INNER JOIN "PackageNameIds" N
                   ON N."PackageName_Id" = V."PackageName_Id"
     WHERE RC."Feed_Id" = "ReplicationClients_GetEdgeNodePackageData"."Feed_Id"
       AND N."PackageType_Name" = "ReplicationClients_GetEdgeNodePackageData"."PUrlPackage_Type"
       AND N."PackageGroup_Name_Lower" IS NOT DISTINCT FROM lower(nullif("ReplicationClients_GetEdgeNodePackageData"."PackageGroup_Name", ''))
       AND N."Package_Name_Lower" = lower("ReplicationClients_GetEdgeNodePackageData"."Package_Name")
       AND V."Package_Version" = "ReplicationClients_GetEdgeNodePackageData"."Package_Version"
     ORDER BY coalesce(RC."Client_Name", RC."IPAddress_Text");
$$;
