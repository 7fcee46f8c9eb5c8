/*
 * Finds one subject's final grade for an enrolment by joining the enrolment's lines, through their
 * shift, curricular offer and curricular matrix, to the subject.
 */
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.EnsinoBasico
{
    public partial class ExamesService
    {
        public partial class NotaFinalDisciplina
        {
            public string NotaFinal { get; set; }
        }

        /// <summary>The final grade of the subject in the enrolment: the third term's grade (M_LinhaMatriculaNotas.Nota3P), "" without one.</summary>
        public NotaFinalDisciplina GetFinalScore(int idMatricula, int idDisciplina)
        {
            // Only the first cell is used; if several lines of the enrolment reach the subject,
            // the query has no ORDER BY, so which grade wins depends on the order the database
            // returns.
            var nota = SQL.Q(BdItem.Regular, "SELECT n.Nota3P FROM M_LinhaMatricula lm JOIN M_LinhaMatriculaNotas n ON n.FK_LinhaMatricula = lm.PK_LinhaMatricula JOIN M_OfertaTurno ot ON lm.FK_OfertaTurno = ot.PK_OfertaTurno JOIN M_OfertaCurricular oc ON ot.FK_OfertaCurricular = oc.PK_OfertaCurricular JOIN C_MatrizCurricular mc ON oc.FK_MatrizCurricular = mc.PK_MatrizCurricular WHERE lm.FK_Matricula = @m AND mc.FK_Disciplina = @d",
                SQL.Parameter("m", idMatricula), SQL.Parameter("d", idDisciplina)).FirstCell("");
            return new NotaFinalDisciplina { NotaFinal = nota ?? "" };
        }
    }
}
