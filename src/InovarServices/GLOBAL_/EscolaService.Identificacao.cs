using System;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_
{
    public partial class EscolaService
    {
        /// <summary>The MISI code of a school of the group.</summary>
        public int DaCodigoEscolaMISI(int pkEscolaAgrupamento)
        {
            var dt = SQL.Q(BdItem.Ident, "SELECT CodigoEscolaMISI FROM D_EscolasAgrupamento WHERE PK_EscolaAgrupamento = @pk", SQL.Parameter("pk", pkEscolaAgrupamento));
            // Both a missing school and a NULL code give 0, so 0 means "no MISI code".
            return dt.Rows.Count == 0 || dt.Rows[0].IsNull(0) ? 0 : Convert.ToInt32(dt.Rows[0][0]);
        }

        /// <summary>The name of the school with the MISI code.</summary>
        public string DaNomeEscolaMISI(int codigoEscolaMISI)
        {
            var dt = SQL.Q(BdItem.Ident, "SELECT NomeEscola FROM D_EscolasAgrupamento WHERE CodigoEscolaMISI = @codigo", SQL.Parameter("codigo", codigoEscolaMISI));
            // When several schools share the code, the first row the database returns is used.
            return dt.Rows.Count == 0 ? "" : Convert.ToString(dt.Rows[0][0]);
        }

        /// <summary>The organic unit's NIF (Escola of the regular school), else that of the professional school.</summary>
        public static string GetNIFEscolaComFallbackProfissional(int pkEscola)
        {
            var dt = SQL.Q(BdItem.Ident, "SELECT Nif FROM Escola WHERE PK_Escola = @pk", SQL.Parameter("pk", pkEscola));
            var nif = dt.Rows.Count == 0 ? "" : Convert.ToString(dt.Rows[0][0]);
            // The professional database is asked only when the identity NIF is blank and the
            // professional subsystem is present, with the same PK_Escola.
            if (string.IsNullOrWhiteSpace(nif) && SubSistema.TemProfissional(false))
            {
                dt = SQL.Q(BdItem.Profissional, "SELECT Nif FROM Escola WHERE PK_Escola = @pk", SQL.Parameter("pk", pkEscola));
                nif = dt.Rows.Count == 0 ? "" : Convert.ToString(dt.Rows[0][0]);
            }
            // The NIF is always returned trimmed.
            return (nif ?? "").Trim();
        }
    }
}
