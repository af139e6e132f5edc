using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        /// <summary>
        /// Runs MarketplaceExtensionIds_EnsureExtensionId for one package name id. The nullable id
        /// is forwarded unchecked. The call returns nothing, so the caller gets no resulting id
        /// back.
        /// </summary>
        public void MarketplaceExtensionIds_EnsureExtensionId(int? PackageName_Id)
        {
            this.ExecuteNonQuery("MarketplaceExtensionIds_EnsureExtensionId", ArgFactory.MarketplaceExtensionIds_EnsureExtensionId(PackageName_Id));
        }
        public Task MarketplaceExtensionIds_EnsureExtensionIdAsync(int? PackageName_Id)
        {
            return this.ExecuteNonQueryAsync("MarketplaceExtensionIds_EnsureExtensionId", ArgFactory.MarketplaceExtensionIds_EnsureExtensionId(PackageName_Id));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] MarketplaceExtensionIds_EnsureExtensionId(
                int? PackageName_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                };
            }
        }
    }
}
