/*
 * Records package downloads, deletes downloads that the procedure treats as fake, and reads
 * download rows, each through a stored procedure of the same name. Every method builds its
 * arguments with the matching ArgFactory method and hands the procedure name and those arguments
 * to a context helper. A synchronous method and its Async twin therefore send exactly the same
 * call, and they must be changed together.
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
		/// Writes one download row from six text values, forwarded in the order feed, package,
		/// version, user, address and user agent; nothing is returned to the caller.
		/// </summary>
		public void PackageDownloads_AddDownload(string Feed_Name, string Package_Id, string Version_Text, string User_Name, string IP_Address, string UserAgent_Name)
		{
			this.ExecuteNonQuery("PackageDownloads_AddDownload", ArgFactory.PackageDownloads_AddDownload(Feed_Name, Package_Id, Version_Text, User_Name, IP_Address, UserAgent_Name));
		}
		/// <summary>
		/// The arguments are built before the task exists, and the method is not async. An
		/// exception from ArgFactory therefore reaches the caller directly rather than through the
		/// returned task.
		/// </summary>
		public Task PackageDownloads_AddDownloadAsync(string Feed_Name, string Package_Id, string Version_Text, string User_Name, string IP_Address, string UserAgent_Name)
		{
			return this.ExecuteNonQueryAsync("PackageDownloads_AddDownload", ArgFactory.PackageDownloads_AddDownload(Feed_Name, Package_Id, Version_Text, User_Name, IP_Address, UserAgent_Name));
		}
		public void PackageDownloads_DeleteFakeDownloads(string Feed_Name, string Package_Id, string Version_Text)
		{
			this.ExecuteNonQuery("PackageDownloads_DeleteFakeDownloads", ArgFactory.PackageDownloads_DeleteFakeDownloads(Feed_Name, Package_Id, Version_Text));
		}
		public Task PackageDownloads_DeleteFakeDownloadsAsync(string Feed_Name, string Package_Id, string Version_Text)
		{
			return this.ExecuteNonQueryAsync("PackageDownloads_DeleteFakeDownloads", ArgFactory.PackageDownloads_DeleteFakeDownloads(Feed_Name, Package_Id, Version_Text));
		}
		/// <summary>
		/// Downloads_Count is optional, and its null default is passed to the procedure as it is
		/// rather than being replaced with a number here.
		/// </summary>
		public IEnumerable<Tables.PackageDownloads> PackageDownloads_GetDownloads(string Feed_Name, string Package_Id, string Version_Text, int? Downloads_Count = default)
		{
			return this.EnumerateTable<Tables.PackageDownloads>("PackageDownloads_GetDownloads", ArgFactory.PackageDownloads_GetDownloads(Feed_Name, Package_Id, Version_Text, Downloads_Count));
		}
		/// <summary>
		/// Unlike the synchronous version, which returns an IEnumerable from EnumerateTable, this
		/// one completes with an IList from ExecuteTableAsync.
		/// </summary>
		public Task<IList<Tables.PackageDownloads>> PackageDownloads_GetDownloadsAsync(string Feed_Name, string Package_Id, string Version_Text, int? Downloads_Count = default)
		{
			return this.ExecuteTableAsync<Tables.PackageDownloads>("PackageDownloads_GetDownloads", ArgFactory.PackageDownloads_GetDownloads(Feed_Name, Package_Id, Version_Text, Downloads_Count));
		}
	}
}
