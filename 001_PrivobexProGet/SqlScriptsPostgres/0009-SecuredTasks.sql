-- The secured tasks (Tasks), one row per value of the ProGetSecuredTask enum
-- (001 src/Privobex/Security/ProGetSecuredTask.cs), Task_Id being the enum value; the feed tasks
-- (1-9 and 28) can be granted for one feed or feed group. `proget resetadminpassword` gives all of
-- them to the Administer role.

INSERT INTO "Tasks" ("Feed_Scopeable_Indicator", "Task_Id", "Task_Name")
VALUES
    (true, 1, 'Feeds_ViewFeed'),
    (true, 2, 'Feeds_DownloadPackage'),
    (true, 3, 'Feeds_DeletePackage'),
    (true, 4, 'Feeds_AddPackage'),
    (true, 5, 'Feeds_Pull'),
    (true, 6, 'UnlistPackages'),
    (true, 7, 'Feeds_ManageFeed'),
    (true, 8, 'RepackagePackages'),
    (true, 9, 'Feeds_OverwritePackage'),
    (false, 10, 'Feeds_Admin'),
    (false, 11, 'ManageConnectors'),
    (false, 12, 'Admin_ConfigureProGet'),
    (false, 13, 'ManageSecurity'),
    (false, 14, 'ManageCredentials'),
    (false, 15, 'ManageReplication'),
    (false, 16, 'ViewProjects'),
    (false, 17, 'ManageProjects'),
    (false, 18, 'ManageLicenses'),
    (false, 19, 'ManagePolicies'),
    (false, 20, 'ViewVulnerabilities'),
    (false, 21, 'VulnerabilityAssess'),
    (true, 28, 'PromotePackage')
ON CONFLICT ON CONSTRAINT "PK__Tasks"
DO UPDATE SET "Task_Name" = EXCLUDED."Task_Name",
              "Feed_Scopeable_Indicator" = EXCLUDED."Feed_Scopeable_Indicator";
