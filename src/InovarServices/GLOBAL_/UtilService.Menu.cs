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
            return SQL.Q(BdItem.Ident, "SELECT PKTipoIdent, TipoIdent FROM TipoIdentificacao ORDER BY " + (ordenarPorNome ? "TipoIdent" : "PKTipoIdent"), SQL.EmptyParam);
        }
    }
}
