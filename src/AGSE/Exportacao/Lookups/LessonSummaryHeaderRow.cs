/*
 * Plain data row describing the header of a lesson summary. It records where and when the lesson
 * was given, by whom, and for which class, subject and shift. When the lesson replaced another
 * one, it also records the teacher and the class offer that were replaced.
 */
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using ServiceStack.Text;
using System;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class LessonSummaryHeaderRow
    {
        public int FK_Escola { get; set; }
        public int MatrizCurricularId { get; set; }
        public int Fk_TipoDisciplina { get; set; }
        public string TipoDisciplinaSecundario { get; set; }

        public bool SemNumeracao { get; set; }
        public bool NumeracaoCanceladaPelaGestao { get; set; }
        public int pk_professorsumario { get; set; }
        public DateTime DataSumario { get; set; }
        /// <summary>
        /// Start and end times are kept as text, not as time values.
        /// </summary>
        public String HoraInicio { get; set; }
        public String HoraTermo { get; set; }
        public String DescricaoSumario { get; set; }
        /// <summary>
        /// The app is held as a raw int, not as AppItem.
        /// </summary>
        public int App { get; set; }
        public int Pk_Turma { get; set; } // idTurmaSumario
        public int FK_Ano { get; set; } // ano escolar
        public int Fk_Professor { get; set; } // id professor
        public int Fk_Disciplina { get; set; } // idDisciplinaSumario
        public int Fk_GrupoOpcaoDisciplinar { get; set; } // idGrupoOpcaoSumario
        public int Turno { get; set; }
        public int FK_ProfessorQueFoiSubstituido { get; set; }   // id do docente substituido
        public int FK_OfertaTurnoDiscSubstituida { get; set; }   // oferta de turma substituída
        public int FK_OfertaTurno { get; set; } // id oferta turma original
        /// <summary>
        /// Nullable, so a summary without a write timestamp keeps null here.
        /// </summary>
        public DateTime? DataEscrita { get; set; }   // data e hora de escrita do sumario
    }
}
