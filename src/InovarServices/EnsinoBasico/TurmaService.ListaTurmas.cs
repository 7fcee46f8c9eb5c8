/*
 * Lists the regular classes of a school year, ordered by designation. The list joins across
 * databases to the identity database's school-year names to give each class the level of teaching.
 */
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.GLOBAL_.Profissional;

namespace InovarServices.EnsinoBasico
{
    public partial class TurmaService
    {
        /// <summary>The regular classes of the year, with the level of teaching of their school year (D_NomeAnoEscolar).</summary>
        public List<TurmaLista> DaListaTurmas(int idEscola, int anoLetivo)
        {
            // The school-year table lives in the identity database, so its database name is
            // spliced into the FROM clause. The LEFT JOIN keeps classes whose year has no match;
            // their FK_NivelEnsino comes back null.
            var sql = "SELECT t.PK_Turma, t.Designacao NomeTurmaComNomeAnoEscolar, a.FK_NivelEnsino FROM M_Turma t LEFT JOIN "
                + SQL.GetBdName(BdItem.Ident) + ".dbo.D_NomeAnoEscolar a ON a.PK_NomeAnoEscolar = t.FK_Ano WHERE t.AnoLectivo = @ano ORDER BY t.Designacao";
            // The aliases match the TurmaLista properties that ToTypedList fills.
            return SQL.Q(BdItem.Regular, sql, SQL.Parameter("ano", anoLetivo)).ToTypedList<TurmaLista>();
        }
    }
}
