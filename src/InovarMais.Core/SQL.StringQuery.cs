using System.Data;
using System.Data.SqlClient;
using InovarMais.Core.Shared;

namespace InovarMais.Core
{
    public static partial class SQL
    {
        /// <summary>The query written first: <c>sql.Q(bd, parameters)</c> is <c>SQL.Q(bd, sql, parameters)</c>.</summary>
        public static DataTable Q(this string sql, BdItem bd, params SqlParameter[] parameters)
        {
            // As an extension on string, a null sql is not rejected here and is handed on to SQL.Q
            // as it is.
            return Q(bd, sql, parameters);
        }
    }
}
