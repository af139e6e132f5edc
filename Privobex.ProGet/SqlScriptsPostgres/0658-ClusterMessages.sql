-- The cluster page's node records and the messages the nodes of a high-availability cluster send
-- each other through the database (Messaging/DatabaseMessageQueue).

-- Removes a server's web (W) or service (S) node record.
CREATE OR REPLACE PROCEDURE "ClusterNodes_DeleteNode"("Server_Name" text, "Node_Type" text)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "ClusterNodes2" N
     WHERE N."Node_Name" = "ClusterNodes_DeleteNode"."Server_Name"
       AND N."NodeType_Code" = "ClusterNodes_DeleteNode"."Node_Type";
END
$$;

-- The node's messenger endpoint address (null clears it).
CREATE OR REPLACE PROCEDURE "ClusterNodes_SetMessengerEndpoint"("ClusterNode_Id" integer, "MessengerEndpointAddress_Text" text)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "ClusterNodes2" N
       SET "MessengerEndpointAddress_Text" = "ClusterNodes_SetMessengerEndpoint"."MessengerEndpointAddress_Text"
     WHERE N."ClusterNode_Id" = "ClusterNodes_SetMessengerEndpoint"."ClusterNode_Id";
END
$$;

-- A message from SourceNode_Id to TargetNode_Id, Message_Bytes its body; a reply names the message
-- it answers. With no target it goes to the service's primary node (else the service node heard
-- from last). The target's queue is woken; the id comes back in NodeMessage_Id.
CREATE OR REPLACE PROCEDURE "NodeMessages_CreateMessage"("SourceNode_Id" integer, "TargetNode_Id" integer, "Message_Bytes" bytea,
    "ResponseTo_NodeMessage_Id" integer, "ResponseExpected_Indicator" boolean, "SentViaPostgreSQL_NodeId" text, INOUT "NodeMessage_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
DECLARE
    target integer := coalesce("NodeMessages_CreateMessage"."TargetNode_Id",
        (SELECT N."ClusterNode_Id" FROM "ClusterNodes2" N WHERE N."NodeType_Code" = 'S' ORDER BY N."Primary_Indicator" DESC, N."LastUpdated_Date" DESC LIMIT 1));
BEGIN
    INSERT INTO "NodeMessages" ("Created_Date", "Message_Bytes", "Processed_Indicator", "ResponseExpected_Indicator", "ResponseTo_NodeMessage_Id", "Source_ClusterNode_Id", "Target_ClusterNode_Id")
    VALUES (now(), "NodeMessages_CreateMessage"."Message_Bytes", false, coalesce("NodeMessages_CreateMessage"."ResponseExpected_Indicator", false),
            "NodeMessages_CreateMessage"."ResponseTo_NodeMessage_Id", "NodeMessages_CreateMessage"."SourceNode_Id", target)
    RETURNING "NodeMessages"."NodeMessage_Id" INTO "NodeMessages_CreateMessage"."NodeMessage_Id";
    PERFORM pg_notify('node_message_added', target::text);
END
$$;

-- One message (Message_Bytes) from ListenNode_Id to every other node, of Node_Type when given; the
-- messages made come back, and every queue is woken.
CREATE OR REPLACE FUNCTION "NodeMessages_BroadcastMessage"("ListenNode_Id" integer, "Message_Bytes" bytea, "ResponseExpected_Indicator" boolean, "Node_Type" text)
RETURNS SETOF "NodeMessages"
LANGUAGE plpgsql
AS $$
BEGIN
    RETURN QUERY
    INSERT INTO "NodeMessages" ("Created_Date", "Message_Bytes", "Processed_Indicator", "ResponseExpected_Indicator", "Source_ClusterNode_Id", "Target_ClusterNode_Id")
    SELECT now(), "NodeMessages_BroadcastMessage"."Message_Bytes", false, coalesce("NodeMessages_BroadcastMessage"."ResponseExpected_Indicator", false),
           "NodeMessages_BroadcastMessage"."ListenNode_Id", N."ClusterNode_Id"
      FROM "ClusterNodes2" N
     WHERE N."ClusterNode_Id" <> "NodeMessages_BroadcastMessage"."ListenNode_Id"
       AND ("NodeMessages_BroadcastMessage"."Node_Type" IS NULL OR N."NodeType_Code" = "NodeMessages_BroadcastMessage"."Node_Type")
    RETURNING *;
    PERFORM pg_notify('node_message_added', 'all');
END
$$;

-- The node's messages not yet taken, each taken once.
CREATE OR REPLACE FUNCTION "NodeMessages_GetMessagesForNode"("ListenNode_Id" integer)
RETURNS SETOF "NodeMessages"
LANGUAGE sql
AS $$
    UPDATE "NodeMessages" M
       SET "Processed_Indicator" = true
     WHERE M."Target_ClusterNode_Id" = "NodeMessages_GetMessagesForNode"."ListenNode_Id"
       AND NOT M."Processed_Indicator"
    RETURNING *;
$$;
