-- Credentials: the delete page of /administration/credentials.

CREATE OR REPLACE PROCEDURE "Credentials_DeleteCredential"("Credential_Id" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    DELETE FROM "Credentials" C WHERE C."Credential_Id" = "Credentials_DeleteCredential"."Credential_Id";
END
$$;
