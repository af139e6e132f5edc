-- The secured tasks (Tasks), one row per value of the ProGetSecuredTask enum
-- (001 src/Privobex/Security/ProGetSecuredTask.cs), Task_Id being the enum value, named Heading_Name
-- as the task editor (roles/edit) groups them under their heading; the feed tasks
-- (1-9 and 28) can be granted for one feed or feed group. `proget resetadminpassword` gives all of
-- them to the Administer role.

INSERT INTO "Tasks" ("Feed_Scopeable_Indicator", "Task_Id", "Task_Name")
VALUES
    (true, 1, 'Feeds_ViewFeed'),
    (true, 2, 'Feeds_DownloadPackage'),
    (true, 3, 'Feeds_DeletePackage'),
    (true, 4, 'Feeds_AddPackage'),
    (true, 5, 'Feeds_Pull'),
    (true, 6, 'Feeds_UnlistPackages'),
    (true, 7, 'Feeds_ManageFeed'),
    (true, 8, 'Feeds_RepackagePackages'),
    (true, 9, 'Feeds_OverwritePackage'),
    (false, 10, 'Feeds_Admin'),
    (false, 11, 'Feeds_ManageConnectors'),
    (false, 12, 'Admin_ConfigureProGet'),
    (false, 13, 'Admin_ManageSecurity'),
    (false, 14, 'Admin_ManageCredentials'),
    (false, 15, 'Admin_ManageReplication'),
    (false, 16, 'Projects_ViewProjects'),
    (false, 17, 'Projects_ManageProjects'),
    (false, 18, 'Policies_ManageLicenses'),
    (false, 19, 'Policies_ManagePolicies'),
    (false, 20, 'Vulnerabilities_ViewVulnerabilities'),
    (false, 21, 'Vulnerabilities_AssessVulnerabilities'),
    (true, 28, 'Feeds_PromotePackage')
ON CONFLICT ON CONSTRAINT "PK__Tasks"
DO UPDATE SET "Task_Name" = EXCLUDED."Task_Name",
              "Feed_Scopeable_Indicator" = EXCLUDED."Feed_Scopeable_Indicator";
