-- Notifiers, which every package added, deleted or downloaded through a feed is dispatched to
-- (NotifierMan reads the list once and caches it): each with its feed and its last dispatch.

CREATE OR REPLACE VIEW "Notifiers_Extended" AS
SELECT N."Active_Indicator",
       N."CreatedBy_User_Name",
       N."CreatedOn_Date",
       N."Feed_Id",
       F."Feed_Name",
       F."FeedType_Name",
       D."Details_Bytes" AS "Last_Details_Bytes",
       D."Dispatch_Date" AS "Last_Dispatch_Date",
       D."NotifierDispatch_Id" AS "Last_Dispatch_Id",
       D."Result_Code" AS "Last_Result_Code",
       N."ModifiedBy_User_Name",
       N."ModifiedOn_Date",
       N."Notifier_Configuration",
       N."Notifier_Id"
  FROM "Notifiers" N
       LEFT JOIN "Feeds" F
              ON F."Feed_Id" = N."Feed_Id"
       LEFT JOIN LATERAL (SELECT *
                            FROM "NotifierDispatches" ND
                           WHERE ND."Notifier_Id" = N."Notifier_Id"
                           ORDER BY ND."NotifierDispatch_Id" DESC
                           LIMIT 1) D ON true;

CREATE OR REPLACE FUNCTION "Notifiers_GetNotifiers"()
RETURNS SETOF "Notifiers_Extended"
LANGUAGE sql
AS $$
    SELECT * FROM "Notifiers_Extended" ORDER BY "Notifier_Id";
$$;
