using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// These wrappers always run on Context.Default. All six values go as strings, so the IP
    /// address and user agent are sent as text exactly as given.
    /// </summary>
    public static void PackageDownloads_AddDownload(string Feed_Name, string Package_Id, string Version_Text, string User_Name, string IP_Address, string UserAgent_Name)
        => Context.Default.PackageDownloads_AddDownload(Feed_Name, Package_Id, Version_Text, User_Name, IP_Address, UserAgent_Name);

    public static Task PackageDownloads_AddDownloadAsync(string Feed_Name, string Package_Id, string Version_Text, string User_Name, string IP_Address, string UserAgent_Name)
        => Context.Default.PackageDownloads_AddDownloadAsync(Feed_Name, Package_Id, Version_Text, User_Name, IP_Address, UserAgent_Name);

    /// <summary>
    /// Takes the same feed, package and version triple as the download lookups below.
    /// </summary>
    public static void PackageDownloads_DeleteFakeDownloads(string Feed_Name, string Package_Id, string Version_Text)
        => Context.Default.PackageDownloads_DeleteFakeDownloads(Feed_Name, Package_Id, Version_Text);

    public static Task PackageDownloads_DeleteFakeDownloadsAsync(string Feed_Name, string Package_Id, string Version_Text)
        => Context.Default.PackageDownloads_DeleteFakeDownloadsAsync(Feed_Name, Package_Id, Version_Text);

    /// <summary>
    /// Version_Text and Downloads_Count default to null and are still sent, as null parameters.
    /// ToList turns the enumerated rows into a list.
    /// </summary>
    public static IList<Tables.PackageDownloads> PackageDownloads_GetDownloads(string Feed_Name, string Package_Id, string Version_Text = null, int? Downloads_Count = null)
        => Context.Default.PackageDownloads_GetDownloads(Feed_Name, Package_Id, Version_Text, Downloads_Count).ToList();

    public static Task<IList<Tables.PackageDownloads>> PackageDownloads_GetDownloadsAsync(string Feed_Name, string Package_Id, string Version_Text = null, int? Downloads_Count = null)
        => Context.Default.PackageDownloads_GetDownloadsAsync(Feed_Name, Package_Id, Version_Text, Downloads_Count);

    partial class Context
    {
        private static partial class ArgFactory
        {
            /// <summary>
            /// Parameter names and order match the wrapper signatures one for one.
            /// </summary>
            public static GenericDbParameter[] PackageDownloads_AddDownload(
                string Feed_Name,
                string Package_Id,
                string Version_Text,
                string User_Name,
                string IP_Address,
                string UserAgent_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Name", DbType.String, -1, ParameterDirection.Input, Feed_Name),
                    new GenericDbParameter("@Package_Id", DbType.String, -1, ParameterDirection.Input, Package_Id),
                    new GenericDbParameter("@Version_Text", DbType.String, -1, ParameterDirection.Input, Version_Text),
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                    new GenericDbParameter("@IP_Address", DbType.String, -1, ParameterDirection.Input, IP_Address),
                    new GenericDbParameter("@UserAgent_Name", DbType.String, -1, ParameterDirection.Input, UserAgent_Name),
                };
            }
            public static GenericDbParameter[] PackageDownloads_DeleteFakeDownloads(
                string Feed_Name,
                string Package_Id,
                string Version_Text)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Name", DbType.String, -1, ParameterDirection.Input, Feed_Name),
                    new GenericDbParameter("@Package_Id", DbType.String, -1, ParameterDirection.Input, Package_Id),
                    new GenericDbParameter("@Version_Text", DbType.String, -1, ParameterDirection.Input, Version_Text),
                };
            }
            /// <summary>
            /// Downloads_Count is the only integer parameter here; the rest are strings.
            /// </summary>
            public static GenericDbParameter[] PackageDownloads_GetDownloads(
                string Feed_Name,
                string Package_Id,
                string Version_Text = null,
                int? Downloads_Count = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Name", DbType.String, -1, ParameterDirection.Input, Feed_Name),
                    new GenericDbParameter("@Package_Id", DbType.String, -1, ParameterDirection.Input, Package_Id),
                    new GenericDbParameter("@Version_Text", DbType.String, -1, ParameterDirection.Input, Version_Text),
                    new GenericDbParameter("@Downloads_Count", DbType.Int32, -1, ParameterDirection.Input, Downloads_Count),
                };
            }
        }
    }
}
