using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarDal.DALMISI;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_
{
    public partial class MISIService
    {
        /// <summary>The MISI subject catalogue, to be loaded by the caller.</summary>
        public DisciplinasMISICollection DaListaDisciplinasMISI_Collection()
        {
            return new DisciplinasMISICollection();
        }

        /// <summary>Brings the professional class's rows of D_DisciplinaTurmaMISI (AppItem 1) in line with its subjects with
        /// hours: adds the missing ones (MISI code and parameter from the subject, sent to MISI when the code is in the
        /// catalogue) and deletes those of subjects the class no longer has.</summary>
        public void CriaApagaRegistosTabelaDisciplinasTurmaMISI_Profissional(int idTurma, List<DisciplinasMISI> catalogo, string utilizador)
        {
            // Only offers with a non-zero CargaHoraria count as subjects of the class. DISTINCT
            // folds the repeated rows that several offers of the same matriz produce.
            var disciplinas = SQL.Q(BdItem.Profissional, "SELECT DISTINCT mc.PK_MatrizCurricular, d.Cod_MISI, d.ParametroDisciplinaMISI FROM M_OfertaCurricular oc "
                + "JOIN C_DistribuicaoCurricular dc ON oc.FK_DistribuicaoCurricular = dc.PK_DistribuicaoCurricular JOIN C_MatrizCurricular mc ON dc.FK_MatrizCurricular = mc.PK_MatrizCurricular "
                + "JOIN C_Disciplina d ON mc.FK_Disciplina = d.PK_Disciplina WHERE oc.FK_Turma = @turma AND oc.CargaHoraria <> 0", SQL.Parameter("turma", idTurma)).Rows.Cast<DataRow>().ToList();
            // Only the class's AppItem 1 rows are read; the inserts and the delete below touch the
            // same set.
            var existentes = SQL.Q(BdItem.Regular, "SELECT FK_MatrizCurricular FROM D_DisciplinaTurmaMISI WHERE FK_Turma = @turma AND AppItem = 1", SQL.Parameter("turma", idTurma)).Distinct("FK_MatrizCurricular");
            // Codes are trimmed on both sides so padding does not block a match. A null catalogue
            // means nothing is marked for export.
            var codigos = new HashSet<string>((catalogo ?? new List<DisciplinasMISI>()).Select(c => (c.Codigo ?? "").Trim()));
            // Rows that already exist are left as they are: their code, parameter and export flag
            // are not refreshed.
            foreach (var d in disciplinas.Where(d => !existentes.Contains(d.Try("PK_MatrizCurricular", 0))))
            {
                var codigo = d.Try("Cod_MISI", "").Trim();
                // A blank MISI code is stored as NULL.
                SQL.X(BdItem.Regular, "INSERT INTO D_DisciplinaTurmaMISI (FK_MatrizCurricular, FK_Turma, AppItem, CodigoMISI, ParametroDisciplinaMISI, ExportarParaMISI, ModifiedBy) VALUES (@matriz, @turma, 1, @codigo, @parametro, @exportar, @por)",
                    SQL.Parameter("matriz", d.Try("PK_MatrizCurricular", 0)), SQL.Parameter("turma", idTurma), SQL.Parameter("codigo", codigo == "" ? null : codigo),
                    SQL.Parameter("parametro", d.Try<string>("ParametroDisciplinaMISI", null)), SQL.Parameter("exportar", codigos.Contains(codigo)), SQL.Parameter("por", utilizador));
            }
            var matrizes = disciplinas.Select(d => d.Try("PK_MatrizCurricular", 0)).ToList();
            // This runs after the inserts, and the NOT IN list holds every current matriz, so new
            // rows survive. With no subjects the clause is dropped and all of the class's AppItem
            // 1 rows are deleted.
            SQL.X(BdItem.Regular, "DELETE FROM D_DisciplinaTurmaMISI WHERE FK_Turma = @turma AND AppItem = 1"
                + (matrizes.Count > 0 ? " AND FK_MatrizCurricular NOT IN (" + string.Join(",", matrizes) + ")" : ""), SQL.Parameter("turma", idTurma));
        }
    }
}
