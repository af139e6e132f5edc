-- Licence definitions (/licenses pages, /api/licenses) and what the licence detection reads.

CREATE OR REPLACE VIEW "LicensePackageNameIds_Extended" AS
SELECT L."License_Id", N."Package_Name", N."Package_Name_Lower", N."PackageGroup_Name", N."PackageGroup_Name_Lower", N."PackageName_Id", N."PackageType_Name"
  FROM "LicensePackageNameIds" L
  JOIN "PackageNameIds" N ON N."PackageName_Id" = L."PackageName_Id";

CREATE OR REPLACE VIEW "LicensePackageVersionIds_Extended" AS
SELECT L."License_Id", N."Package_Name", N."Package_Name_Lower", V."Package_Version", N."PackageGroup_Name", N."PackageGroup_Name_Lower",
       N."PackageName_Id", N."PackageType_Name", V."PackageVersion_Id", V."Qualifier_Text"
  FROM "LicensePackageVersionIds" L
  JOIN "PackageVersionIds" V ON V."PackageVersion_Id" = L."PackageVersion_Id"
  JOIN "PackageNameIds" N ON N."PackageName_Id" = V."PackageName_Id";

-- Result sets in the order the C# wrapper reads them.
CREATE OR REPLACE FUNCTION "Licenses_GetAllLicenseData"()
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    licenses refcursor := 'Licenses';
    spdx refcursor := 'LicenseSpdxIds';
    urls refcursor := 'LicenseUrls';
    files refcursor := 'LicenseFiles';
    names refcursor := 'LicensePackageNameIds_Extended';
    versions refcursor := 'LicensePackageVersionIds_Extended';
BEGIN
    OPEN licenses FOR SELECT * FROM "Licenses" L ORDER BY L."External_Id";
    RETURN NEXT licenses;
    OPEN spdx FOR SELECT * FROM "LicenseSpdxIds";
    RETURN NEXT spdx;
    OPEN urls FOR SELECT * FROM "LicenseUrls";
    RETURN NEXT urls;
    OPEN files FOR SELECT * FROM "LicenseFiles";
    RETURN NEXT files;
    OPEN names FOR SELECT * FROM "LicensePackageNameIds_Extended";
    RETURN NEXT names;
    OPEN versions FOR SELECT * FROM "LicensePackageVersionIds_Extended";
    RETURN NEXT versions;
END
$$;
