-- As 0010 says: the schema version these scripts bring the database to. A database that ran 0010
-- and 0022 before they wrote this version gets it here, once.

CALL "Configuration_SetValue"('Diagnostics.DbVersion', '24.0.20.0');
