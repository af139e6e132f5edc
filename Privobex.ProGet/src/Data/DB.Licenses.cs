using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// The static members forward to Context.Default. Those returning lists call ToList on the sync
    /// enumeration, so callers get an IList like the async forms do.
    /// </summary>
    public static int? Licenses_CreateLicense(string TxtNewLicense_Id, string TxtNewLicenseTitle, string Value2 = null, int? License_Id = null)
        => Context.Default.Licenses_CreateLicense(TxtNewLicense_Id, TxtNewLicenseTitle, Value2, License_Id);

    public static Task<int?> Licenses_CreateLicenseAsync(string TxtNewLicense_Id, string TxtNewLicenseTitle, string Value2 = null, int? License_Id = null)
        => Context.Default.Licenses_CreateLicenseAsync(TxtNewLicense_Id, TxtNewLicenseTitle, Value2, License_Id);

    /// <summary>
    /// FileContents is a VarBinaryInput, while fileHash and binaryInfo are plain byte arrays; all
    /// three are sent as DbType.Binary.
    /// </summary>
    public static void Licenses_CreateLicenseFile(int? licenseId, byte[] fileHash, string Value2 = null, VarBinaryInput FileContents = default, string descriptionText = null, byte[] binaryInfo = null)
        => Context.Default.Licenses_CreateLicenseFile(licenseId, fileHash, Value2, FileContents, descriptionText, binaryInfo);

    public static Task Licenses_CreateLicenseFileAsync(int? licenseId, byte[] fileHash, string Value2 = null, VarBinaryInput FileContents = default, string descriptionText = null, byte[] binaryInfo = null)
        => Context.Default.Licenses_CreateLicenseFileAsync(licenseId, fileHash, Value2, FileContents, descriptionText, binaryInfo);

    public static void Licenses_DeleteLicense(int? License_Id)
        => Context.Default.Licenses_DeleteLicense(License_Id);

    public static Task Licenses_DeleteLicenseAsync(int? License_Id)
        => Context.Default.Licenses_DeleteLicenseAsync(License_Id);

    /// <summary>
    /// License files are deleted by hash, not by license id.
    /// </summary>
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

    public static IList<Tables.FeedPackageVersions_Extended> Licenses_GetPackageVersionsByLicense(int? License_Id, int? Count)
        => Context.Default.Licenses_GetPackageVersionsByLicense(License_Id, Count).ToList();

    public static Task<IList<Tables.FeedPackageVersions_Extended>> Licenses_GetPackageVersionsByLicenseAsync(int? License_Id, int? Count)
        => Context.Default.Licenses_GetPackageVersionsByLicenseAsync(License_Id, Count);

    /// <summary>
    /// The entry type is generic only to check it against IImportLicenseFileEntry. ArgFactory
    /// receives it as a non-generic IEnumerable.
    /// </summary>
    public static void Licenses_ImportLicense<TImportLicenseFileEntry>(string License_Id, string License_Name, string License_Urls, IEnumerable<TImportLicenseFileEntry> LicenseFiles_Table) where TImportLicenseFileEntry : TableTypes.IImportLicenseFileEntry
        => Context.Default.Licenses_ImportLicense(License_Id, License_Name, License_Urls, LicenseFiles_Table);

    public static Task Licenses_ImportLicenseAsync<TImportLicenseFileEntry>(string License_Id, string License_Name, string License_Urls, IEnumerable<TImportLicenseFileEntry> LicenseFiles_Table) where TImportLicenseFileEntry : TableTypes.IImportLicenseFileEntry
        => Context.Default.Licenses_ImportLicenseAsync(License_Id, License_Name, License_Urls, LicenseFiles_Table);

    public static void Licenses_UpdateLicenseData(int? License_Id, string External_Id = null, string Title_Text = null, string PackageVersionIds_Csv = null, string PackageNameIds_Csv = null, string SpdxIds_Csv = null, string LicenseUrls_Csv = null)
        => Context.Default.Licenses_UpdateLicenseData(License_Id, External_Id, Title_Text, PackageVersionIds_Csv, PackageNameIds_Csv, SpdxIds_Csv, LicenseUrls_Csv);

    public static Task Licenses_UpdateLicenseDataAsync(int? License_Id, string External_Id = null, string Title_Text = null, string PackageVersionIds_Csv = null, string PackageNameIds_Csv = null, string SpdxIds_Csv = null, string LicenseUrls_Csv = null)
        => Context.Default.Licenses_UpdateLicenseDataAsync(License_Id, External_Id, Title_Text, PackageVersionIds_Csv, PackageNameIds_Csv, SpdxIds_Csv, LicenseUrls_Csv);

    /// <summary>
    /// Only a synchronous form is exposed here. It blocks while all six result sets are read.
    /// </summary>
    public static Outputs.Licenses_GetAllLicenseData Licenses_GetAllLicenseData()
        => Context.Default.Licenses_GetAllLicenseData();

    public static Outputs.Licenses_GetLicenses Licenses_GetLicenses()
        => Context.Default.Licenses_GetLicenses();

    public static Task<Outputs.Licenses_GetLicenses> Licenses_GetLicensesAsync()
        => Context.Default.Licenses_GetLicensesAsync();

    partial class Context
    {
        /// <summary>
        /// Reads the six result sets in the order of <see cref="Outputs.Licenses_GetAllLicenseData"/>'s lists.
        /// </summary>
        public Outputs.Licenses_GetAllLicenseData Licenses_GetAllLicenseData()
        {
            var args = ArgFactory.Licenses_GetAllLicenseData();
            // MultipleResults keeps the reader open. The using disposes it after CopyOutputValues,
            // at method exit.
            using var results = this.Execute("Licenses_GetAllLicenseData", args, DatabaseCommandReturnType.MultipleResults);
            // Initializer order is read order. These six lines must follow the order of the
            // procedure's result sets, since each read moves on to the next set.
            var outputs = new Outputs.Licenses_GetAllLicenseData
            {
                Licenses = ReadAndAdvance<Tables.Licenses>(results),
                LicenseSpdxIds = ReadAndAdvance<Tables.LicenseSpdxIds>(results),
                LicenseUrls = ReadAndAdvance<Tables.LicenseUrls>(results),
                LicenseFiles = ReadAndAdvance<Tables.LicenseFiles>(results),
                LicensePackageNameIds_Extended = ReadAndAdvance<Tables.LicensePackageNameIds_Extended>(results),
                LicensePackageVersionIds_Extended = ReadAndAdvance<Tables.LicensePackageVersionIds_Extended>(results)
            };
            // Comes after every read, because output values are only filled once the results are
            // consumed. The argument array is empty here.
            results.CopyOutputValues(args);
            return outputs;
        }

        /// <summary>
        /// Reads two result sets: the licenses, then their URLs.
        /// </summary>
        public Outputs.Licenses_GetLicenses Licenses_GetLicenses()
        {
            var args = ArgFactory.Licenses_GetLicenses();
            using var results = this.Execute("Licenses_GetLicenses", args, DatabaseCommandReturnType.MultipleResults);
            // Licenses_Extended is read before LicenseUrls; the procedure returns its sets in that
            // order.
            var outputs = new Outputs.Licenses_GetLicenses
            {
                Licenses_Extended = ReadAndAdvance<Tables.Licenses_Extended>(results),
                LicenseUrls = ReadAndAdvance<Tables.LicenseUrls>(results)
            };
            results.CopyOutputValues(args);
            return outputs;
        }

        /// <summary>
        /// Async twin of Licenses_GetLicenses. The two read orders must stay identical.
        /// </summary>
        public async Task<Outputs.Licenses_GetLicenses> Licenses_GetLicensesAsync()
        {
            var args = ArgFactory.Licenses_GetLicenses();
            using var results = await this.ExecuteAsync("Licenses_GetLicenses", args, DatabaseCommandReturnType.MultipleResults).ConfigureAwait(false);
            // Same order as the sync form: licenses first, then URLs.
            var outputs = new Outputs.Licenses_GetLicenses
            {
                Licenses_Extended = await ReadAndAdvanceAsync<Tables.Licenses_Extended>(results).ConfigureAwait(false),
                LicenseUrls = await ReadAndAdvanceAsync<Tables.LicenseUrls>(results).ConfigureAwait(false)
            };
            results.CopyOutputValues(args);
            return outputs;
        }
        public int? Licenses_CreateLicense(string TxtNewLicense_Id, string TxtNewLicenseTitle, string Value2 = null, int? License_Id = null)
        {
            // The 3 matches the zero-based position of @License_Id in the array that
            // ArgFactory.Licenses_CreateLicense builds: TxtNewLicense_Id 0, TxtNewLicenseTitle 1,
            // Value2 2, License_Id 3. Keep the two in step if that array is reordered.
            return this.ExecuteScalar<int?>("Licenses_CreateLicense", ArgFactory.Licenses_CreateLicense(TxtNewLicense_Id, TxtNewLicenseTitle, Value2, License_Id), 3);
        }
        public Task<int?> Licenses_CreateLicenseAsync(string TxtNewLicense_Id, string TxtNewLicenseTitle, string Value2 = null, int? License_Id = null)
        {
            // Uses the same index 3 as the sync form, for the same reason.
            return this.ExecuteScalarAsync<int?>("Licenses_CreateLicense", ArgFactory.Licenses_CreateLicense(TxtNewLicense_Id, TxtNewLicenseTitle, Value2, License_Id), 3);
        }
        /// <summary>
        /// Parameter names here differ in case from ArgFactory (licenseId becomes License_Id,
        /// fileHash becomes File_Hash). Binding is positional, so the order must stay aligned.
        /// </summary>
        public void Licenses_CreateLicenseFile(int? licenseId, byte[] fileHash, string Value2 = null, VarBinaryInput FileContents = default, string descriptionText = null, byte[] binaryInfo = null)
        {
            this.ExecuteNonQuery("Licenses_CreateLicenseFile", ArgFactory.Licenses_CreateLicenseFile(licenseId, fileHash, Value2, FileContents, descriptionText, binaryInfo));
        }
        public Task Licenses_CreateLicenseFileAsync(int? licenseId, byte[] fileHash, string Value2 = null, VarBinaryInput FileContents = default, string descriptionText = null, byte[] binaryInfo = null)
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
        /// <summary>
        /// The sync form returns EnumerateTable's sequence; the static wrapper turns it into a
        /// list. The async form builds the list itself. Count is passed through unchanged, null
        /// included.
        /// </summary>
        public IEnumerable<Tables.ProjectBuildPackages_Extended> Licenses_GetBuildsByLicense(int? License_Id, int? Count)
        {
            return this.EnumerateTable<Tables.ProjectBuildPackages_Extended>("Licenses_GetBuildsByLicense", ArgFactory.Licenses_GetBuildsByLicense(License_Id, Count));
        }
        public Task<IList<Tables.ProjectBuildPackages_Extended>> Licenses_GetBuildsByLicenseAsync(int? License_Id, int? Count)
        {
            return this.ExecuteTableAsync<Tables.ProjectBuildPackages_Extended>("Licenses_GetBuildsByLicense", ArgFactory.Licenses_GetBuildsByLicense(License_Id, Count));
        }
        /// <summary>
        /// Both Input_Id and Code are always sent, either one possibly null. Only a single row is
        /// read back.
        /// </summary>
        public Tables.Licenses Licenses_GetLicense(int? Input_Id, string Code)
        {
            return this.ExecuteRow<Tables.Licenses>("Licenses_GetLicense", ArgFactory.Licenses_GetLicense(Input_Id, Code));
        }
        public Task<Tables.Licenses> Licenses_GetLicenseAsync(int? Input_Id, string Code)
        {
            return this.ExecuteRowAsync<Tables.Licenses>("Licenses_GetLicense", ArgFactory.Licenses_GetLicense(Input_Id, Code));
        }
        /// <summary>
        /// Takes no arguments; it uses the shared empty array from ArgFactory.
        /// </summary>
        public IEnumerable<Tables.Licenses_Usage> Licenses_GetLicensesUsage()
        {
            return this.EnumerateTable<Tables.Licenses_Usage>("Licenses_GetLicensesUsage", ArgFactory.Licenses_GetLicensesUsage());
        }
        public Task<IList<Tables.Licenses_Usage>> Licenses_GetLicensesUsageAsync()
        {
            return this.ExecuteTableAsync<Tables.Licenses_Usage>("Licenses_GetLicensesUsage", ArgFactory.Licenses_GetLicensesUsage());
        }
        /// <summary>
        /// Mirrors Licenses_GetBuildsByLicense, with the same License_Id and Count arguments.
        /// </summary>
        public IEnumerable<Tables.FeedPackageVersions_Extended> Licenses_GetPackageVersionsByLicense(int? License_Id, int? Count)
        {
            return this.EnumerateTable<Tables.FeedPackageVersions_Extended>("Licenses_GetPackageVersionsByLicense", ArgFactory.Licenses_GetPackageVersionsByLicense(License_Id, Count));
        }
        public Task<IList<Tables.FeedPackageVersions_Extended>> Licenses_GetPackageVersionsByLicenseAsync(int? License_Id, int? Count)
        {
            return this.ExecuteTableAsync<Tables.FeedPackageVersions_Extended>("Licenses_GetPackageVersionsByLicense", ArgFactory.Licenses_GetPackageVersionsByLicense(License_Id, Count));
        }
        /// <summary>
        /// LicenseFiles_Table is passed as a whole sequence in one argument rather than as one call
        /// per file.
        /// </summary>
        public void Licenses_ImportLicense<TImportLicenseFileEntry>(string License_Id, string License_Name, string License_Urls, IEnumerable<TImportLicenseFileEntry> LicenseFiles_Table) where TImportLicenseFileEntry : TableTypes.IImportLicenseFileEntry
        {
            this.ExecuteNonQuery("Licenses_ImportLicense", ArgFactory.Licenses_ImportLicense(License_Id, License_Name, License_Urls, LicenseFiles_Table));
        }
        public Task Licenses_ImportLicenseAsync<TImportLicenseFileEntry>(string License_Id, string License_Name, string License_Urls, IEnumerable<TImportLicenseFileEntry> LicenseFiles_Table) where TImportLicenseFileEntry : TableTypes.IImportLicenseFileEntry
        {
            return this.ExecuteNonQueryAsync("Licenses_ImportLicense", ArgFactory.Licenses_ImportLicense(License_Id, License_Name, License_Urls, LicenseFiles_Table));
        }
        /// <summary>
        /// The four Csv arguments are single strings; splitting them into values is left to the
        /// procedure. Any argument left null is sent as null.
        /// </summary>
        public void Licenses_UpdateLicenseData(int? License_Id, string External_Id = null, string Title_Text = null, string PackageVersionIds_Csv = null, string PackageNameIds_Csv = null, string SpdxIds_Csv = null, string LicenseUrls_Csv = null)
        {
            this.ExecuteNonQuery("Licenses_UpdateLicenseData", ArgFactory.Licenses_UpdateLicenseData(License_Id, External_Id, Title_Text, PackageVersionIds_Csv, PackageNameIds_Csv, SpdxIds_Csv, LicenseUrls_Csv));
        }
        public Task Licenses_UpdateLicenseDataAsync(int? License_Id, string External_Id = null, string Title_Text = null, string PackageVersionIds_Csv = null, string PackageNameIds_Csv = null, string SpdxIds_Csv = null, string LicenseUrls_Csv = null)
        {
            return this.ExecuteNonQueryAsync("Licenses_UpdateLicenseData", ArgFactory.Licenses_UpdateLicenseData(License_Id, External_Id, Title_Text, PackageVersionIds_Csv, PackageNameIds_Csv, SpdxIds_Csv, LicenseUrls_Csv));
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
            /// <summary>
            /// Three binary inputs share DbType.Binary and size -1: the hash, the contents and
            /// BinaryInfo.
            /// </summary>
            public static GenericDbParameter[] Licenses_CreateLicenseFile(
                int? License_Id,
                byte[] File_Hash,
                string Value2 = null,
                VarBinaryInput FileContents = default,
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
            /// <summary>
            /// The hash goes in as Binary; the id-based delete is a separate procedure.
            /// </summary>
            public static GenericDbParameter[] Licenses_DeleteLicenseFile(
                byte[] License_Hash)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@License_Hash", DbType.Binary, -1, ParameterDirection.Input, License_Hash),
                };
            }
            /// <summary>
            /// Array.Empty returns one shared instance, so procedures without arguments allocate
            /// nothing here.
            /// </summary>
            public static GenericDbParameter[] Licenses_GetAllLicenseData()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            /// <summary>
            /// Both values are Int32 inputs; a null Count is sent as null.
            /// </summary>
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
            /// <summary>
            /// Builds both lookup keys, an Int32 id and a string code; neither is required to be
            /// non-null.
            /// </summary>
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
            /// <summary>
            /// The table argument uses the two-argument constructor, so no DbType, size or
            /// direction is set for it here. Any sequence is accepted, since the parameter type is
            /// the non-generic IEnumerable.
            /// </summary>
            public static GenericDbParameter[] Licenses_ImportLicense(
                string License_Id,
                string License_Name,
                string License_Urls,
                System.Collections.IEnumerable LicenseFiles_Table)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@License_Id", DbType.String, -1, ParameterDirection.Input, License_Id),
                    new GenericDbParameter("@License_Name", DbType.String, -1, ParameterDirection.Input, License_Name),
                    new GenericDbParameter("@License_Urls", DbType.String, -1, ParameterDirection.Input, License_Urls),
                    new GenericDbParameter("@LicenseFiles_Table", LicenseFiles_Table),
                };
            }
            /// <summary>
            /// Every list travels as one comma-separated string parameter. Only License_Id has no
            /// default.
            /// </summary>
            public static GenericDbParameter[] Licenses_UpdateLicenseData(
                int? License_Id,
                string External_Id = null,
                string Title_Text = null,
                string PackageVersionIds_Csv = null,
                string PackageNameIds_Csv = null,
                string SpdxIds_Csv = null,
                string LicenseUrls_Csv = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@License_Id", DbType.Int32, -1, ParameterDirection.Input, License_Id),
                    new GenericDbParameter("@External_Id", DbType.String, -1, ParameterDirection.Input, External_Id),
                    new GenericDbParameter("@Title_Text", DbType.String, -1, ParameterDirection.Input, Title_Text),
                    new GenericDbParameter("@PackageVersionIds_Csv", DbType.String, -1, ParameterDirection.Input, PackageVersionIds_Csv),
                    new GenericDbParameter("@PackageNameIds_Csv", DbType.String, -1, ParameterDirection.Input, PackageNameIds_Csv),
                    new GenericDbParameter("@SpdxIds_Csv", DbType.String, -1, ParameterDirection.Input, SpdxIds_Csv),
                    new GenericDbParameter("@LicenseUrls_Csv", DbType.String, -1, ParameterDirection.Input, LicenseUrls_Csv),
                };
            }
        }
    }
}
