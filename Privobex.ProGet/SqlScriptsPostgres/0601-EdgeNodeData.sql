-- Edge node data: the download statistics an edge node publishes to its hub (/api/edge-node-data/).

-- The edge-node client of a feed that sends from this address under this instance name.
CREATE OR REPLACE FUNCTION "ReplicationClients_GetEdgeNode"("Instance_Name" text, "IpAddress" text, "Feed_Name" text)
RETURNS SETOF "ReplicationClients"
LANGUAGE sql
AS $$
    SELECT RC.*
      FROM "ReplicationClients" RC
           INNER JOIN "Feeds" F
                   ON F."Feed_Id" = RC."Feed_Id"
     WHERE lower(F."Feed_Name") = lower("ReplicationClients_GetEdgeNode"."Feed_Name")
       AND RC."EdgeNode_Indicator"
       AND lower(RC."Client_Name") = lower("ReplicationClients_GetEdgeNode"."Instance_Name")
       AND RC."IPAddress_Text" = "ReplicationClients_GetEdgeNode"."IpAddress"
     ORDER BY RC."LastConnection_Date" DESC NULLS LAST
     LIMIT 1;
$$;

-- The client's download counts of package versions (found as PackageVersionIds_GetPackageVersionId
-- finds them; versions unknown here are skipped), replacing what it reported before.
CREATE OR REPLACE PROCEDURE "ReplicationClients_RecordEdgeNodePackageStats"("ReplicationClient_Id" integer, "PUrlPackage_Type" text, "Stats_Table" jsonb)
LANGUAGE sql
AS $$
    INSERT INTO "EdgeNodePackageVersionStats" ("Download_Count", "LastDownloaded_Date", "PackageVersion_Id", "ReplicationClient_Id")
    SELECT DISTINCT ON (V."PackageVersion_Id") R."Download_Count", R."LastDownloaded_Date", V."PackageVersion_Id", "ReplicationClients_RecordEdgeNodePackageStats"."ReplicationClient_Id"
      FROM jsonb_to_recordset(coalesce("ReplicationClients_RecordEdgeNodePackageStats"."Stats_Table", '[]'::jsonb))
           AS R("PackageGroup_Name" text, "Package_Name" text, "Package_Version" text, "Qualifier_Text" text, "Download_Count" bigint, "LastDownloaded_Date" timestamptz)
           INNER JOIN "PackageNameIds" N
                   ON N."PackageType_Name" = "ReplicationClients_RecordEdgeNodePackageStats"."PUrlPackage_Type"
                  AND N."Package_Name_Lower" = lower(R."Package_Name")
                  AND N."PackageGroup_Name_Lower" IS NOT DISTINCT FROM lower(nullif(R."PackageGroup_Name", ''))
           INNER JOIN "PackageVersionIds" V
                   ON V."PackageName_Id" = N."PackageName_Id"
                  AND V."Package_Version" = R."Package_Version"
                  AND V."Qualifier_Text" IS NOT DISTINCT FROM nullif(R."Qualifier_Text", '')
     ORDER BY V."PackageVersion_Id"
    ON CONFLICT ON CONSTRAINT "PK__EdgeNodePackageVersionStats"
    DO UPDATE SET "Download_Count" = EXCLUDED."Download_Count", "LastDownloaded_Date" = EXCLUDED."LastDownloaded_Date";
$$;

-- The client's download counts of the feed's images, by digest (images not in the feed are skipped).
CREATE OR REPLACE PROCEDURE "ReplicationClients_RecordEdgeNodeDockerStats"("Feed_Id" integer, "ReplicationClient_Id" integer, "Stats_Table" jsonb)
LANGUAGE sql
AS $$
    INSERT INTO "EdgeNodeDockerImageStats" ("DockerImage_Id", "Download_Count", "LastDownloaded_Date", "ReplicationClient_Id")
    SELECT DISTINCT ON (I."DockerImage_Id") I."DockerImage_Id", R."Download_Count", R."LastDownloaded_Date", "ReplicationClients_RecordEdgeNodeDockerStats"."ReplicationClient_Id"
      FROM jsonb_to_recordset(coalesce("ReplicationClients_RecordEdgeNodeDockerStats"."Stats_Table", '[]'::jsonb))
           AS R("Image_Digest" text, "Download_Count" bigint, "LastDownloaded_Date" timestamptz)
           INNER JOIN "DockerImages" I
                   ON I."Image_Digest" = R."Image_Digest"
           INNER JOIN "DockerRepositories" DR
                   ON DR."DockerRepository_Id" = I."DockerRepository_Id"
     WHERE DR."Feed_Id" = "ReplicationClients_RecordEdgeNodeDockerStats"."Feed_Id"
     ORDER BY I."DockerImage_Id"
    ON CONFLICT ON CONSTRAINT "PK__EdgeNodeDockerImageStats"
    DO UPDATE SET "Download_Count" = EXCLUDED."Download_Count", "LastDownloaded_Date" = EXCLUDED."LastDownloaded_Date";
$$;

-- The package versions of a feed whose downloads an edge node publishes to its hub.
CREATE OR REPLACE FUNCTION "FeedPackageVersions_GetEdgeNodeData"("Feed_Id" integer)
RETURNS SETOF "FeedPackageVersions_Extended"
LANGUAGE sql
AS $$
    SELECT *
      FROM "FeedPackageVersions_Extended" P
     WHERE P."Feed_Id" = "FeedPackageVersions_GetEdgeNodeData"."Feed_Id"
       AND (P."Download_Count" > 0 OR P."LastDownloaded_Date" IS NOT NULL)
     ORDER BY P."PackageVersion_Id";
$$;
