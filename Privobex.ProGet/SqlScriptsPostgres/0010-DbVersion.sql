-- The schema version these scripts bring the database to: the program's assembly version
-- (011 AssemblyVersion.cs). Program.GetCurrentVersion reads it, so `proget upgradedb` has nothing
-- to do once the scripts have run. A later set of scripts ends by raising it again.

CALL "Configuration_SetValue"('Diagnostics.DbVersion', '24.0.20.0');
