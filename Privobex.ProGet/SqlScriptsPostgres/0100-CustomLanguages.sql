-- Custom languages: the language pages create, edit, import and delete them; the dictionary is kept as XML.

CREATE OR REPLACE FUNCTION "CustomLanguages_GetLanguage"("CustomLanguage_Id" integer)
RETURNS SETOF "CustomLanguages"
LANGUAGE sql
AS $$
    SELECT CL.*
      FROM "CustomLanguages" CL
     WHERE CL."CustomLanguage_Id" = "CustomLanguages_GetLanguage"."CustomLanguage_Id";
$$;

-- Updates the language CustomLanguage_Id, or creates one when it is null; the id comes back in CustomLanguage_Id.
CREATE OR REPLACE PROCEDURE "CustomLanguages_CreateOrUpdateLanguage"("Culture_Name" text, "Language_Name" text, "Active_Indicator" boolean, "CustomLanguage_Xml" text, INOUT "CustomLanguage_Id" integer DEFAULT NULL)
LANGUAGE plpgsql
AS $$
BEGIN
    IF "CustomLanguages_CreateOrUpdateLanguage"."CustomLanguage_Id" IS NULL THEN
        INSERT INTO "CustomLanguages" ("Culture_Name", "Language_Name", "Active_Indicator", "CustomLanguage_Xml")
        VALUES ("CustomLanguages_CreateOrUpdateLanguage"."Culture_Name", "CustomLanguages_CreateOrUpdateLanguage"."Language_Name",
                "CustomLanguages_CreateOrUpdateLanguage"."Active_Indicator", "CustomLanguages_CreateOrUpdateLanguage"."CustomLanguage_Xml")
        RETURNING "CustomLanguages"."CustomLanguage_Id" INTO "CustomLanguages_CreateOrUpdateLanguage"."CustomLanguage_Id";
    ELSE
        UPDATE "CustomLanguages" CL
           SET "Culture_Name" = "CustomLanguages_CreateOrUpdateLanguage"."Culture_Name",
               "Language_Name" = "CustomLanguages_CreateOrUpdateLanguage"."Language_Name",
               "Active_Indicator" = "CustomLanguages_CreateOrUpdateLanguage"."Active_Indicator",
               "CustomLanguage_Xml" = "CustomLanguages_CreateOrUpdateLanguage"."CustomLanguage_Xml"
         WHERE CL."CustomLanguage_Id" = "CustomLanguages_CreateOrUpdateLanguage"."CustomLanguage_Id";
    END IF;
END
$$;

CREATE OR REPLACE PROCEDURE "CustomLanguages_DeleteLanguage"("CustomLanguage_Id" integer)
LANGUAGE sql
AS $$
    DELETE FROM "CustomLanguages" CL WHERE CL."CustomLanguage_Id" = "CustomLanguages_DeleteLanguage"."CustomLanguage_Id";
$$;
