/*
 * Reads OpenVsx feed package versions through five stored procedures. They return the latest
 * versions with optional stable-only and search filters, one version, the versions of a package,
 * and the versions selected by an extension id list or by a qualifier. Every method maps rows to
 * Tables.OpenVsxFeedPackageVersions_Extended. Each synchronous method and its Async twin call the
 * same procedure with the same ArgFactory arguments.
 */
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
		/// Both filters are optional, and their null defaults reach the procedure as nulls.
		/// </summary>
		public IEnumerable<Tables.OpenVsxFeedPackageVersions_Extended> OpenVsx_GetLatestPackageVersions(int? Feed_Id, YNIndicator? StableOnly_Indicator = default, string SearchTerm_Text = null)
		{
			return this.EnumerateTable<Tables.OpenVsxFeedPackageVersions_Extended>("OpenVsx_GetLatestPackageVersions", ArgFactory.OpenVsx_GetLatestPackageVersions(Feed_Id, StableOnly_Indicator, SearchTerm_Text));
		}
		public Task<IList<Tables.OpenVsxFeedPackageVersions_Extended>> OpenVsx_GetLatestPackageVersionsAsync(int? Feed_Id, YNIndicator? StableOnly_Indicator = default, string SearchTerm_Text = null)
		{
			return this.ExecuteTableAsync<Tables.OpenVsxFeedPackageVersions_Extended>("OpenVsx_GetLatestPackageVersions", ArgFactory.OpenVsx_GetLatestPackageVersions(Feed_Id, StableOnly_Indicator, SearchTerm_Text));
		}
		/// <summary>
		/// Accepts both a PackageVersion_Id and optional type, group, name, version and qualifier
		/// texts, all sent in one call. ExecuteRow yields a single row rather than a list.
		/// </summary>
		public Tables.OpenVsxFeedPackageVersions_Extended OpenVsx_GetPackageVersion(int? Feed_Id, int? PackageVersion_Id, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null, string Package_Version = null, string Qualifier_Text = null)
		{
			return this.ExecuteRow<Tables.OpenVsxFeedPackageVersions_Extended>("OpenVsx_GetPackageVersion", ArgFactory.OpenVsx_GetPackageVersion(Feed_Id, PackageVersion_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text));
		}
		/// <summary>
		/// The Async form completes with that single row through ExecuteRowAsync.
		/// </summary>
		public Task<Tables.OpenVsxFeedPackageVersions_Extended> OpenVsx_GetPackageVersionAsync(int? Feed_Id, int? PackageVersion_Id, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null, string Package_Version = null, string Qualifier_Text = null)
		{
			return this.ExecuteRowAsync<Tables.OpenVsxFeedPackageVersions_Extended>("OpenVsx_GetPackageVersion", ArgFactory.OpenVsx_GetPackageVersion(Feed_Id, PackageVersion_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text));
		}
		/// <summary>
		/// PackageName_Id and the three name texts all default to null, so only Feed_Id has to be
		/// given.
		/// </summary>
		public IEnumerable<Tables.OpenVsxFeedPackageVersions_Extended> OpenVsx_GetPackageVersions(int? Feed_Id, int? PackageName_Id = default, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null)
		{
			return this.EnumerateTable<Tables.OpenVsxFeedPackageVersions_Extended>("OpenVsx_GetPackageVersions", ArgFactory.OpenVsx_GetPackageVersions(Feed_Id, PackageName_Id, PackageType_Name, PackageGroup_Name, Package_Name));
		}
		public Task<IList<Tables.OpenVsxFeedPackageVersions_Extended>> OpenVsx_GetPackageVersionsAsync(int? Feed_Id, int? PackageName_Id = default, string PackageType_Name = null, string PackageGroup_Name = null, string Package_Name = null)
		{
			return this.ExecuteTableAsync<Tables.OpenVsxFeedPackageVersions_Extended>("OpenVsx_GetPackageVersions", ArgFactory.OpenVsx_GetPackageVersions(Feed_Id, PackageName_Id, PackageType_Name, PackageGroup_Name, Package_Name));
		}
		/// <summary>
		/// ExtensionIds_Csv carries every wanted id in one string argument, paired with the feed
		/// id.
		/// </summary>
		public IEnumerable<Tables.OpenVsxFeedPackageVersions_Extended> OpenVsx_GetPackageVersionsByExtensionId(int? Feed_Id, string ExtensionIds_Csv)
		{
			return this.EnumerateTable<Tables.OpenVsxFeedPackageVersions_Extended>("OpenVsx_GetPackageVersionsByExtensionId", ArgFactory.OpenVsx_GetPackageVersionsByExtensionId(Feed_Id, ExtensionIds_Csv));
		}
		public Task<IList<Tables.OpenVsxFeedPackageVersions_Extended>> OpenVsx_GetPackageVersionsByExtensionIdAsync(int? Feed_Id, string ExtensionIds_Csv)
		{
			return this.ExecuteTableAsync<Tables.OpenVsxFeedPackageVersions_Extended>("OpenVsx_GetPackageVersionsByExtensionId", ArgFactory.OpenVsx_GetPackageVersionsByExtensionId(Feed_Id, ExtensionIds_Csv));
		}
		/// <summary>
		/// Qualifier_Text has no default and must be passed, together with the feed id.
		/// </summary>
		public IEnumerable<Tables.OpenVsxFeedPackageVersions_Extended> OpenVsx_GetPackageVersionsByQualifier(int? Feed_Id, string Qualifier_Text)
		{
			return this.EnumerateTable<Tables.OpenVsxFeedPackageVersions_Extended>("OpenVsx_GetPackageVersionsByQualifier", ArgFactory.OpenVsx_GetPackageVersionsByQualifier(Feed_Id, Qualifier_Text));
		}
		public Task<IList<Tables.OpenVsxFeedPackageVersions_Extended>> OpenVsx_GetPackageVersionsByQualifierAsync(int? Feed_Id, string Qualifier_Text)
		{
			return this.ExecuteTableAsync<Tables.OpenVsxFeedPackageVersions_Extended>("OpenVsx_GetPackageVersionsByQualifier", ArgFactory.OpenVsx_GetPackageVersionsByQualifier(Feed_Id, Qualifier_Text));
		}
	}
}
