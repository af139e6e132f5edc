using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static int? Licenses_CreateLicense(string TxtNewLicense_Id, string TxtNewLicenseTitle, string Value2 = null, int? License_Id = null)
        => Context.Default.Licenses_CreateLicense(TxtNewLicense_Id, TxtNewLicenseTitle, Value2, License_Id);

    public static Task<int?> Licenses_CreateLicenseAsync(string TxtNewLicense_Id, string TxtNewLicenseTitle, string Value2 = null, int? License_Id = null)
        => Context.Default.Licenses_CreateLicenseAsync(TxtNewLicense_Id, TxtNewLicenseTitle, Value2, License_Id);

    public static void Licenses_CreateLicenseFile(int? licenseId, byte[] fileHash, string Value2 = null, byte[] FileContents = null, string descriptionText = null, byte[] binaryInfo = null)
        => Context.Default.Licenses_CreateLicenseFile(licenseId, fileHash, Value2, FileContents, descriptionText, binaryInfo);

    public static Task Licenses_CreateLicenseFileAsync(int? licenseId, byte[] fileHash, string Value2 = null, byte[] FileContents = null, string descriptionText = null, byte[] binaryInfo = null)
        => Context.Default.Licenses_CreateLicenseFileAsync(licenseId, fileHash, Value2, FileContents, descriptionText, binaryInfo);

    public static void Licenses_DeleteLicense(int? License_Id)
        => Context.Default.Licenses_DeleteLicense(License_Id);

    public static Task Licenses_DeleteLicenseAsync(int? License_Id)
        => Context.Default.Licenses_DeleteLicenseAsync(License_Id);

    public static void Licenses_DeleteLicenseFile(byte[] License_Hash)
        => Context.Default.Licenses_DeleteLicenseFile(License_Hash);

    public static Task Licenses_DeleteLicenseFileAsync(byte[] License_Hash)
        => Context.Default.Licenses_DeleteLicenseFileAsync(License_Hash);

    public static IList<Tables.ProjectBuildPackages_Extended> Licenses_GetBuildsByLicense(int? License_Id, int? Count)
        => Context.Default.Licenses_GetBuildsByLicense(License_Id, Count).ToList();

    public static Task<IList<Tables.ProjectBuildPackages_Extended>> Licenses_GetBuildsByLicenseAsync(int? License_Id, int? Count)
        => Context.Default.Licenses_GetBuildsByLicenseAsync(License_Id, Count);

    public static Tables.Licenses Licenses_GetLicense(int? Input_Id, string Code)
        => Context.Default.Licenses_GetLicense(Input_Id, Code);

    public static Task<Tables.Licenses> Licenses_GetLicenseAsync(int? Input_Id, string Code)
        => Context.Default.Licenses_GetLicenseAsync(Input_Id, Code);

    public static IList<Tables.Licenses_Usage> Licenses_GetLicensesUsage()
        => Context.Default.Licenses_GetLicensesUsage().ToList();

    public static Task<IList<Tables.Licenses_Usage>> Licenses_GetLicensesUsageAsync()
        => Context.Default.Licenses_GetLicensesUsageAsync();

    public static IList<Tables.DockerImages_Slim> Licenses_GetPackageVersionsByLicense(int? License_Id, int? Count)
        => Context.Default.Licenses_GetPackageVersionsByLicense(License_Id, Count).ToList();

    public static Task<IList<Tables.DockerImages_Slim>> Licenses_GetPackageVersionsByLicenseAsync(int? License_Id, int? Count)
        => Context.Default.Licenses_GetPackageVersionsByLicenseAsync(License_Id, Count);

    public static void Licenses_ImportLicense(string License_Id, string License_Name, string Value2, System.Collections.IEnumerable Value3 = null)
        => Context.Default.Licenses_ImportLicense(License_Id, License_Name, Value2, Value3);

    public static Task Licenses_ImportLicenseAsync(string License_Id, string License_Name, string Value2, System.Collections.IEnumerable Value3 = null)
        => Context.Default.Licenses_ImportLicenseAsync(License_Id, License_Name, Value2, Value3);

    public static void Licenses_UpdateLicenseData(int? License_Id, string App_PackageVersion_Ids = null, string TxtTitle = null, string Value3 = null, string NameIdList = null, string SpdxIdList = null, string Value6 = null, string SPDX_Ids = null, string License_Urls = null)
        => Context.Default.Licenses_UpdateLicenseData(License_Id, App_PackageVersion_Ids, TxtTitle, Value3, NameIdList, SpdxIdList, Value6, SPDX_Ids, License_Urls);

    public static Task Licenses_UpdateLicenseDataAsync(int? License_Id, string App_PackageVersion_Ids = null, string TxtTitle = null, string Value3 = null, string NameIdList = null, string SpdxIdList = null, string Value6 = null, string SPDX_Ids = null, string License_Urls = null)
        => Context.Default.Licenses_UpdateLicenseDataAsync(License_Id, App_PackageVersion_Ids, TxtTitle, Value3, NameIdList, SpdxIdList, Value6, SPDX_Ids, License_Urls);

    partial class Context
    {
        public int? Licenses_CreateLicense(string TxtNewLicense_Id, string TxtNewLicenseTitle, string Value2 = null, int? License_Id = null)
        {
            return this.ExecuteScalar<int?>("Licenses_CreateLicense", ArgFactory.Licenses_CreateLicense(TxtNewLicense_Id, TxtNewLicenseTitle, Value2, License_Id), 3);
        }
        public Task<int?> Licenses_CreateLicenseAsync(string TxtNewLicense_Id, string TxtNewLicenseTitle, string Value2 = null, int? License_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("Licenses_CreateLicense", ArgFactory.Licenses_CreateLicense(TxtNewLicense_Id, TxtNewLicenseTitle, Value2, License_Id), 3);
        }
        public void Licenses_CreateLicenseFile(int? licenseId, byte[] fileHash, string Value2 = null, byte[] FileContents = null, string descriptionText = null, byte[] binaryInfo = null)
        {
            this.ExecuteNonQuery("Licenses_CreateLicenseFile", ArgFactory.Licenses_CreateLicenseFile(licenseId, fileHash, Value2, FileContents, descriptionText, binaryInfo));
        }
        public Task Licenses_CreateLicenseFileAsync(int? licenseId, byte[] fileHash, string Value2 = null, byte[] FileContents = null, string descriptionText = null, byte[] binaryInfo = null)
        {
            return this.ExecuteNonQueryAsync("Licenses_CreateLicenseFile", ArgFactory.Licenses_CreateLicenseFile(licenseId, fileHash, Value2, FileContents, descriptionText, binaryInfo));
        }
        public void Licenses_DeleteLicense(int? License_Id)
        {
            this.ExecuteNonQuery("Licenses_DeleteLicense", ArgFactory.Licenses_DeleteLicense(License_Id));
        }
        public Task Licenses_DeleteLicenseAsync(int? License_Id)
        {
            return this.ExecuteNonQueryAsync("Licenses_DeleteLicense", ArgFactory.Licenses_DeleteLicense(License_Id));
        }
        public void Licenses_DeleteLicenseFile(byte[] License_Hash)
        {
            this.ExecuteNonQuery("Licenses_DeleteLicenseFile", ArgFactory.Licenses_DeleteLicenseFile(License_Hash));
        }
        public Task Licenses_DeleteLicenseFileAsync(byte[] License_Hash)
        {
            return this.ExecuteNonQueryAsync("Licenses_DeleteLicenseFile", ArgFactory.Licenses_DeleteLicenseFile(License_Hash));
        }
        public IEnumerable<Tables.ProjectBuildPackages_Extended> Licenses_GetBuildsByLicense(int? License_Id, int? Count)
        {
            return this.EnumerateTable<Tables.ProjectBuildPackages_Extended>("Licenses_GetBuildsByLicense", ArgFactory.Licenses_GetBuildsByLicense(License_Id, Count));
        }
        public Task<IList<Tables.ProjectBuildPackages_Extended>> Licenses_GetBuildsByLicenseAsync(int? License_Id, int? Count)
        {
            return this.ExecuteTableAsync<Tables.ProjectBuildPackages_Extended>("Licenses_GetBuildsByLicense", ArgFactory.Licenses_GetBuildsByLicense(License_Id, Count));
        }
        public Tables.Licenses Licenses_GetLicense(int? Input_Id, string Code)
        {
            return this.ExecuteRow<Tables.Licenses>("Licenses_GetLicense", ArgFactory.Licenses_GetLicense(Input_Id, Code));
        }
        public Task<Tables.Licenses> Licenses_GetLicenseAsync(int? Input_Id, string Code)
        {
            return this.ExecuteRowAsync<Tables.Licenses>("Licenses_GetLicense", ArgFactory.Licenses_GetLicense(Input_Id, Code));
        }
        public IEnumerable<Tables.Licenses_Usage> Licenses_GetLicensesUsage()
        {
            return this.EnumerateTable<Tables.Licenses_Usage>("Licenses_GetLicensesUsage", ArgFactory.Licenses_GetLicensesUsage());
        }
        public Task<IList<Tables.Licenses_Usage>> Licenses_GetLicensesUsageAsync()
        {
            return this.ExecuteTableAsync<Tables.Licenses_Usage>("Licenses_GetLicensesUsage", ArgFactory.Licenses_GetLicensesUsage());
        }
        public IEnumerable<Tables.DockerImages_Slim> Licenses_GetPackageVersionsByLicense(int? License_Id, int? Count)
        {
            return this.EnumerateTable<Tables.DockerImages_Slim>("Licenses_GetPackageVersionsByLicense", ArgFactory.Licenses_GetPackageVersionsByLicense(License_Id, Count));
        }
        public Task<IList<Tables.DockerImages_Slim>> Licenses_GetPackageVersionsByLicenseAsync(int? License_Id, int? Count)
        {
            return this.ExecuteTableAsync<Tables.DockerImages_Slim>("Licenses_GetPackageVersionsByLicense", ArgFactory.Licenses_GetPackageVersionsByLicense(License_Id, Count));
        }
        public void Licenses_ImportLicense(string License_Id, string License_Name, string Value2, System.Collections.IEnumerable Value3 = null)
        {
            this.ExecuteNonQuery("Licenses_ImportLicense", ArgFactory.Licenses_ImportLicense(License_Id, License_Name, Value2, Value3));
        }
        public Task Licenses_ImportLicenseAsync(string License_Id, string License_Name, string Value2, System.Collections.IEnumerable Value3 = null)
        {
            return this.ExecuteNonQueryAsync("Licenses_ImportLicense", ArgFactory.Licenses_ImportLicense(License_Id, License_Name, Value2, Value3));
        }
        public void Licenses_UpdateLicenseData(int? License_Id, string App_PackageVersion_Ids = null, string TxtTitle = null, string Value3 = null, string NameIdList = null, string SpdxIdList = null, string Value6 = null, string SPDX_Ids = null, string License_Urls = null)
        {
            this.ExecuteNonQuery("Licenses_UpdateLicenseData", ArgFactory.Licenses_UpdateLicenseData(License_Id, App_PackageVersion_Ids, TxtTitle, Value3, NameIdList, SpdxIdList, Value6, SPDX_Ids, License_Urls));
        }
        public Task Licenses_UpdateLicenseDataAsync(int? License_Id, string App_PackageVersion_Ids = null, string TxtTitle = null, string Value3 = null, string NameIdList = null, string SpdxIdList = null, string Value6 = null, string SPDX_Ids = null, string License_Urls = null)
        {
            return this.ExecuteNonQueryAsync("Licenses_UpdateLicenseData", ArgFactory.Licenses_UpdateLicenseData(License_Id, App_PackageVersion_Ids, TxtTitle, Value3, NameIdList, SpdxIdList, Value6, SPDX_Ids, License_Urls));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Licenses_CreateLicense(
                string TxtNewLicense_Id,
                string TxtNewLicenseTitle,
                string Value2 = null,
                int? License_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@TxtNewLicense_Id", DbType.String, -1, ParameterDirection.Input, TxtNewLicense_Id),
                    new GenericDbParameter("@TxtNewLicenseTitle", DbType.String, -1, ParameterDirection.Input, TxtNewLicenseTitle),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@License_Id", DbType.Int32, -1, ParameterDirection.InputOutput, License_Id),
                };
            }
            public static GenericDbParameter[] Licenses_CreateLicenseFile(
                int? License_Id,
                byte[] File_Hash,
                string Value2 = null,
                byte[] FileContents = null,
                string Description_Text = null,
                byte[] BinaryInfo = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@License_Id", DbType.Int32, -1, ParameterDirection.Input, License_Id),
                    new GenericDbParameter("@File_Hash", DbType.Binary, -1, ParameterDirection.Input, File_Hash),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@FileContents", DbType.Binary, -1, ParameterDirection.Input, FileContents),
                    new GenericDbParameter("@Description_Text", DbType.String, -1, ParameterDirection.Input, Description_Text),
                    new GenericDbParameter("@BinaryInfo", DbType.Binary, -1, ParameterDirection.Input, BinaryInfo),
                };
            }
            public static GenericDbParameter[] Licenses_DeleteLicense(
                int? License_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@License_Id", DbType.Int32, -1, ParameterDirection.Input, License_Id),
                };
            }
            public static GenericDbParameter[] Licenses_DeleteLicenseFile(
                byte[] License_Hash)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@License_Hash", DbType.Binary, -1, ParameterDirection.Input, License_Hash),
                };
            }
            public static GenericDbParameter[] Licenses_GetAllLicenseData()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Licenses_GetBuildsByLicense(
                int? License_Id,
                int? Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@License_Id", DbType.Int32, -1, ParameterDirection.Input, License_Id),
                    new GenericDbParameter("@Count", DbType.Int32, -1, ParameterDirection.Input, Count),
                };
            }
            public static GenericDbParameter[] Licenses_GetLicense(
                int? Input_Id,
                string Code)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Input_Id", DbType.Int32, -1, ParameterDirection.Input, Input_Id),
                    new GenericDbParameter("@Code", DbType.String, -1, ParameterDirection.Input, Code),
                };
            }
            public static GenericDbParameter[] Licenses_GetLicenses()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Licenses_GetLicensesUsage()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Licenses_GetPackageVersionsByLicense(
                int? License_Id,
                int? Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@License_Id", DbType.Int32, -1, ParameterDirection.Input, License_Id),
                    new GenericDbParameter("@Count", DbType.Int32, -1, ParameterDirection.Input, Count),
                };
            }
            public static GenericDbParameter[] Licenses_ImportLicense(
                string License_Id,
                string License_Name,
                string Value2,
                System.Collections.IEnumerable Value3 = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@License_Id", DbType.String, -1, ParameterDirection.Input, License_Id),
                    new GenericDbParameter("@License_Name", DbType.String, -1, ParameterDirection.Input, License_Name),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Value3", Value3),
                };
            }
            public static GenericDbParameter[] Licenses_UpdateLicenseData(
                int? License_Id,
                string App_PackageVersion_Ids = null,
                string TxtTitle = null,
                string Value3 = null,
                string NameIdList = null,
                string SpdxIdList = null,
                string Value6 = null,
                string SPDX_Ids = null,
                string License_Urls = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@License_Id", DbType.Int32, -1, ParameterDirection.Input, License_Id),
                    new GenericDbParameter("@App_PackageVersion_Ids", DbType.String, -1, ParameterDirection.Input, App_PackageVersion_Ids),
                    new GenericDbParameter("@TxtTitle", DbType.String, -1, ParameterDirection.Input, TxtTitle),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@NameIdList", DbType.String, -1, ParameterDirection.Input, NameIdList),
                    new GenericDbParameter("@SpdxIdList", DbType.String, -1, ParameterDirection.Input, SpdxIdList),
                    new GenericDbParameter("@Value6", DbType.String, -1, ParameterDirection.Input, Value6),
                    new GenericDbParameter("@SPDX_Ids", DbType.String, -1, ParameterDirection.Input, SPDX_Ids),
                    new GenericDbParameter("@License_Urls", DbType.String, -1, ParameterDirection.Input, License_Urls),
                };
            }
        }
    }
}
