-- The package events of the event log (/administration/event-log): the event types of
-- Domains.NotifierPackageEventTypes, described as the package event notifier names them, and the
-- occurrence that the package routines (0013, 0018) record.

INSERT INTO "EventTypes" ("Event_Code", "Event_Description")
VALUES ('PKGADD', 'Package Added'), ('PKGMDF', 'Package Overwritten'), ('PKGPMT', 'Package Promoted'), ('PKGDPL', 'Package Deployed'),
       ('PKGDEL', 'Package Deleted (from User or API)'), ('PKGPGD', 'Package Purged (using Retention Policy)'),
       ('PKGSTA', 'Package Status Changed (e.g. Unlisted, Deprecated)')
ON CONFLICT ON CONSTRAINT "PK__EventTypes" DO NOTHING;

-- An event of a feed's package version: the version's type, group, name, version and qualifier,
-- and for a status change the new status, are the attributes of Details_Xml, which the event's page
-- lists. A routine given no user records SYSTEM.
CREATE OR REPLACE PROCEDURE "EventOccurrences_RecordPackageEvent"("Event_Code" text, "Feed_Id" integer, "PackageVersion_Id" integer, "User_Name" text,
    "Listed_Indicator" boolean DEFAULT NULL, "Allow_Indicator" boolean DEFAULT NULL, "Deprecated_Indicator" boolean DEFAULT NULL, "DeprecationReason_Text" text DEFAULT NULL)
LANGUAGE sql
AS $$
    INSERT INTO "EventOccurrences" ("Details_Xml", "Event_Code", "Feed_Id", "Occurrence_Date", "PackageVersion_Id", "User_Name")
    SELECT xmlelement(name "Details", xmlattributes(N."PackageType_Name" AS "Type", N."PackageGroup_Name" AS "Group", N."Package_Name" AS "Name", V."Package_Version" AS "Version",
                                                    V."Qualifier_Text" AS "Qualifier", "EventOccurrences_RecordPackageEvent"."Listed_Indicator" AS "Listed",
                                                    "EventOccurrences_RecordPackageEvent"."Allow_Indicator" AS "Allowed",
                                                    "EventOccurrences_RecordPackageEvent"."Deprecated_Indicator" AS "Deprecated",
                                                    "EventOccurrences_RecordPackageEvent"."DeprecationReason_Text" AS "DeprecationReason"))::text,
           "EventOccurrences_RecordPackageEvent"."Event_Code", "EventOccurrences_RecordPackageEvent"."Feed_Id", now(),
           V."PackageVersion_Id", coalesce("EventOccurrences_RecordPackageEvent"."User_Name", 'SYSTEM')
      FROM "PackageVersionIds" V
           INNER JOIN "PackageNameIds" N
                   ON N."PackageName_Id" = V."PackageName_Id"
     WHERE V."PackageVersion_Id" = "EventOccurrences_RecordPackageEvent"."PackageVersion_Id";
$$;
