using System.Data;
using System.Data.SqlClient;
using System.Linq;
using InovarMais.Core.Shared;

namespace InovarMais.Core
{
    public static partial class SQL
    {
        /// <summary>The form that passes EmptyParam before the parameters: they are all the command's parameters.</summary>
        public static DataTable Q(BdItem bd, string sql, SqlParameter[] primeiros, params SqlParameter[] parameters)
        {
            // Either array may be null and is then replaced by EmptyParam; the primeiros always
            // come first in the joined list.
            return Q(bd, sql, (primeiros ?? EmptyParam).Concat(parameters ?? EmptyParam).ToArray());
        }
    }
}
