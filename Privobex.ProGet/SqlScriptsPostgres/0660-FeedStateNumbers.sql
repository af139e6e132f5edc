-- A feed's state number (Feeds.FeedState_Number, null until then and read as 0) advances with
-- every version added to the feed, replaced, (un)listed or deleted from it, so that what is built
-- from the feed's versions (the Debian feeds' Release files, npm metadata's _rev, replication's
-- feed state) is built again. An update advances it when it sets the version's listing, approval,
-- deprecation, manifest or file (FeedPackageVersions_CreateOrUpdatePackageVersion sets them all); a
-- download, which sets only its count and date, leaves the number as it is.

CREATE OR REPLACE FUNCTION "FeedPackageVersions_AdvanceFeedState"()
RETURNS trigger
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Feeds" F
       SET "FeedState_Number" = coalesce(F."FeedState_Number", 0) + 1
     WHERE F."Feed_Id" = coalesce(NEW."Feed_Id", OLD."Feed_Id");
    RETURN NULL;
END
$$;

CREATE OR REPLACE TRIGGER "FeedPackageVersions_AdvanceFeedState"
AFTER INSERT OR DELETE OR UPDATE OF "Allow_Indicator", "Deprecated_Indicator", "Listed_Indicator", "Manifest_Bytes", "Package_Size", "Hash_SHA256_Bytes"
ON "FeedPackageVersions"
FOR EACH ROW EXECUTE FUNCTION "FeedPackageVersions_AdvanceFeedState"();
