-- Credentials: the secure credentials the administration pages list, create and edit
-- (/administration/credentials) and feed imports save.

CREATE OR REPLACE FUNCTION "Credentials_GetCredentials"()
RETURNS SETOF "Credentials"
LANGUAGE sql
AS $$
    SELECT C.*
      FROM "Credentials" C
     ORDER BY C."Credential_Name";
$$;

CREATE OR REPLACE FUNCTION "Credentials_GetCredential"("Credential_Id" integer)
RETURNS SETOF "Credentials"
LANGUAGE sql
AS $$
    SELECT C.*
      FROM "Credentials" C
     WHERE C."Credential_Id" = "Credentials_GetCredential"."Credential_Id";
$$;

-- With no Credential_Id a credential is created and its id comes back in Credential_Id; with one,
-- that credential gets the name and configuration given (a null type name keeps the stored one).
-- Value3 and Value4 are taken and not stored (no caller gives them).
CREATE OR REPLACE PROCEDURE "Credentials_CreateOrUpdateCredential"("Credential_Name" text, "ConfigurationType_Name" text, "Configuration_Xml" text,
    "Value3" text DEFAULT NULL, "Value4" text DEFAULT NULL, "Service_Type" text DEFAULT NULL, INOUT "Credential_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "Credentials_CreateOrUpdateCredential"."Credential_Id" IS NULL THEN
        INSERT INTO "Credentials" ("AllowFunctionAccess_Indicator", "Configuration_Xml", "Credential_Name", "CredentialType_Name")
        VALUES (false, "Credentials_CreateOrUpdateCredential"."Configuration_Xml", "Credentials_CreateOrUpdateCredential"."Credential_Name", "Credentials_CreateOrUpdateCredential"."ConfigurationType_Name")
        RETURNING "Credentials"."Credential_Id" INTO "Credentials_CreateOrUpdateCredential"."Credential_Id";
    ELSE
        UPDATE "Credentials" C
           SET "Credential_Name" = "Credentials_CreateOrUpdateCredential"."Credential_Name",
               "Configuration_Xml" = "Credentials_CreateOrUpdateCredential"."Configuration_Xml",
               "CredentialType_Name" = coalesce("Credentials_CreateOrUpdateCredential"."ConfigurationType_Name", C."CredentialType_Name")
         WHERE C."Credential_Id" = "Credentials_CreateOrUpdateCredential"."Credential_Id";
    END IF;
END
$$;
