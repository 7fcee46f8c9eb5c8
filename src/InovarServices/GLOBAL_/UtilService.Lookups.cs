using System.Collections.Generic;
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_
{
    public partial class UtilService
    {
        /// <summary>The identity document types (table TipoIdentificacao of the identity database): PKTipoIdent, TipoIdent; ordered by name when asked.</summary>
        public DataTable DaTipoIdentificacao(bool ordenarPorNome)
        {
            // Only one of two fixed column names ever enters the ORDER BY.
            return SQL.Q(BdItem.Ident, "SELECT PKTipoIdent, TipoIdent FROM TipoIdentificacao ORDER BY " + (ordenarPorNome ? "TipoIdent" : "PKTipoIdent"), SQL.EmptyParam);
        }

        /// <summary>The postal code 0000-000 in the MISI table (T_CODIGOS_POSTAIS): [id, localidade]; empty when it does not exist.</summary>
        public List<string> ValidaCodigoPostal(string cp4, string cp3)
        {
            // Both parts are trimmed and null becomes "". When several rows share the code, TOP 1
            // with ORDER BY ID takes the lowest ID.
            var dt = SQL.Q(BdItem.DB_MISI, "SELECT TOP 1 ID, Localidade FROM T_CODIGOS_POSTAIS WHERE Codigo = @cp4 AND CP3 = @cp3 ORDER BY ID",
                SQL.Parameter("cp4", (cp4 ?? "").Trim()), SQL.Parameter("cp3", (cp3 ?? "").Trim()));
            var lista = new List<string>();
            // The list has either no items or two: [0] is ID and [1] is Localidade.
            if (dt.Rows.Count > 0)
            {
                lista.Add(dt.Rows[0]["ID"].ToString());
                lista.Add(dt.Rows[0]["Localidade"].ToString());
            }
            return lista;
        }
    }
}
