using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        public int? Variables_CreateOrUpdateVariable(string Variable_Name = null, string ValueType_Code = null, VarBinaryInput Variable_Value = default, int? feedId = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null, int? variableId = null)
        {
            return this.ExecuteScalar<int?>("Variables_CreateOrUpdateVariable", ArgFactory.Variables_CreateOrUpdateVariable(Variable_Name, ValueType_Code, Variable_Value, feedId, Sensitive_Indicator, EvaluateVariables_Indicator, variableId), 6);
        }
        public Task<int?> Variables_CreateOrUpdateVariableAsync(string Variable_Name = null, string ValueType_Code = null, VarBinaryInput Variable_Value = default, int? feedId = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null, int? variableId = null)
        {
            return this.ExecuteScalarAsync<int?>("Variables_CreateOrUpdateVariable", ArgFactory.Variables_CreateOrUpdateVariable(Variable_Name, ValueType_Code, Variable_Value, feedId, Sensitive_Indicator, EvaluateVariables_Indicator, variableId), 6);
        }
        /// <summary>
        /// Nothing here checks Variable_Id for null; it goes to the procedure as given.
        /// </summary>
        public void Variables_DeleteVariable(int? Variable_Id)
        {
            this.ExecuteNonQuery("Variables_DeleteVariable", ArgFactory.Variables_DeleteVariable(Variable_Id));
        }
        public Task Variables_DeleteVariableAsync(int? Variable_Id)
        {
            return this.ExecuteNonQueryAsync("Variables_DeleteVariable", ArgFactory.Variables_DeleteVariable(Variable_Id));
        }
        public Tables.Variables Variables_GetVariable(int? Variable_Id)
        {
            return this.ExecuteRow<Tables.Variables>("Variables_GetVariable", ArgFactory.Variables_GetVariable(Variable_Id));
        }
        public Task<Tables.Variables> Variables_GetVariableAsync(int? Variable_Id)
        {
            return this.ExecuteRowAsync<Tables.Variables>("Variables_GetVariable", ArgFactory.Variables_GetVariable(Variable_Id));
        }
        public IEnumerable<Tables.Variables> Variables_GetVariables()
        {
            return this.EnumerateTable<Tables.Variables>("Variables_GetVariables", ArgFactory.Variables_GetVariables());
        }
        public Task<IList<Tables.Variables>> Variables_GetVariablesAsync()
        {
            return this.ExecuteTableAsync<Tables.Variables>("Variables_GetVariables", ArgFactory.Variables_GetVariables());
        }
        public IEnumerable<Tables.Variables> Variables_GetVariablesAccessibleFromScope(int? Feed_Id, string Value1, YNIndicator? Value2)
        {
            return this.EnumerateTable<Tables.Variables>("Variables_GetVariablesAccessibleFromScope", ArgFactory.Variables_GetVariablesAccessibleFromScope(Feed_Id, Value1, Value2));
        }
        public Task<IList<Tables.Variables>> Variables_GetVariablesAccessibleFromScopeAsync(int? Feed_Id, string Value1, YNIndicator? Value2)
        {
            return this.ExecuteTableAsync<Tables.Variables>("Variables_GetVariablesAccessibleFromScope", ArgFactory.Variables_GetVariablesAccessibleFromScope(Feed_Id, Value1, Value2));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Variables_CreateOrUpdateVariable(
                string Variable_Name = null,
                string ValueType_Code = null,
                VarBinaryInput Variable_Value = default,
                int? Feed_Id = null,
                YNIndicator? Sensitive_Indicator = null,
                YNIndicator? EvaluateVariables_Indicator = null,
                int? Variable_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Variable_Name", DbType.String, -1, ParameterDirection.Input, Variable_Name),
                    new GenericDbParameter("@ValueType_Code", DbType.String, -1, ParameterDirection.Input, ValueType_Code),
                    new GenericDbParameter("@Variable_Value", DbType.Binary, -1, ParameterDirection.Input, Variable_Value),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Sensitive_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Sensitive_Indicator),
                    new GenericDbParameter("@EvaluateVariables_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, EvaluateVariables_Indicator),
                    new GenericDbParameter("@Variable_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Variable_Id),
                };
            }
            public static GenericDbParameter[] Variables_DeleteVariable(
                int? Variable_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Variable_Id", DbType.Int32, -1, ParameterDirection.Input, Variable_Id),
                };
            }
            public static GenericDbParameter[] Variables_GetVariable(
                int? Variable_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Variable_Id", DbType.Int32, -1, ParameterDirection.Input, Variable_Id),
                };
            }
            /// <summary>
            /// Variables_GetVariables takes no parameters, so a shared empty array is returned.
            /// </summary>
            public static GenericDbParameter[] Variables_GetVariables()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Variables_GetVariablesAccessibleFromScope(
                int? Feed_Id,
                string Value1,
                YNIndicator? Value2)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Value2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value2),
                };
            }
        }
    }
}
