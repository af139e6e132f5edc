-- Notifiers: the list NotifierMan reads when a package is added, deleted or promoted.

-- Every notifier, with its feed and its last dispatch.
CREATE OR REPLACE FUNCTION "Notifiers_GetNotifiers"()
RETURNS TABLE ("Active_Indicator" boolean, "CreatedBy_User_Name" text, "CreatedOn_Date" timestamptz, "Feed_Id" integer, "Feed_Name" text,
    "FeedType_Name" text, "Last_Details_Bytes" bytea, "Last_Dispatch_Date" timestamptz, "Last_Dispatch_Id" integer, "Last_Result_Code" text,
    "ModifiedBy_User_Name" text, "ModifiedOn_Date" timestamptz, "Notifier_Configuration" text, "Notifier_Id" integer)
LANGUAGE sql
AS $$
    SELECT N."Active_Indicator", N."CreatedBy_User_Name", N."CreatedOn_Date", N."Feed_Id", F."Feed_Name",
           F."FeedType_Name", D."Details_Bytes", D."Dispatch_Date", D."NotifierDispatch_Id", D."Result_Code",
           N."ModifiedBy_User_Name", N."ModifiedOn_Date", N."Notifier_Configuration", N."Notifier_Id"
      FROM "Notifiers" N
           LEFT JOIN "Feeds" F
                  ON F."Feed_Id" = N."Feed_Id"
           LEFT JOIN LATERAL (SELECT ND.*
                                FROM "NotifierDispatches" ND
                               WHERE ND."Notifier_Id" = N."Notifier_Id"
                               ORDER BY ND."NotifierDispatch_Id" DESC
                               LIMIT 1) D ON true
     ORDER BY N."Notifier_Id";
$$;
