using System;
using InovarMais.Core.Shared;

namespace InovarServices.Horarios
{
    /// <summary>One dated occurrence of a timetable slot (a lesson, or a cargo when FK_ProfessorActividadeNaoLectiva &gt; 0).</summary>
    public partial class HorarioEvento
    {
        public int PK_Horario { get; set; }
        public AppItem AplicacaoOrigem { get; set; }
        public int FK_Turma { get; set; }
        public int FK_Disciplina { get; set; }
        public int FK_Professor { get; set; }
        public int IdMatrizCurricular { get; set; }
        public int NumeroTurno { get; set; }
        public int FK_ProfessorActividadeNaoLectiva { get; set; }
        public int FK_GrupoOpcaoDisciplinar { get; set; }
        public int FK_TipoDisciplina { get; set; }
        public DateTime Dia { get; set; }
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
        public string Sala { get; set; }
        public DocenteEvento Docente { get; set; } = new DocenteEvento();
    }

    /// <summary>The teacher of an occurrence: NIF, the assignment period and, for a substitute, the reason.</summary>
    public partial class DocenteEvento
    {
        public string NIF { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public int? IdMotivoSubstituicao { get; set; }
    }

    /// <summary>A lesson read from the timetable program (Untis): teacher code in, Inovar ids out.</summary>
    public partial class TuploAula
    {
        public string ProfessorIn { get; set; }
        public int TurmaOut { get; set; }
        public int DisciplinaOut { get; set; }
        public int ProfessorOut { get; set; }
        public int Turno { get; set; }
        public DayOfWeek Dia { get; set; }
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
    }
}
