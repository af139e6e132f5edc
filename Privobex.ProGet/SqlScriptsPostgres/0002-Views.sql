-- Result shapes of Data/Tables.cs that join several tables (the *_Extended row classes); the
-- procedures below return them as SETOF the view. Columns follow the row classes.

CREATE OR REPLACE VIEW "Privileges_Extended" AS
SELECT P."Feed_Id",
       F."Feed_Name",
       P."FeedGroup_Id",
       FG."FeedGroup_Name",
       P."Principal_Name",
       P."PrincipalType_Code",
       P."Privilege_Id",
       P."PrivilegeType_Code",
       P."Role_Id",
       R."Role_Name"
  FROM "Privileges" P
       INNER JOIN "Roles" R
               ON R."Role_Id" = P."Role_Id"
       LEFT JOIN "Feeds" F
              ON F."Feed_Id" = P."Feed_Id"
       LEFT JOIN "FeedGroups" FG
              ON FG."FeedGroup_Id" = P."FeedGroup_Id";

CREATE OR REPLACE VIEW "RoleTasks_Extended" AS
SELECT R."Role_Description",
       R."Role_Id",
       R."Role_Name",
       T."Task_Id",
       T."Task_Name"
  FROM "RoleTasks" RT
       INNER JOIN "Roles" R
               ON R."Role_Id" = RT."Role_Id"
       INNER JOIN "Tasks" T
               ON T."Task_Id" = RT."Task_Id";

CREATE OR REPLACE VIEW "ProGetLicensingViolations_Extended" AS
SELECT V."ConnectedFrom_IP",
       V."ConnectedFrom_UserAgent",
       V."ConnectedTo_Url",
       V."Connector_Id",
       C."Connector_Name",
       V."Feed_Id",
       F."Feed_Name",
       V."LastModified_Date",
       V."Violation_Count",
       V."Violation_Id"
  FROM "ProGetLicensingViolations" V
       INNER JOIN "Feeds" F
               ON F."Feed_Id" = V."Feed_Id"
       LEFT JOIN "Connectors" C
              ON C."Connector_Id" = V."Connector_Id";
