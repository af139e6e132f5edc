using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// SymbolFiles is a non-generic IEnumerable handed to the two-argument GenericDbParameter
    /// constructor. No DbType, size or direction is set for it here. Length is a long and is sent
    /// as Int64.
    /// </summary>
    public static void NuGet_CreateOrUpdateSymbolPackage(int? Feed_Id, int? PackageVersion_Id, DateTime? NuGet_Date, long? Length, System.Collections.IEnumerable SymbolFiles)
        => Context.Default.NuGet_CreateOrUpdateSymbolPackage(Feed_Id, PackageVersion_Id, NuGet_Date, Length, SymbolFiles);

    public static Task NuGet_CreateOrUpdateSymbolPackageAsync(int? Feed_Id, int? PackageVersion_Id, DateTime? NuGet_Date, long? Length, System.Collections.IEnumerable SymbolFiles)
        => Context.Default.NuGet_CreateOrUpdateSymbolPackageAsync(Feed_Id, PackageVersion_Id, NuGet_Date, Length, SymbolFiles);

    /// <summary>
    /// The delete is keyed by feed, NuGet_Id and UniquePart, all sent exactly as given. Two strings
    /// sit next to each other here, so their order matters.
    /// </summary>
    public static void NuGet_DeleteSymbolPackage(int? Feed_Id, string NuGet_Id, string UniquePart)
        => Context.Default.NuGet_DeleteSymbolPackage(Feed_Id, NuGet_Id, UniquePart);

    public static Task NuGet_DeleteSymbolPackageAsync(int? Feed_Id, string NuGet_Id, string UniquePart)
        => Context.Default.NuGet_DeleteSymbolPackageAsync(Feed_Id, NuGet_Id, UniquePart);

    /// <summary>
    /// Value1 is a YNIndicator sent as AnsiStringFixedLength. ToList reads every row before
    /// returning.
    /// </summary>
    public static IList<Tables.Packages_FeedSync> NuGet_GetFeedSyncPackages(int? Feed_Id, YNIndicator? Value1)
        => Context.Default.NuGet_GetFeedSyncPackages(Feed_Id, Value1).ToList();

    public static Task<IList<Tables.Packages_FeedSync>> NuGet_GetFeedSyncPackagesAsync(int? Feed_Id, YNIndicator? Value1)
        => Context.Default.NuGet_GetFeedSyncPackagesAsync(Feed_Id, Value1);

    /// <summary>
    /// This differs from NuGet_GetLatestStablePackages only in the procedure name. Both send just
    /// Feed_Id and return the same row type.
    /// </summary>
    public static IList<Tables.NuGetFeedPackageVersions_Extended> NuGet_GetLatestPackages(int? Feed_Id)
        => Context.Default.NuGet_GetLatestPackages(Feed_Id).ToList();

    public static Task<IList<Tables.NuGetFeedPackageVersions_Extended>> NuGet_GetLatestPackagesAsync(int? Feed_Id)
        => Context.Default.NuGet_GetLatestPackagesAsync(Feed_Id);

    public static IList<Tables.NuGetFeedPackageVersions_Extended> NuGet_GetLatestStablePackages(int? Feed_Id)
        => Context.Default.NuGet_GetLatestStablePackages(Feed_Id).ToList();

    public static Task<IList<Tables.NuGetFeedPackageVersions_Extended>> NuGet_GetLatestStablePackagesAsync(int? Feed_Id)
        => Context.Default.NuGet_GetLatestStablePackagesAsync(Feed_Id);

    /// <summary>
    /// All four values are sent, with Symbol_Id as DbType.Binary and Symbol_Age as Int32. Which of
    /// them must match is decided by the stored procedure.
    /// </summary>
    public static IList<Tables.NuGetPackageSymbols23_Extended> NuGet_GetMatchingSymbols(int? Feed_Id, byte[] Symbol_Id, string SymbolFileName_Text, int? Symbol_Age)
        => Context.Default.NuGet_GetMatchingSymbols(Feed_Id, Symbol_Id, SymbolFileName_Text, Symbol_Age).ToList();

    public static Task<IList<Tables.NuGetPackageSymbols23_Extended>> NuGet_GetMatchingSymbolsAsync(int? Feed_Id, byte[] Symbol_Id, string SymbolFileName_Text, int? Symbol_Age)
        => Context.Default.NuGet_GetMatchingSymbolsAsync(Feed_Id, Symbol_Id, SymbolFileName_Text, Symbol_Age);

    /// <summary>
    /// Version_Text defaults to null, and the result is still a list rather than a single row.
    /// </summary>
    public static IList<Tables.NuGetFeedPackageVersions_Extended> NuGet_GetPackage(int? Feed_Id, string Package_Id, string Version_Text = null)
        => Context.Default.NuGet_GetPackage(Feed_Id, Package_Id, Version_Text).ToList();

    public static Task<IList<Tables.NuGetFeedPackageVersions_Extended>> NuGet_GetPackageAsync(int? Feed_Id, string Package_Id, string Version_Text = null)
        => Context.Default.NuGet_GetPackageAsync(Feed_Id, Package_Id, Version_Text);

    /// <summary>
    /// StartsWith_Text defaults to null and is sent as one DbType.String. Any prefix matching
    /// happens in the procedure, not in this code.
    /// </summary>
    public static IList<Tables.NuGetPackagesV2_PackageIds> NuGet_GetPackageIds(int? Feed_Id, string StartsWith_Text = null)
        => Context.Default.NuGet_GetPackageIds(Feed_Id, StartsWith_Text).ToList();

    public static Task<IList<Tables.NuGetPackagesV2_PackageIds>> NuGet_GetPackageIdsAsync(int? Feed_Id, string StartsWith_Text = null)
        => Context.Default.NuGet_GetPackageIdsAsync(Feed_Id, StartsWith_Text);

    public static IList<Tables.NuGetPackageSymbols23_Extended> NuGet_GetPackageSymbols(int? Feed_Id, int? PackageVersion_Id)
        => Context.Default.NuGet_GetPackageSymbols(Feed_Id, PackageVersion_Id).ToList();

    public static Task<IList<Tables.NuGetPackageSymbols23_Extended>> NuGet_GetPackageSymbolsAsync(int? Feed_Id, int? PackageVersion_Id)
        => Context.Default.NuGet_GetPackageSymbolsAsync(Feed_Id, PackageVersion_Id);

    /// <summary>
    /// PackageIds_Psv goes to the procedure as a single DbType.String. This code does not split it
    /// or check its format.
    /// </summary>
    public static IList<Tables.NuGetFeedPackageVersions_Extended> NuGet_GetPackages(int? Feed_Id, string PackageIds_Psv = null)
        => Context.Default.NuGet_GetPackages(Feed_Id, PackageIds_Psv).ToList();

    public static Task<IList<Tables.NuGetFeedPackageVersions_Extended>> NuGet_GetPackagesAsync(int? Feed_Id, string PackageIds_Psv = null)
        => Context.Default.NuGet_GetPackagesAsync(Feed_Id, PackageIds_Psv);

    /// <summary>
    /// This returns one row, not a list, even though its arguments match NuGet_GetPackage. Callers
    /// must handle a missing row according to what ExecuteRow returns.
    /// </summary>
    public static Tables.NuGetSymbolPackageVersions23_Extended NuGet_GetSymbolPackage(int? Feed_Id, string Package_Id, string Version_Text)
        => Context.Default.NuGet_GetSymbolPackage(Feed_Id, Package_Id, Version_Text);

    public static Task<Tables.NuGetSymbolPackageVersions23_Extended> NuGet_GetSymbolPackageAsync(int? Feed_Id, string Package_Id, string Version_Text)
        => Context.Default.NuGet_GetSymbolPackageAsync(Feed_Id, Package_Id, Version_Text);

    public static IList<Tables.NuGetSymbolPackageVersions23_Extended> NuGet_GetSymbolPackageVersions(int? Feed_Id)
        => Context.Default.NuGet_GetSymbolPackageVersions(Feed_Id).ToList();

    public static Task<IList<Tables.NuGetSymbolPackageVersions23_Extended>> NuGet_GetSymbolPackageVersionsAsync(int? Feed_Id)
        => Context.Default.NuGet_GetSymbolPackageVersionsAsync(Feed_Id);

    /// <summary>
    /// The generic constraint only fixes the element type of Symbols_Table to INuGetSymbolEntry.
    /// ArgFactory takes it as a plain IEnumerable, so that type check exists only at this layer.
    /// PackageName_Id defaults to null.
    /// </summary>
    public static int? NuGet_ImportPackageVersion<TNuGetSymbolEntry>(int? Feed_Id, string PackageType_Name, string PackageGroup_Name, string Package_Name, string Package_Version, string Qualifier_Text, DateTime? Published_Date, long? Package_Size, long? Download_Count, DateTime? LastDownloaded_Date, YNIndicator? Cached_Indicator, YNIndicator? Listed_Indicator, VarBinaryInput Manifest_Bytes, byte[] Hash_MD5_Bytes, byte[] Hash_SHA1_Bytes, byte[] Hash_SHA256_Bytes, byte[] Hash_SHA512_Bytes, YNIndicator? Symbols_Indicator, YNIndicator? Source_Indicator, string TargetFrameworks_Text, IEnumerable<TNuGetSymbolEntry> Symbols_Table, int? PackageName_Id = null) where TNuGetSymbolEntry : TableTypes.INuGetSymbolEntry
        => Context.Default.NuGet_ImportPackageVersion(Feed_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, Published_Date, Package_Size, Download_Count, LastDownloaded_Date, Cached_Indicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, Symbols_Indicator, Source_Indicator, TargetFrameworks_Text, Symbols_Table, PackageName_Id);

    /// <summary>
    /// The async form takes the same 22 arguments in the same order. Any new parameter must be
    /// added to both forms and to ArgFactory at the same position.
    /// </summary>
    public static Task<int?> NuGet_ImportPackageVersionAsync<TNuGetSymbolEntry>(int? Feed_Id, string PackageType_Name, string PackageGroup_Name, string Package_Name, string Package_Version, string Qualifier_Text, DateTime? Published_Date, long? Package_Size, long? Download_Count, DateTime? LastDownloaded_Date, YNIndicator? Cached_Indicator, YNIndicator? Listed_Indicator, VarBinaryInput Manifest_Bytes, byte[] Hash_MD5_Bytes, byte[] Hash_SHA1_Bytes, byte[] Hash_SHA256_Bytes, byte[] Hash_SHA512_Bytes, YNIndicator? Symbols_Indicator, YNIndicator? Source_Indicator, string TargetFrameworks_Text, IEnumerable<TNuGetSymbolEntry> Symbols_Table, int? PackageName_Id = null) where TNuGetSymbolEntry : TableTypes.INuGetSymbolEntry
        => Context.Default.NuGet_ImportPackageVersionAsync(Feed_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, Published_Date, Package_Size, Download_Count, LastDownloaded_Date, Cached_Indicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, Symbols_Indicator, Source_Indicator, TargetFrameworks_Text, Symbols_Table, PackageName_Id);

    partial class Context
    {
        /// <summary>
        /// This has no static DB wrapper. Value2 and Value3 are YNIndicator values, Value4 is a
        /// string, and SymbolFiles is handed on untyped.
        /// </summary>
        public void NuGet_CreateOrUpdatePackageVersion(int? Feed_Id, int? PackageVersion_Id, YNIndicator? Value2, YNIndicator? Value3, string Value4, System.Collections.IEnumerable SymbolFiles)
        {
            this.ExecuteNonQuery("NuGet_CreateOrUpdatePackageVersion", ArgFactory.NuGet_CreateOrUpdatePackageVersion(Feed_Id, PackageVersion_Id, Value2, Value3, Value4, SymbolFiles));
        }
        public Task NuGet_CreateOrUpdatePackageVersionAsync(int? Feed_Id, int? PackageVersion_Id, YNIndicator? Value2, YNIndicator? Value3, string Value4, System.Collections.IEnumerable SymbolFiles)
        {
            return this.ExecuteNonQueryAsync("NuGet_CreateOrUpdatePackageVersion", ArgFactory.NuGet_CreateOrUpdatePackageVersion(Feed_Id, PackageVersion_Id, Value2, Value3, Value4, SymbolFiles));
        }
        public void NuGet_CreateOrUpdateSymbolPackage(int? Feed_Id, int? PackageVersion_Id, DateTime? NuGet_Date, long? Length, System.Collections.IEnumerable SymbolFiles)
        {
            this.ExecuteNonQuery("NuGet_CreateOrUpdateSymbolPackage", ArgFactory.NuGet_CreateOrUpdateSymbolPackage(Feed_Id, PackageVersion_Id, NuGet_Date, Length, SymbolFiles));
        }
        public Task NuGet_CreateOrUpdateSymbolPackageAsync(int? Feed_Id, int? PackageVersion_Id, DateTime? NuGet_Date, long? Length, System.Collections.IEnumerable SymbolFiles)
        {
            return this.ExecuteNonQueryAsync("NuGet_CreateOrUpdateSymbolPackage", ArgFactory.NuGet_CreateOrUpdateSymbolPackage(Feed_Id, PackageVersion_Id, NuGet_Date, Length, SymbolFiles));
        }
        public void NuGet_DeleteSymbolPackage(int? Feed_Id, string NuGet_Id, string UniquePart)
        {
            this.ExecuteNonQuery("NuGet_DeleteSymbolPackage", ArgFactory.NuGet_DeleteSymbolPackage(Feed_Id, NuGet_Id, UniquePart));
        }
        public Task NuGet_DeleteSymbolPackageAsync(int? Feed_Id, string NuGet_Id, string UniquePart)
        {
            return this.ExecuteNonQueryAsync("NuGet_DeleteSymbolPackage", ArgFactory.NuGet_DeleteSymbolPackage(Feed_Id, NuGet_Id, UniquePart));
        }
        /// <summary>
        /// EnumerateTable gives back a sequence, while the async form uses ExecuteTableAsync and
        /// returns an IList.
        /// </summary>
        public IEnumerable<Tables.Packages_FeedSync> NuGet_GetFeedSyncPackages(int? Feed_Id, YNIndicator? Value1)
        {
            return this.EnumerateTable<Tables.Packages_FeedSync>("NuGet_GetFeedSyncPackages", ArgFactory.NuGet_GetFeedSyncPackages(Feed_Id, Value1));
        }
        public Task<IList<Tables.Packages_FeedSync>> NuGet_GetFeedSyncPackagesAsync(int? Feed_Id, YNIndicator? Value1)
        {
            return this.ExecuteTableAsync<Tables.Packages_FeedSync>("NuGet_GetFeedSyncPackages", ArgFactory.NuGet_GetFeedSyncPackages(Feed_Id, Value1));
        }
        public IEnumerable<Tables.NuGetFeedPackageVersions_Extended> NuGet_GetLatestPackages(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.NuGetFeedPackageVersions_Extended>("NuGet_GetLatestPackages", ArgFactory.NuGet_GetLatestPackages(Feed_Id));
        }
        public Task<IList<Tables.NuGetFeedPackageVersions_Extended>> NuGet_GetLatestPackagesAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.NuGetFeedPackageVersions_Extended>("NuGet_GetLatestPackages", ArgFactory.NuGet_GetLatestPackages(Feed_Id));
        }
        public IEnumerable<Tables.NuGetFeedPackageVersions_Extended> NuGet_GetLatestStablePackages(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.NuGetFeedPackageVersions_Extended>("NuGet_GetLatestStablePackages", ArgFactory.NuGet_GetLatestStablePackages(Feed_Id));
        }
        public Task<IList<Tables.NuGetFeedPackageVersions_Extended>> NuGet_GetLatestStablePackagesAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.NuGetFeedPackageVersions_Extended>("NuGet_GetLatestStablePackages", ArgFactory.NuGet_GetLatestStablePackages(Feed_Id));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// SymbolFiles comes last and uses the two-argument constructor, so it carries no
            /// DbType. The other five parameters are typed Input parameters with a size of -1.
            /// </summary>
            public static GenericDbParameter[] NuGet_CreateOrUpdatePackageVersion(
                int? Feed_Id,
                int? PackageVersion_Id,
                YNIndicator? Value2,
                YNIndicator? Value3,
                string Value4,
                System.Collections.IEnumerable SymbolFiles)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@Value2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Value3", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                    new GenericDbParameter("@SymbolFiles", SymbolFiles),
                };
            }
            /// <summary>
            /// Length is sent as Int64 to match its long type. Narrowing it to Int32 would break
            /// for files larger than 2,147,483,647 bytes.
            /// </summary>
            public static GenericDbParameter[] NuGet_CreateOrUpdateSymbolPackage(
                int? Feed_Id,
                int? PackageVersion_Id,
                DateTime? NuGet_Date,
                long? Length,
                System.Collections.IEnumerable SymbolFiles)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@NuGet_Date", DbType.DateTime, -1, ParameterDirection.Input, NuGet_Date),
                    new GenericDbParameter("@Length", DbType.Int64, -1, ParameterDirection.Input, Length),
                    new GenericDbParameter("@SymbolFiles", SymbolFiles),
                };
            }
            public static GenericDbParameter[] NuGet_DeleteSymbolPackage(
                int? Feed_Id,
                string NuGet_Id,
                string UniquePart)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@NuGet_Id", DbType.String, -1, ParameterDirection.Input, NuGet_Id),
                    new GenericDbParameter("@UniquePart", DbType.String, -1, ParameterDirection.Input, UniquePart),
                };
            }
            public static GenericDbParameter[] NuGet_GetFeedSyncPackages(
                int? Feed_Id,
                YNIndicator? Value1)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value1),
                };
            }
            public static GenericDbParameter[] NuGet_GetLatestPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] NuGet_GetLatestStablePackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// Symbol_Id is a raw byte array sent as DbType.Binary. Nothing here checks its length.
            /// </summary>
            public static GenericDbParameter[] NuGet_GetMatchingSymbols(
                int? Feed_Id,
                byte[] Symbol_Id,
                string SymbolFileName_Text,
                int? Symbol_Age)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Symbol_Id", DbType.Binary, -1, ParameterDirection.Input, Symbol_Id),
                    new GenericDbParameter("@SymbolFileName_Text", DbType.String, -1, ParameterDirection.Input, SymbolFileName_Text),
                    new GenericDbParameter("@Symbol_Age", DbType.Int32, -1, ParameterDirection.Input, Symbol_Age),
                };
            }
            public static GenericDbParameter[] NuGet_GetPackage(
                int? Feed_Id,
                string Package_Id,
                string Version_Text = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Id", DbType.String, -1, ParameterDirection.Input, Package_Id),
                    new GenericDbParameter("@Version_Text", DbType.String, -1, ParameterDirection.Input, Version_Text),
                };
            }
            public static GenericDbParameter[] NuGet_GetPackageIds(
                int? Feed_Id,
                string StartsWith_Text = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@StartsWith_Text", DbType.String, -1, ParameterDirection.Input, StartsWith_Text),
                };
            }
            public static GenericDbParameter[] NuGet_GetPackageSymbols(
                int? Feed_Id,
                int? PackageVersion_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                };
            }
            public static GenericDbParameter[] NuGet_GetPackages(
                int? Feed_Id,
                string PackageIds_Psv = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageIds_Psv", DbType.String, -1, ParameterDirection.Input, PackageIds_Psv),
                };
            }
            public static GenericDbParameter[] NuGet_GetSymbolPackage(
                int? Feed_Id,
                string Package_Id,
                string Version_Text)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Id", DbType.String, -1, ParameterDirection.Input, Package_Id),
                    new GenericDbParameter("@Version_Text", DbType.String, -1, ParameterDirection.Input, Version_Text),
                };
            }
            public static GenericDbParameter[] NuGet_GetSymbolPackageVersions(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// The four hashes arrive as separate byte arrays, each sent as DbType.Binary. Standard
            /// digest lengths are 16 bytes for MD5, 20 for SHA1, 32 for SHA256 and 64 for SHA512,
            /// but nothing here checks them. Manifest_Bytes is a VarBinaryInput rather than a raw
            /// array and is also typed Binary.
            /// </summary>
            public static GenericDbParameter[] NuGet_ImportPackageVersion(
                int? Feed_Id,
                string PackageType_Name,
                string PackageGroup_Name,
                string Package_Name,
                string Package_Version,
                string Qualifier_Text,
                DateTime? Published_Date,
                long? Package_Size,
                long? Download_Count,
                DateTime? LastDownloaded_Date,
                YNIndicator? Cached_Indicator,
                YNIndicator? Listed_Indicator,
                VarBinaryInput Manifest_Bytes,
                byte[] Hash_MD5_Bytes,
                byte[] Hash_SHA1_Bytes,
                byte[] Hash_SHA256_Bytes,
                byte[] Hash_SHA512_Bytes,
                YNIndicator? Symbols_Indicator,
                YNIndicator? Source_Indicator,
                string TargetFrameworks_Text,
                System.Collections.IEnumerable Symbols_Table,
                int? PackageName_Id = null)
            {
                // PackageName_Id is the only InputOutput parameter and must stay named
                // @PackageName_Id. The four indicators go out as AnsiStringFixedLength, and
                // Symbols_Table, like SymbolFiles, is passed without a DbType.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageType_Name", DbType.String, -1, ParameterDirection.Input, PackageType_Name),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                    new GenericDbParameter("@Qualifier_Text", DbType.String, -1, ParameterDirection.Input, Qualifier_Text),
                    new GenericDbParameter("@Published_Date", DbType.DateTime, -1, ParameterDirection.Input, Published_Date),
                    new GenericDbParameter("@Package_Size", DbType.Int64, -1, ParameterDirection.Input, Package_Size),
                    new GenericDbParameter("@Download_Count", DbType.Int64, -1, ParameterDirection.Input, Download_Count),
                    new GenericDbParameter("@LastDownloaded_Date", DbType.DateTime, -1, ParameterDirection.Input, LastDownloaded_Date),
                    new GenericDbParameter("@Cached_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Cached_Indicator),
                    new GenericDbParameter("@Listed_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Listed_Indicator),
                    new GenericDbParameter("@Manifest_Bytes", DbType.Binary, -1, ParameterDirection.Input, Manifest_Bytes),
                    new GenericDbParameter("@Hash_MD5_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_MD5_Bytes),
                    new GenericDbParameter("@Hash_SHA1_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA1_Bytes),
                    new GenericDbParameter("@Hash_SHA256_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA256_Bytes),
                    new GenericDbParameter("@Hash_SHA512_Bytes", DbType.Binary, -1, ParameterDirection.Input, Hash_SHA512_Bytes),
                    new GenericDbParameter("@Symbols_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Symbols_Indicator),
                    new GenericDbParameter("@Source_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Source_Indicator),
                    new GenericDbParameter("@TargetFrameworks_Text", DbType.String, -1, ParameterDirection.Input, TargetFrameworks_Text),
                    new GenericDbParameter("@Symbols_Table", Symbols_Table),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PackageName_Id),
                };
            }
        }
    }
}
