/*
 * Calls stored procedures for feed install instructions, package licenses, deleted-package
 * tracking, deployments, promotions and paged package listings. Each method passes its procedure
 * name and ArgFactory-built arguments to one context helper, chosen by the shape of the result.
 * ExecuteNonQuery handles commands, ExecuteScalar handles a single value read from an output
 * argument, and EnumerateTable or ExecuteTableAsync handle row sets. Optional parameters default
 * to null, and those nulls are forwarded to the procedure as they are. Synchronous and Async
 * versions build identical arguments, so a change to one must be mirrored in the other.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Data;
using Tables = Privobex.ProGet.Data.Tables;
using Types = Privobex.ProGet.Data.TableTypes;

namespace Privobex.ProGet.Data;
public static partial class DB { partial class Context {

/// <summary>Calls the <c>Packages_CreateOrUpdateInstallInstructions</c> stored procedure.</summary>
public int? Packages_CreateOrUpdateInstallInstructions(int? Feed_Id, string PackageInstallInstruction_Name = null, string PackageInstallInstruction_Instructions = null, int? PackageInstallInstruction_Id = null)
{
// DbScalarOutputArgumentIndex 3 is the zero-based position of PackageInstallInstruction_Id:
// Feed_Id 0, name 1, instructions 2, id 3. The returned int? is read back from that argument,
// while the signature still allows the id to be left null on the way in.
return this.ExecuteScalar<int?>("Packages_CreateOrUpdateInstallInstructions", ArgFactory.Packages_CreateOrUpdateInstallInstructions(Feed_Id, PackageInstallInstruction_Name, PackageInstallInstruction_Instructions, PackageInstallInstruction_Id), DbScalarOutputArgumentIndex: 3);
}

/// <summary>Calls the <c>Packages_CreateOrUpdateInstallInstructions</c> stored procedure.</summary>
public Task<int?> Packages_CreateOrUpdateInstallInstructionsAsync(int? Feed_Id, string PackageInstallInstruction_Name = null, string PackageInstallInstruction_Instructions = null, int? PackageInstallInstruction_Id = null)
{
// Keeps the same output index of 3 as the synchronous call, and both must move together if the
// parameters are reordered.
return this.ExecuteScalarAsync<int?>("Packages_CreateOrUpdateInstallInstructions", ArgFactory.Packages_CreateOrUpdateInstallInstructions(Feed_Id, PackageInstallInstruction_Name, PackageInstallInstruction_Instructions, PackageInstallInstruction_Id), DbScalarOutputArgumentIndex: 3);
}
/// <summary>Calls the <c>Packages_DeleteInstallInstruction</c> stored procedure.</summary>
public void Packages_DeleteInstallInstruction(int? PackageInstallInstruction_Id)
{
// Only the instruction id is passed, so this method does not scope the delete to a feed.
this.ExecuteNonQuery("Packages_DeleteInstallInstruction", ArgFactory.Packages_DeleteInstallInstruction(PackageInstallInstruction_Id));
}

/// <summary>Calls the <c>Packages_DeleteInstallInstruction</c> stored procedure.</summary>
public Task Packages_DeleteInstallInstructionAsync(int? PackageInstallInstruction_Id)
{
return this.ExecuteNonQueryAsync("Packages_DeleteInstallInstruction", ArgFactory.Packages_DeleteInstallInstruction(PackageInstallInstruction_Id));
}
/// <summary>Calls the <c>Packages_DeletePackageLicense</c> stored procedure.</summary>
public void Packages_DeletePackageLicense(int? PackageVersion_Id, int? License_Id)
{
// Both ids are sent, version first and license second, in the order
// ArgFactory.Packages_DeletePackageLicense takes them.
this.ExecuteNonQuery("Packages_DeletePackageLicense", ArgFactory.Packages_DeletePackageLicense(PackageVersion_Id, License_Id));
}

/// <summary>Calls the <c>Packages_DeletePackageLicense</c> stored procedure.</summary>
public Task Packages_DeletePackageLicenseAsync(int? PackageVersion_Id, int? License_Id)
{
return this.ExecuteNonQueryAsync("Packages_DeletePackageLicense", ArgFactory.Packages_DeletePackageLicense(PackageVersion_Id, License_Id));
}

/// <summary>Calls the <c>Packages_GetDeletedPackageCount</c> stored procedure.</summary>
public int? Packages_GetDeletedPackageCount(int? Feed_Id, YNIndicator? UseOldTable_Indicator = null, int? Delete_Count = null)
{
// Here the output index is 2, the position of Delete_Count after Feed_Id (0) and
// UseOldTable_Indicator (1). The count therefore comes back through Delete_Count rather than
// through a row set.
return this.ExecuteScalar<int?>("Packages_GetDeletedPackageCount", ArgFactory.Packages_GetDeletedPackageCount(Feed_Id, UseOldTable_Indicator, Delete_Count), DbScalarOutputArgumentIndex: 2);
}

/// <summary>Calls the <c>Packages_GetDeletedPackageCount</c> stored procedure.</summary>
public Task<int?> Packages_GetDeletedPackageCountAsync(int? Feed_Id, YNIndicator? UseOldTable_Indicator = null, int? Delete_Count = null)
{
// Same procedure, arguments and output index 2 as the synchronous count lookup.
return this.ExecuteScalarAsync<int?>("Packages_GetDeletedPackageCount", ArgFactory.Packages_GetDeletedPackageCount(Feed_Id, UseOldTable_Indicator, Delete_Count), DbScalarOutputArgumentIndex: 2);
}
/// <summary>Calls the <c>Packages_GetDeletedPackages</c> stored procedure.</summary>
public IEnumerable<Tables.DeletedPackages> Packages_GetDeletedPackages(int? Feed_Id, DateTime? Since_Date = null)
{
// Since_Date defaults to null and is forwarded unchanged; the rows map to Tables.DeletedPackages.
return this.EnumerateTable<Tables.DeletedPackages>("Packages_GetDeletedPackages", ArgFactory.Packages_GetDeletedPackages(Feed_Id, Since_Date));
}

/// <summary>Calls the <c>Packages_GetDeletedPackages</c> stored procedure.</summary>
public Task<IList<Tables.DeletedPackages>> Packages_GetDeletedPackagesAsync(int? Feed_Id, DateTime? Since_Date = null)
{
return this.ExecuteTableAsync<Tables.DeletedPackages>("Packages_GetDeletedPackages", ArgFactory.Packages_GetDeletedPackages(Feed_Id, Since_Date));
}
/// <summary>Calls the <c>Packages_GetDeletedPackages23</c> stored procedure.</summary>
public IEnumerable<Tables.Packages_FeedSync> Packages_GetDeletedPackages23(int? Feed_Id)
{
// Takes only the feed id and maps rows to Tables.Packages_FeedSync. That row type differs from the
// one Packages_GetDeletedPackages returns, so the two results are not interchangeable.
return this.EnumerateTable<Tables.Packages_FeedSync>("Packages_GetDeletedPackages23", ArgFactory.Packages_GetDeletedPackages23(Feed_Id));
}

/// <summary>Calls the <c>Packages_GetDeletedPackages23</c> stored procedure.</summary>
public Task<IList<Tables.Packages_FeedSync>> Packages_GetDeletedPackages23Async(int? Feed_Id)
{
return this.ExecuteTableAsync<Tables.Packages_FeedSync>("Packages_GetDeletedPackages23", ArgFactory.Packages_GetDeletedPackages23(Feed_Id));
}
/// <summary>Calls the <c>Packages_GetInstallInstructions</c> stored procedure.</summary>
public IEnumerable<Tables.PackageInstallInstructions> Packages_GetInstallInstructions(int? Feed_Id, int? PackageInstallInstruction_Id = null)
{
// With the default null, the procedure receives the feed id and a null instruction id; passing an
// id adds it as the second argument.
return this.EnumerateTable<Tables.PackageInstallInstructions>("Packages_GetInstallInstructions", ArgFactory.Packages_GetInstallInstructions(Feed_Id, PackageInstallInstruction_Id));
}

/// <summary>Calls the <c>Packages_GetInstallInstructions</c> stored procedure.</summary>
public Task<IList<Tables.PackageInstallInstructions>> Packages_GetInstallInstructionsAsync(int? Feed_Id, int? PackageInstallInstruction_Id = null)
{
return this.ExecuteTableAsync<Tables.PackageInstallInstructions>("Packages_GetInstallInstructions", ArgFactory.Packages_GetInstallInstructions(Feed_Id, PackageInstallInstruction_Id));
}
/// <summary>Calls the <c>Packages_GetPackageDeployments</c> stored procedure.</summary>
public IEnumerable<Tables.PackageDeployments> Packages_GetPackageDeployments(int? Feed_Id = null, string Package_Name = null, string Group_Name = null, string Version_Text = null)
{
// Every filter is optional, so a call with no arguments sends four nulls to the procedure.
return this.EnumerateTable<Tables.PackageDeployments>("Packages_GetPackageDeployments", ArgFactory.Packages_GetPackageDeployments(Feed_Id, Package_Name, Group_Name, Version_Text));
}

/// <summary>Calls the <c>Packages_GetPackageDeployments</c> stored procedure.</summary>
public Task<IList<Tables.PackageDeployments>> Packages_GetPackageDeploymentsAsync(int? Feed_Id = null, string Package_Name = null, string Group_Name = null, string Version_Text = null)
{
return this.ExecuteTableAsync<Tables.PackageDeployments>("Packages_GetPackageDeployments", ArgFactory.Packages_GetPackageDeployments(Feed_Id, Package_Name, Group_Name, Version_Text));
}
/// <summary>Calls the <c>Packages_GetPackagePromotions</c> stored procedure.</summary>
public IEnumerable<Tables.PackagePromotions_Extended> Packages_GetPackagePromotions(string Package_Name = null, string Group_Name = null, string From_Feed_Name = null, string To_Feed_Name = null, string Version_Text = null)
{
// The five optional filters are forwarded in the order package, group, from-feed, to-feed and
// version, and the rows map to Tables.PackagePromotions_Extended.
return this.EnumerateTable<Tables.PackagePromotions_Extended>("Packages_GetPackagePromotions", ArgFactory.Packages_GetPackagePromotions(Package_Name, Group_Name, From_Feed_Name, To_Feed_Name, Version_Text));
}

/// <summary>Calls the <c>Packages_GetPackagePromotions</c> stored procedure.</summary>
public Task<IList<Tables.PackagePromotions_Extended>> Packages_GetPackagePromotionsAsync(string Package_Name = null, string Group_Name = null, string From_Feed_Name = null, string To_Feed_Name = null, string Version_Text = null)
{
return this.ExecuteTableAsync<Tables.PackagePromotions_Extended>("Packages_GetPackagePromotions", ArgFactory.Packages_GetPackagePromotions(Package_Name, Group_Name, From_Feed_Name, To_Feed_Name, Version_Text));
}
/// <summary>Calls the <c>Packages_GetPackages</c> stored procedure.</summary>
public IEnumerable<Tables.FeedPackageVersions_Extended> Packages_GetPackages(string FeedIds_Csv, string PackgeIdSearch_Text, YNIndicator? Cached_Indicator, YNIndicator? NoLicense_Indicator, string OrderBy_Name, YNIndicator? OrderByDesc_Indicator, int? Skip_Count, int? Take_Count)
{
// Feed ids arrive as one FeedIds_Csv text value. Paging uses Skip_Count and Take_Count, and
// ordering uses OrderBy_Name and OrderByDesc_Indicator. None of the eight parameters has a
// default, so callers must pass all of them, nulls included.
return this.EnumerateTable<Tables.FeedPackageVersions_Extended>("Packages_GetPackages", ArgFactory.Packages_GetPackages(FeedIds_Csv, PackgeIdSearch_Text, Cached_Indicator, NoLicense_Indicator, OrderBy_Name, OrderByDesc_Indicator, Skip_Count, Take_Count));
}

}}
