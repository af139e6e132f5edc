/*
 * Calls the NuGet stored procedures that list package ids, read package versions and symbol
 * packages, match debugging symbols and import a package version. Each method hands its procedure
 * name and the arguments built by the same-named ArgFactory method to a context helper that fits
 * the result. EnumerateTable or ExecuteTableAsync return row sets, ExecuteRow or ExecuteRowAsync
 * return one row, and ExecuteScalar or ExecuteScalarAsync return an id read from an output
 * argument. Synchronous and Async versions send identical arguments and must be edited together.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Web;
using Tables = Privobex.ProGet.Data.Tables;
using Types = Privobex.ProGet.Data.TableTypes;

namespace Privobex.ProGet.Data;
public static partial class DB
{
	partial class Context
	{
		/// <summary>
		/// StartsWith_Text is optional, and its null default is passed on as it is.
		/// </summary>
		public IEnumerable<Tables.NuGetPackagesV2_PackageIds> NuGet_GetPackageIds(int? Feed_Id, string StartsWith_Text = null)
		{
			return this.EnumerateTable<Tables.NuGetPackagesV2_PackageIds>("NuGet_GetPackageIds", ArgFactory.NuGet_GetPackageIds(Feed_Id, StartsWith_Text));
		}
		public Task<IList<Tables.NuGetPackagesV2_PackageIds>> NuGet_GetPackageIdsAsync(int? Feed_Id, string StartsWith_Text = null)
		{
			return this.ExecuteTableAsync<Tables.NuGetPackagesV2_PackageIds>("NuGet_GetPackageIds", ArgFactory.NuGet_GetPackageIds(Feed_Id, StartsWith_Text));
		}
		/// <summary>
		/// Version_Text may be left null, and the result is still a row set of
		/// Tables.NuGetFeedPackageVersions_Extended rather than a single row.
		/// </summary>
		public IEnumerable<Tables.NuGetFeedPackageVersions_Extended> NuGet_GetPackage(int? Feed_Id, string Package_Id, string Version_Text = null)
		{
			return this.EnumerateTable<Tables.NuGetFeedPackageVersions_Extended>("NuGet_GetPackage", ArgFactory.NuGet_GetPackage(Feed_Id, Package_Id, Version_Text));
		}
		public Task<IList<Tables.NuGetFeedPackageVersions_Extended>> NuGet_GetPackageAsync(int? Feed_Id, string Package_Id, string Version_Text = null)
		{
			return this.ExecuteTableAsync<Tables.NuGetFeedPackageVersions_Extended>("NuGet_GetPackage", ArgFactory.NuGet_GetPackage(Feed_Id, Package_Id, Version_Text));
		}
		/// <summary>
		/// All ids travel in the single PackageIds_Psv string. Leaving it null still sends a null
		/// argument alongside the feed id.
		/// </summary>
		public IEnumerable<Tables.NuGetFeedPackageVersions_Extended> NuGet_GetPackages(int? Feed_Id, string PackageIds_Psv = null)
		{
			return this.EnumerateTable<Tables.NuGetFeedPackageVersions_Extended>("NuGet_GetPackages", ArgFactory.NuGet_GetPackages(Feed_Id, PackageIds_Psv));
		}
		public Task<IList<Tables.NuGetFeedPackageVersions_Extended>> NuGet_GetPackagesAsync(int? Feed_Id, string PackageIds_Psv = null)
		{
			return this.ExecuteTableAsync<Tables.NuGetFeedPackageVersions_Extended>("NuGet_GetPackages", ArgFactory.NuGet_GetPackages(Feed_Id, PackageIds_Psv));
		}
		/// <summary>
		/// Both the feed id and the package version id are required parameters, although each is
		/// nullable.
		/// </summary>
		public IEnumerable<Tables.NuGetPackageSymbols23_Extended> NuGet_GetPackageSymbols(int? Feed_Id, int? PackageVersion_Id)
		{
			return this.EnumerateTable<Tables.NuGetPackageSymbols23_Extended>("NuGet_GetPackageSymbols", ArgFactory.NuGet_GetPackageSymbols(Feed_Id, PackageVersion_Id));
		}
		public Task<IList<Tables.NuGetPackageSymbols23_Extended>> NuGet_GetPackageSymbolsAsync(int? Feed_Id, int? PackageVersion_Id)
		{
			return this.ExecuteTableAsync<Tables.NuGetPackageSymbols23_Extended>("NuGet_GetPackageSymbols", ArgFactory.NuGet_GetPackageSymbols(Feed_Id, PackageVersion_Id));
		}
		/// <summary>
		/// Returns a single Tables.NuGetSymbolPackageVersions23_Extended through ExecuteRow, unlike
		/// the list-returning symbol methods around it.
		/// </summary>
		public Tables.NuGetSymbolPackageVersions23_Extended NuGet_GetSymbolPackage(int? Feed_Id, string Package_Id, string Version_Text)
		{
			return this.ExecuteRow<Tables.NuGetSymbolPackageVersions23_Extended>("NuGet_GetSymbolPackage", ArgFactory.NuGet_GetSymbolPackage(Feed_Id, Package_Id, Version_Text));
		}
		/// <summary>
		/// Completes with the same single row type through ExecuteRowAsync.
		/// </summary>
		public Task<Tables.NuGetSymbolPackageVersions23_Extended> NuGet_GetSymbolPackageAsync(int? Feed_Id, string Package_Id, string Version_Text)
		{
			return this.ExecuteRowAsync<Tables.NuGetSymbolPackageVersions23_Extended>("NuGet_GetSymbolPackage", ArgFactory.NuGet_GetSymbolPackage(Feed_Id, Package_Id, Version_Text));
		}
		/// <summary>
		/// Lists symbol package versions for a feed, using the same row type of which
		/// NuGet_GetSymbolPackage returns one.
		/// </summary>
		public IEnumerable<Tables.NuGetSymbolPackageVersions23_Extended> NuGet_GetSymbolPackageVersions(int? Feed_Id)
		{
			return this.EnumerateTable<Tables.NuGetSymbolPackageVersions23_Extended>("NuGet_GetSymbolPackageVersions", ArgFactory.NuGet_GetSymbolPackageVersions(Feed_Id));
		}
		public Task<IList<Tables.NuGetSymbolPackageVersions23_Extended>> NuGet_GetSymbolPackageVersionsAsync(int? Feed_Id)
		{
			return this.ExecuteTableAsync<Tables.NuGetSymbolPackageVersions23_Extended>("NuGet_GetSymbolPackageVersions", ArgFactory.NuGet_GetSymbolPackageVersions(Feed_Id));
		}
		/// <summary>
		/// The lookup key is the Symbol_Id byte array, the file name text and the integer age, sent
		/// in that order after Feed_Id.
		/// </summary>
		public IEnumerable<Tables.NuGetPackageSymbols23_Extended> NuGet_GetMatchingSymbols(int? Feed_Id, byte[] Symbol_Id, string SymbolFileName_Text, int? Symbol_Age)
		{
			return this.EnumerateTable<Tables.NuGetPackageSymbols23_Extended>("NuGet_GetMatchingSymbols", ArgFactory.NuGet_GetMatchingSymbols(Feed_Id, Symbol_Id, SymbolFileName_Text, Symbol_Age));
		}
		public Task<IList<Tables.NuGetPackageSymbols23_Extended>> NuGet_GetMatchingSymbolsAsync(int? Feed_Id, byte[] Symbol_Id, string SymbolFileName_Text, int? Symbol_Age)
		{
			return this.ExecuteTableAsync<Tables.NuGetPackageSymbols23_Extended>("NuGet_GetMatchingSymbols", ArgFactory.NuGet_GetMatchingSymbols(Feed_Id, Symbol_Id, SymbolFileName_Text, Symbol_Age));
		}
		/// <summary>
		/// Sends twenty-two arguments, from Feed_Id through PackageName_Id.
		/// DbScalarOutputArgumentIndex 21 is the zero-based position of the last one,
		/// PackageName_Id, so the returned int? comes from that argument. Inserting or removing a
		/// parameter before it shifts the index. The generic TNuGetSymbolEntry lets callers pass
		/// any sequence of an INuGetSymbolEntry type as Symbols_Table without converting it first.
		/// </summary>
		public int? NuGet_ImportPackageVersion<TNuGetSymbolEntry>(int? Feed_Id, string PackageType_Name, string PackageGroup_Name, string Package_Name, string Package_Version, string Qualifier_Text, DateTime? Published_Date, long? Package_Size, long? Download_Count, DateTime? LastDownloaded_Date, YNIndicator? Cached_Indicator, YNIndicator? Listed_Indicator, VarBinaryInput Manifest_Bytes, byte[] Hash_MD5_Bytes, byte[] Hash_SHA1_Bytes, byte[] Hash_SHA256_Bytes, byte[] Hash_SHA512_Bytes, YNIndicator? Symbols_Indicator, YNIndicator? Source_Indicator, string TargetFrameworks_Text, IEnumerable<TNuGetSymbolEntry> Symbols_Table, int? PackageName_Id) where TNuGetSymbolEntry  : TableTypes.INuGetSymbolEntry
		{
			return this.ExecuteScalar<int?>("NuGet_ImportPackageVersion", ArgFactory.NuGet_ImportPackageVersion(Feed_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, Published_Date, Package_Size, Download_Count, LastDownloaded_Date, Cached_Indicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, Symbols_Indicator, Source_Indicator, TargetFrameworks_Text, Symbols_Table, PackageName_Id), DbScalarOutputArgumentIndex: 21);
		}
		/// <summary>
		/// Matches the synchronous import argument for argument, including the output index of 21
		/// and the generic constraint.
		/// </summary>
		public Task<int?> NuGet_ImportPackageVersionAsync<TNuGetSymbolEntry>(int? Feed_Id, string PackageType_Name, string PackageGroup_Name, string Package_Name, string Package_Version, string Qualifier_Text, DateTime? Published_Date, long? Package_Size, long? Download_Count, DateTime? LastDownloaded_Date, YNIndicator? Cached_Indicator, YNIndicator? Listed_Indicator, VarBinaryInput Manifest_Bytes, byte[] Hash_MD5_Bytes, byte[] Hash_SHA1_Bytes, byte[] Hash_SHA256_Bytes, byte[] Hash_SHA512_Bytes, YNIndicator? Symbols_Indicator, YNIndicator? Source_Indicator, string TargetFrameworks_Text, IEnumerable<TNuGetSymbolEntry> Symbols_Table, int? PackageName_Id) where TNuGetSymbolEntry  : TableTypes.INuGetSymbolEntry
		{
			return this.ExecuteScalarAsync<int?>("NuGet_ImportPackageVersion", ArgFactory.NuGet_ImportPackageVersion(Feed_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, Published_Date, Package_Size, Download_Count, LastDownloaded_Date, Cached_Indicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, Symbols_Indicator, Source_Indicator, TargetFrameworks_Text, Symbols_Table, PackageName_Id), DbScalarOutputArgumentIndex: 21);
		}
	}
}
