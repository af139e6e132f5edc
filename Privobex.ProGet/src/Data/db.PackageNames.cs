/*
 * Maps package names to numeric ids. It looks up or creates an id for a type, group and name,
 * lists and merges duplicate ids, and rewrites the stored casing of a name. Each method passes a
 * same-named stored procedure and its ArgFactory arguments to the context, and the synchronous and
 * Async versions issue identical calls.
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
		/// The canonical id comes first and the duplicate second, so swapping the two arguments
		/// swaps their roles in the procedure call. Both are nullable and are forwarded as given.
		/// </summary>
		public void PackageNameIds_DeduplicateId(int? Canonical_PackageName_Id, int? Duplicate_PackageName_Id)
		{
			this.ExecuteNonQuery("PackageNameIds_DeduplicateId", ArgFactory.PackageNameIds_DeduplicateId(Canonical_PackageName_Id, Duplicate_PackageName_Id));
		}
		public Task PackageNameIds_DeduplicateIdAsync(int? Canonical_PackageName_Id, int? Duplicate_PackageName_Id)
		{
			return this.ExecuteNonQueryAsync("PackageNameIds_DeduplicateId", ArgFactory.PackageNameIds_DeduplicateId(Canonical_PackageName_Id, Duplicate_PackageName_Id));
		}
		/// <summary>
		/// Takes no arguments and maps each returned row to Tables.PackageNameIds_Duplicates.
		/// </summary>
		public IEnumerable<Tables.PackageNameIds_Duplicates> PackageNameIds_GetDuplicates()
		{
			return this.EnumerateTable<Tables.PackageNameIds_Duplicates>("PackageNameIds_GetDuplicates", ArgFactory.PackageNameIds_GetDuplicates());
		}
		public Task<IList<Tables.PackageNameIds_Duplicates>> PackageNameIds_GetDuplicatesAsync()
		{
			return this.ExecuteTableAsync<Tables.PackageNameIds_Duplicates>("PackageNameIds_GetDuplicates", ArgFactory.PackageNameIds_GetDuplicates());
		}
		/// <summary>
		/// The result is read from an output argument rather than a row set.
		/// DbScalarOutputArgumentIndex 4 is the zero-based position of PackageName_Id among the
		/// five arguments: type 0, group 1, name 2, CreateId_Indicator 3 and PackageName_Id 4.
		/// Reordering the parameters requires changing this index.
		/// </summary>
		public int? PackageNameIds_GetOrCreatePackageNameId(string PackageType_Name, string PackageGroup_Name, string Package_Name, YNIndicator? CreateId_Indicator = default, int? PackageName_Id = default)
		{
			return this.ExecuteScalar<int?>("PackageNameIds_GetOrCreatePackageNameId", ArgFactory.PackageNameIds_GetOrCreatePackageNameId(PackageType_Name, PackageGroup_Name, Package_Name, CreateId_Indicator, PackageName_Id), DbScalarOutputArgumentIndex: 4);
		}
		/// <summary>
		/// Uses the same output index of 4 as the synchronous version, and the two must stay in
		/// step if the argument list changes.
		/// </summary>
		public Task<int?> PackageNameIds_GetOrCreatePackageNameIdAsync(string PackageType_Name, string PackageGroup_Name, string Package_Name, YNIndicator? CreateId_Indicator = default, int? PackageName_Id = default)
		{
			return this.ExecuteScalarAsync<int?>("PackageNameIds_GetOrCreatePackageNameId", ArgFactory.PackageNameIds_GetOrCreatePackageNameId(PackageType_Name, PackageGroup_Name, Package_Name, CreateId_Indicator, PackageName_Id), DbScalarOutputArgumentIndex: 4);
		}
		/// <summary>
		/// The id comes first, followed by the group and name texts, in the order
		/// ArgFactory.PackageNameIds_UpdateCasing takes them; no result is returned.
		/// </summary>
		public void PackageNameIds_UpdateCasing(int? PackageName_Id, string PackageGroup_Name, string Package_Name)
		{
			this.ExecuteNonQuery("PackageNameIds_UpdateCasing", ArgFactory.PackageNameIds_UpdateCasing(PackageName_Id, PackageGroup_Name, Package_Name));
		}
		public Task PackageNameIds_UpdateCasingAsync(int? PackageName_Id, string PackageGroup_Name, string Package_Name)
		{
			return this.ExecuteNonQueryAsync("PackageNameIds_UpdateCasing", ArgFactory.PackageNameIds_UpdateCasing(PackageName_Id, PackageGroup_Name, Package_Name));
		}
	}
}
