using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static int? Packages_CreateOrUpdateInstallInstructions(int? feedId, string PackageInstallInstruction_Name = null, string PackageInstallInstruction_Instructions = null, int? PackageInstallInstruction_Id = null)
        => Context.Default.Packages_CreateOrUpdateInstallInstructions(feedId, PackageInstallInstruction_Name, PackageInstallInstruction_Instructions, PackageInstallInstruction_Id);

    public static Task<int?> Packages_CreateOrUpdateInstallInstructionsAsync(int? feedId, string PackageInstallInstruction_Name = null, string PackageInstallInstruction_Instructions = null, int? PackageInstallInstruction_Id = null)
        => Context.Default.Packages_CreateOrUpdateInstallInstructionsAsync(feedId, PackageInstallInstruction_Name, PackageInstallInstruction_Instructions, PackageInstallInstruction_Id);

    /// <summary>
    /// A null id is still sent as the single input parameter.
    /// </summary>
    public static void Packages_DeleteInstallInstruction(int? PackageInstallInstruction_Id)
        => Context.Default.Packages_DeleteInstallInstruction(PackageInstallInstruction_Id);

    public static Task Packages_DeleteInstallInstructionAsync(int? PackageInstallInstruction_Id)
        => Context.Default.Packages_DeleteInstallInstructionAsync(PackageInstallInstruction_Id);

    /// <summary>
    /// Delete_Count is bound InputOutput: its input value is sent, and the procedure may replace
    /// it. UseOldTable_Indicator is sent as a fixed-length ANSI string.
    /// </summary>
    public static int? Packages_GetDeletedPackageCount(int? Feed_Id, YNIndicator? UseOldTable_Indicator = null, int? Delete_Count = null)
        => Context.Default.Packages_GetDeletedPackageCount(Feed_Id, UseOldTable_Indicator, Delete_Count);

    public static Task<int?> Packages_GetDeletedPackageCountAsync(int? Feed_Id, YNIndicator? UseOldTable_Indicator = null, int? Delete_Count = null)
        => Context.Default.Packages_GetDeletedPackageCountAsync(Feed_Id, UseOldTable_Indicator, Delete_Count);

    /// <summary>
    /// ToList enumerates every row before returning, so the caller holds a finished list.
    /// </summary>
    public static IList<Tables.Packages_FeedSync> Packages_GetDeletedPackages23(int? Feed_Id)
        => Context.Default.Packages_GetDeletedPackages23(Feed_Id).ToList();

    public static Task<IList<Tables.Packages_FeedSync>> Packages_GetDeletedPackages23Async(int? Feed_Id)
        => Context.Default.Packages_GetDeletedPackages23Async(Feed_Id);

    public static IList<Tables.PackageInstallInstructions> Packages_GetInstallInstructions(int? feedId, int? PackageInstallInstruction_Id = null)
        => Context.Default.Packages_GetInstallInstructions(feedId, PackageInstallInstruction_Id).ToList();

    public static Task<IList<Tables.PackageInstallInstructions>> Packages_GetInstallInstructionsAsync(int? feedId, int? PackageInstallInstruction_Id = null)
        => Context.Default.Packages_GetInstallInstructionsAsync(feedId, PackageInstallInstruction_Id);

    /// <summary>
    /// Every filter is optional. Nulls are sent as parameters, and this layer does not drop them.
    /// </summary>
    public static IList<Tables.PackageDeployments> Packages_GetPackageDeployments(int? Feed_Id = null, string Package_Name = null, string Group_Name = null, string Version_Text = null)
        => Context.Default.Packages_GetPackageDeployments(Feed_Id, Package_Name, Group_Name, Version_Text).ToList();

    public static Task<IList<Tables.PackageDeployments>> Packages_GetPackageDeploymentsAsync(int? Feed_Id = null, string Package_Name = null, string Group_Name = null, string Version_Text = null)
        => Context.Default.Packages_GetPackageDeploymentsAsync(Feed_Id, Package_Name, Group_Name, Version_Text);

    public static IList<Tables.PackagePromotions_Extended> Packages_GetPackagePromotions(string Package_Name = null, string Group_Name = null, string From_Feed_Name = null, string To_Feed_Name = null, string Version_Text = null)
        => Context.Default.Packages_GetPackagePromotions(Package_Name, Group_Name, From_Feed_Name, To_Feed_Name, Version_Text).ToList();

    public static Task<IList<Tables.PackagePromotions_Extended>> Packages_GetPackagePromotionsAsync(string Package_Name = null, string Group_Name = null, string From_Feed_Name = null, string To_Feed_Name = null, string Version_Text = null)
        => Context.Default.Packages_GetPackagePromotionsAsync(Package_Name, Group_Name, From_Feed_Name, To_Feed_Name, Version_Text);

    /// <summary>
    /// All feed ids travel in one string, so they must be formatted the way the procedure splits
    /// them. Skip_Count and Take_Count are passed through unchecked, including negative values.
    /// </summary>
    public static IList<Tables.FeedPackageVersions_Extended> Packages_GetPackages(string FeedIds_Csv, string PackgeIdSearch_Text, YNIndicator? Cached_Indicator = null, YNIndicator? NoLicense_Indicator = null, string OrderBy_Name = null, YNIndicator? OrderByDesc_Indicator = null, int? Skip_Count = null, int? Take_Count = null)
        => Context.Default.Packages_GetPackages(FeedIds_Csv, PackgeIdSearch_Text, Cached_Indicator, NoLicense_Indicator, OrderBy_Name, OrderByDesc_Indicator, Skip_Count, Take_Count).ToList();

    public static Task<IList<Tables.FeedPackageVersions_Extended>> Packages_GetPackagesAsync(string FeedIds_Csv, string PackgeIdSearch_Text, YNIndicator? Cached_Indicator = null, YNIndicator? NoLicense_Indicator = null, string OrderBy_Name = null, YNIndicator? OrderByDesc_Indicator = null, int? Skip_Count = null, int? Take_Count = null)
        => Context.Default.Packages_GetPackagesAsync(FeedIds_Csv, PackgeIdSearch_Text, Cached_Indicator, NoLicense_Indicator, OrderBy_Name, OrderByDesc_Indicator, Skip_Count, Take_Count);

    /// <summary>
    /// Before_Date and UseOldTable_Indicator are optional and sent even when null.
    /// </summary>
    public static void Packages_PurgeDeleteRecords(int? Feed_Id, DateTime? Before_Date = null, YNIndicator? UseOldTable_Indicator = null)
        => Context.Default.Packages_PurgeDeleteRecords(Feed_Id, Before_Date, UseOldTable_Indicator);

    public static Task Packages_PurgeDeleteRecordsAsync(int? Feed_Id, DateTime? Before_Date = null, YNIndicator? UseOldTable_Indicator = null)
        => Context.Default.Packages_PurgeDeleteRecordsAsync(Feed_Id, Before_Date, UseOldTable_Indicator);

    /// <summary>
    /// Ten arguments of mostly string type go by position. Swapping two adjacent strings still
    /// compiles and stores values in the wrong columns. Named arguments avoid this.
    /// </summary>
    public static int? Packages_RecordPackageDeployment(int? feedId, string name = null, string group = null, string version = null, string applicationName = null, string url = null, string targetName = null, DateTime? date = null, string username = null, string description = null, int? PackageDeployment_Id = null)
        => Context.Default.Packages_RecordPackageDeployment(feedId, name, group, version, applicationName, url, targetName, date, username, description, PackageDeployment_Id);

    public static Task<int?> Packages_RecordPackageDeploymentAsync(int? feedId, string name = null, string group = null, string version = null, string applicationName = null, string url = null, string targetName = null, DateTime? date = null, string username = null, string description = null, int? PackageDeployment_Id = null)
        => Context.Default.Packages_RecordPackageDeploymentAsync(feedId, name, group, version, applicationName, url, targetName, date, username, description, PackageDeployment_Id);

    /// <summary>
    /// The generic entry type lets callers pass their own rows that implement IPackageLicenseEntry,
    /// without converting them first.
    /// </summary>
    public static void Packages_RecordPackageLicenses<TPackageLicenseEntry>(int? PackageVersion_Id, IEnumerable<TPackageLicenseEntry> Licenses_Table) where TPackageLicenseEntry : TableTypes.IPackageLicenseEntry
        => Context.Default.Packages_RecordPackageLicenses(PackageVersion_Id, Licenses_Table);

    public static Task Packages_RecordPackageLicensesAsync<TPackageLicenseEntry>(int? PackageVersion_Id, IEnumerable<TPackageLicenseEntry> Licenses_Table) where TPackageLicenseEntry : TableTypes.IPackageLicenseEntry
        => Context.Default.Packages_RecordPackageLicensesAsync(PackageVersion_Id, Licenses_Table);

    /// <summary>
    /// Seven required strings follow in fixed order. A swap such as From_Feed_Name with
    /// To_Feed_Name compiles silently, so named arguments are the safer choice.
    /// </summary>
    public static int? Packages_RecordPackagePromotion(string Package_Name, string Version_Text, string Group_Name, string From_Feed_Name, string To_Feed_Name, string PromotedBy_User_Name, string Comments_Text, string New_Version_Text = null, int? PackagePromotion_Id = null)
        => Context.Default.Packages_RecordPackagePromotion(Package_Name, Version_Text, Group_Name, From_Feed_Name, To_Feed_Name, PromotedBy_User_Name, Comments_Text, New_Version_Text, PackagePromotion_Id);

    public static Task<int?> Packages_RecordPackagePromotionAsync(string Package_Name, string Version_Text, string Group_Name, string From_Feed_Name, string To_Feed_Name, string PromotedBy_User_Name, string Comments_Text, string New_Version_Text = null, int? PackagePromotion_Id = null)
        => Context.Default.Packages_RecordPackagePromotionAsync(Package_Name, Version_Text, Group_Name, From_Feed_Name, To_Feed_Name, PromotedBy_User_Name, Comments_Text, New_Version_Text, PackagePromotion_Id);

    partial class Context
    {
        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Packages_CreateOrUpdateInstallInstructions(
                int? Feed_Id,
                string PackageInstallInstruction_Name = null,
                string PackageInstallInstruction_Instructions = null,
                int? PackageInstallInstruction_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageInstallInstruction_Name", DbType.String, -1, ParameterDirection.Input, PackageInstallInstruction_Name),
                    new GenericDbParameter("@PackageInstallInstruction_Instructions", DbType.String, -1, ParameterDirection.Input, PackageInstallInstruction_Instructions),
                    new GenericDbParameter("@PackageInstallInstruction_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PackageInstallInstruction_Id),
                };
            }
            public static GenericDbParameter[] Packages_DeleteInstallInstruction(
                int? PackageInstallInstruction_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@PackageInstallInstruction_Id", DbType.Int32, -1, ParameterDirection.Input, PackageInstallInstruction_Id),
                };
            }
            /// <summary>
            /// Both ids are sent as separate Int32 inputs. Nothing here checks them for null.
            /// </summary>
            public static GenericDbParameter[] Packages_DeletePackageLicense(
                int? PackageVersion_Id,
                int? License_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@License_Id", DbType.Int32, -1, ParameterDirection.Input, License_Id),
                };
            }
            /// <summary>
            /// Delete_Count is the only InputOutput parameter. The other two are inputs, and a null
            /// indicator is still sent.
            /// </summary>
            public static GenericDbParameter[] Packages_GetDeletedPackageCount(
                int? Feed_Id,
                YNIndicator? UseOldTable_Indicator = null,
                int? Delete_Count = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@UseOldTable_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, UseOldTable_Indicator),
                    new GenericDbParameter("@Delete_Count", DbType.Int32, -1, ParameterDirection.InputOutput, Delete_Count),
                };
            }
            /// <summary>
            /// Since_Date is optional and sent as a DateTime parameter even when null.
            /// </summary>
            public static GenericDbParameter[] Packages_GetDeletedPackages(
                int? Feed_Id,
                DateTime? Since_Date = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Since_Date", DbType.DateTime, -1, ParameterDirection.Input, Since_Date),
                };
            }
            public static GenericDbParameter[] Packages_GetDeletedPackages23(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// The instruction id is a plain input here, unlike in the create-or-update call, where
            /// it is InputOutput.
            /// </summary>
            public static GenericDbParameter[] Packages_GetInstallInstructions(
                int? Feed_Id,
                int? PackageInstallInstruction_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageInstallInstruction_Id", DbType.Int32, -1, ParameterDirection.Input, PackageInstallInstruction_Id),
                };
            }
        }
    }
}
