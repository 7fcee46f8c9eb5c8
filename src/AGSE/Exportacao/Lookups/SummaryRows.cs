/*
 * Plain data shapes for summary export. One row describes a lesson summary with its school,
 * discipline, teacher, date and time fields. The other ties a summary to a student and enrolment
 * line through pk_professorsumario and App.
 */
using System;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    /// <summary>
    /// App, Pk_Turma, Fk_Disciplina and Fk_GrupoOpcaoDisciplinar line up with the key parts used by
    /// the lookups in this namespace. App is a plain int rather than AppItem, and HoraInicio and
    /// HoraTermo are kept as strings, not time values.
    /// </summary>
    public class LessonSummaryRow
    {
        public string CodigoEscolaMISI { get; set; }
        public int CodigoMISI { get; set; }
        public string ParametroDisciplinaMISI { get; set; }
        public int Fk_TipoDisciplina { get; set; }
        public string TipoDisciplinaSecundario { get; set; }
        public int pk_professorsumario { get; set; }
        public DateTime DataSumario { get; set; }
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
        public string DescricaoSumario { get; set; }
        public int NumeroContribuinte { get; set; }
        public string Nome { get; set; }
        public string ID_IGEFE { get; set; }
        public int pk_linhamatricula { get; set; }
        public string DisciplinaIgefe { get; set; }
        public int App { get; set; }
        public int Pk_Turma { get; set; }
        public int FK_Ano { get; set; }
        public int Fk_Professor { get; set; }
        public int Fk_Disciplina { get; set; }
        public int Fk_GrupoOpcaoDisciplinar { get; set; }
        public int Turno { get; set; }
        public bool SemNumeracao { get; set; }
        public bool NumeracaoCanceladaPelaGestao { get; set; }
        public string Codigo { get; set; }
    }

    /// <summary>
    /// Shares pk_professorsumario and App with LessonSummaryRow, so each student row can be matched
    /// to its summary on that pair.
    /// </summary>
    public class StudentSummaryRow
    {
        public int pk_professorsumario { get; set; }
        public int App { get; set; }
        public int FK_Aluno { get; set; }
        public int pk_linhamatricula { get; set; }
    }
}
