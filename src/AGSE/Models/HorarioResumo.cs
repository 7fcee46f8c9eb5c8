/*
 * Data shapes for timetables and their teaching needs: a summary per timetable, totals per group,
 * needs per class and subject, and a full timetable holding its teachers, general data, events and
 * each event's dated lessons. The classes only hold values; nothing here keeps related fields
 * consistent.
 */
using galnevex.Services.Models;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Models
{
    public class DadosTurma
    {
        public int IdTurma { get; set; }

        public string NomeTurma { get; set; }

        public int IdNivelEnsino { get; set; }
    }

    public class ProfessorTurmaGrupo
    {
        public int IdTurma { get; set; }

        public string Turma { get; set; }

        public int IdProfessor { get; set; }

        public string Professor { get; set; }

        /// <summary>
        /// Has no default, so it is null until set.
        /// </summary>
        public List<NamedItem<string>> Grupos { get; set; }
    }

    public class HorarioResumo
    {
        public string IdHorario { get; set; }
        public string Nome { get; set; }
        public string IdEscola { get; set; }
        public string Escola { get; set; }
        public string Grupo { get; set; }
        public int IdDocente { get; set; }
        public string DocenteNome { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add teachers straight away; the
        /// setter can still replace it with null.
        /// </summary>
        public List<DocenteDoHorario> Docentes { get; set; } = new List<DocenteDoHorario>();
        /// <summary>
        /// Set independently of Docentes and IdDocente; nothing here derives one from the other.
        /// </summary>
        public bool ComDocente { get; set; }
        public bool Sincronizado { get; set; }
        public string SiglaEscola { get; set; }
        public bool ComHorasExtra { get; set; }
    }

    public class DocenteDoHorario
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public System.DateTime? Inicio { get; set; }
        public System.DateTime? Fim { get; set; }
        public bool Atual { get; set; }
        /// <summary>
        /// Per-teacher copy of the general timetable data; null until set.
        /// </summary>
        public ManchaHorariaDadosGerais Dados { get; set; }
    }

    public class NecessidadesTotaisGrupo
    {
        public string IdEscola { get; set; }
        public string Escola { get; set; }
        public string Grupo { get; set; }
        public int Tempos { get; set; }
        public int Necessidades { get; set; }
        public int Turmas { get; set; }
    }

    public class ManchaHorariaNecessidade
    {
        public string IdHorario { get; set; }
        public int AnoLetivo { get; set; }
        public string IdEscola { get; set; }
        public string Escola { get; set; }
        public string Grupo { get; set; }
        public string Ano { get; set; }
        public string Turma { get; set; }
        public string Disciplina { get; set; }
        public int Tempos { get; set; }
        public int AppItem { get; set; }
        public int FK_Turma { get; set; }
        public int FK_Disciplina { get; set; }

        /// <summary>
        /// Kept separately from Grupo, so the two can hold different values on one row.
        /// </summary>
        public string GrupoNecessidade { get; set; }

        public bool Exportado { get; set; }
    }

    public class ManchaHorariaCompleta
    {
        public string IdHorario { get; set; }

        public int AnoLetivo { get; set; }

        public int AppItem { get; set; }

        public string IdEscola { get; set; }

        public string Escola { get; set; }

        public string GrupoRecrutamento { get; set; }

        public int IdDocente { get; set; }

        public string DocenteNome { get; set; }

        /// <summary>
        /// A string alongside the int IdDocente. The Docente* string fields flatten one teacher's
        /// data, while Docentes and DadosGerais hold the structured form, and nothing here keeps
        /// them in step.
        /// </summary>
        public string DocenteId { get; set; }

        public string Estado { get; set; }

        public string DocenteDataAtribuicao { get; set; }

        public string DocenteDataInicio { get; set; }

        public string DocenteDataFim { get; set; }

        public string DocenteAtivo { get; set; }

        public string DocenteTipo { get; set; }

        public string DocenteSubIdMotivo { get; set; }

        public bool JaExportada { get; set; }

        public List<DocenteDoHorario> Docentes { get; set; } = new List<DocenteDoHorario>();

        public ManchaHorariaDadosGerais DadosGerais { get; set; }

        /// <summary>
        /// Starts empty like Docentes, so it can be enumerated without a null check unless it was
        /// set to null.
        /// </summary>
        public List<ManchaHorariaEventoV2> Eventos { get; set; } = new List<ManchaHorariaEventoV2>();
    }

    public class ManchaHorariaDadosGerais
    {
        public string Estado { get; set; }
        public System.DateTime? DataAtribuicao { get; set; }
        public System.DateTime? DataInicio { get; set; }
        public System.DateTime? DataFim { get; set; }
        public string DocenteAtivo { get; set; }
        public string TipoDocente { get; set; }
        public string MotivoSubstituicao { get; set; }
    }

    public class ManchaHorariaEventoV2
    {
        public int Id { get; set; }

        public string IdDia { get; set; }

        public string HoraInicio { get; set; }

        public string HoraFim { get; set; }

        public int FkTurma { get; set; }

        public string NomeTurma { get; set; }

        public int FkDisciplina { get; set; }

        public string NomeDisciplina { get; set; }

        public string Descricao { get; set; }

        /// <summary>
        /// Holds a single shift, while Turnos can list several; they are separate properties with
        /// no link enforced here.
        /// </summary>
        public int Turno { get; set; }

        public string Local { get; set; }

        public int IdDocente { get; set; }

        public string NomeDocente { get; set; }

        public string TipoEvento { get; set; }

        public string Regime { get; set; }

        public bool Exportado { get; set; }

        public string HoraExtraDataAprovacao { get; set; }

        public string HoraExtraIdAprovador { get; set; }

        public string HoraExtraPrimeiraHora { get; set; }

        public string Periodicidade { get; set; }

        public List<int> Turnos { get; set; } = new List<int>();

        /// <summary>
        /// Ocorrencias holds plain dates, while each Aulas entry adds export and refusal times;
        /// both start empty.
        /// </summary>
        public List<System.DateTime> Ocorrencias { get; set; } = new List<System.DateTime>();

        public List<ManchaHorariaAulaV2> Aulas { get; set; } = new List<ManchaHorariaAulaV2>();

        public string TipoEventoNome { get; set; }
        public string RegimeNome { get; set; }
        public string NomeDisciplinaExtenso { get; set; }
        public System.DateTime? EventoInicio { get; set; }
        public System.DateTime? EventoFim { get; set; }
        /// <summary>
        /// Independent of Exportado; nothing here makes one flag the negation of the other.
        /// </summary>
        public bool PorExportar { get; set; }
    }

    public class ManchaHorariaAulaV2
    {
        public System.DateTime Data { get; set; }
        /// <summary>
        /// A null value means no time is recorded for that outcome.
        /// </summary>
        public System.DateTime? ExportadaEm { get; set; }
        public System.DateTime? RecusadaEm { get; set; }
    }
}
