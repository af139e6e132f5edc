-- Notifications shown to administrators (e.g. the one `proget upgradedb` posts after an upgrade).

CREATE OR REPLACE PROCEDURE "Notifications_AddNotification"("Subject_Text" text, "Body_Text" text)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "Notifications" ("Body_Text", "Created_Date", "Read_Indicator", "Subject_Text")
    VALUES (coalesce("Notifications_AddNotification"."Body_Text", ''), now(), false, "Notifications_AddNotification"."Subject_Text");
END
$$;

-- The newest first, at most Notification_Count of them (all when null); read ones only when
-- IncludeRead_Indicator is Y.
CREATE OR REPLACE FUNCTION "Notifications_GetNotifications"("Notification_Count" integer DEFAULT NULL, "IncludeRead_Indicator" boolean DEFAULT true)
RETURNS SETOF "Notifications"
LANGUAGE sql
AS $$
    SELECT *
      FROM "Notifications" N
     WHERE coalesce("Notifications_GetNotifications"."IncludeRead_Indicator", true)
        OR NOT N."Read_Indicator"
     ORDER BY N."Created_Date" DESC, N."Notification_Id" DESC
     LIMIT "Notifications_GetNotifications"."Notification_Count";
$$;

CREATE OR REPLACE FUNCTION "Notifications_GetNotification"("Notification_Id" integer)
RETURNS SETOF "Notifications"
LANGUAGE sql
AS $$
    SELECT * FROM "Notifications" N WHERE N."Notification_Id" = "Notifications_GetNotification"."Notification_Id";
$$;

CREATE OR REPLACE PROCEDURE "Notifications_SetReadIndicator"("Notification_Id" integer, "Read_Indicator" boolean)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Notifications" N
       SET "Read_Indicator" = coalesce("Notifications_SetReadIndicator"."Read_Indicator", false)
     WHERE N."Notification_Id" = "Notifications_SetReadIndicator"."Notification_Id";
END
$$;

CREATE OR REPLACE PROCEDURE "Notifications_DeleteNotification"("Notification_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "Notifications" N WHERE N."Notification_Id" = "Notifications_DeleteNotification"."Notification_Id";
END
$$;
