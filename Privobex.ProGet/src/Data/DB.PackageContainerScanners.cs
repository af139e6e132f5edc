using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// These static shortcuts always run on Context.Default. To use a different context, call the
    /// Context instance methods directly.
    /// </summary>
    public static void PackageContainerScanners_DeleteScanner(int? PackageContainerScanner_Id)
        => Context.Default.PackageContainerScanners_DeleteScanner(PackageContainerScanner_Id);

    public static Task PackageContainerScanners_DeleteScannerAsync(int? PackageContainerScanner_Id)
        => Context.Default.PackageContainerScanners_DeleteScannerAsync(PackageContainerScanner_Id);

    /// <summary>
    /// ToList collects the enumerated rows into the IList this wrapper returns, so the caller gets
    /// every row at once.
    /// </summary>
    public static IList<Tables.PackageContainerScanners> PackageContainerScanners_GetScanners(int? Feed_Id = null)
        => Context.Default.PackageContainerScanners_GetScanners(Feed_Id).ToList();

    /// <summary>
    /// The async path already yields a list, so it is returned as is.
    /// </summary>
    public static Task<IList<Tables.PackageContainerScanners>> PackageContainerScanners_GetScannersAsync(int? Feed_Id = null)
        => Context.Default.PackageContainerScanners_GetScannersAsync(Feed_Id);

    partial class Context
    {
        public void PackageContainerScanners_DeleteScanner(int? PackageContainerScanner_Id)
        {
            this.ExecuteNonQuery("PackageContainerScanners_DeleteScanner", ArgFactory.PackageContainerScanners_DeleteScanner(PackageContainerScanner_Id));
        }
        public Task PackageContainerScanners_DeleteScannerAsync(int? PackageContainerScanner_Id)
        {
            return this.ExecuteNonQueryAsync("PackageContainerScanners_DeleteScanner", ArgFactory.PackageContainerScanners_DeleteScanner(PackageContainerScanner_Id));
        }
        public IEnumerable<Tables.PackageContainerScanners> PackageContainerScanners_GetScanners(int? Feed_Id = null)
        {
            return this.EnumerateTable<Tables.PackageContainerScanners>("PackageContainerScanners_GetScanners", ArgFactory.PackageContainerScanners_GetScanners(Feed_Id));
        }
        public Task<IList<Tables.PackageContainerScanners>> PackageContainerScanners_GetScannersAsync(int? Feed_Id = null)
        {
            return this.ExecuteTableAsync<Tables.PackageContainerScanners>("PackageContainerScanners_GetScanners", ArgFactory.PackageContainerScanners_GetScanners(Feed_Id));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] PackageContainerScanners_CreateOrUpdateScanner(
                string Value0,
                int? PackageContainerScanner_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Value0", DbType.String, -1, ParameterDirection.Input, Value0),
                    new GenericDbParameter("@PackageContainerScanner_Id", DbType.Int32, -1, ParameterDirection.Input, PackageContainerScanner_Id),
                };
            }
            public static GenericDbParameter[] PackageContainerScanners_DeleteScanner(
                int? PackageContainerScanner_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@PackageContainerScanner_Id", DbType.Int32, -1, ParameterDirection.Input, PackageContainerScanner_Id),
                };
            }
            /// <summary>
            /// Feed_Id defaults to null and is always sent, even when null.
            /// </summary>
            public static GenericDbParameter[] PackageContainerScanners_GetScanners(
                int? Feed_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
        }
    }
}
