/*
 * Describes schedule slots at two levels of detail, plus the teacher attached to a slot.
 * ManchaHorariaSimples carries the school, recruitment group, schedule, start and end (as
 * strings), regime and numeric teacher, subject and class ids. ManchaHoraria extends it with
 * state, event type, overtime approval and export data. ManchaDocente groups the teacher's
 * assignment dates, type and substitution reason, also stored as strings.
 */
using System;

namespace galnevex.Integrations.AGSE.Models
{
    public class ManchaHorariaSimples
    {
        public int Id { get; set; }
        public int AppItem { get; set; }
        public int AnoLetivo { get; set; }

        public string IdEscola { get; set;}
        public string Escola { get; set; }
        public string GrupoRecrutamento { get; set; }

        public string IdHorario { get; set; }
        public string NomeHorario { get; set; }

        public string Inicio { get; set; }
        public string Fim { get; set; }
        public string Descricao { get; set; }

        public string IdRegime { get; set; }
        public string Regime { get; set; }


        /// <summary>
        /// Holds the teacher details as a nested object, separate from the numeric IdDocente below.
        /// </summary>
        public ManchaDocente Docente { get; set; }

        public int IdDocente { get; set; }
        public int IdDisciplina { get; set; }

        public int IdTurma { get; set; }

    }
	
    /// <summary>
    /// Adds state, event type, location, overtime approval and export data to the simple slot.
    /// Every inherited field keeps its meaning.
    /// </summary>
    public class ManchaHoraria : ManchaHorariaSimples
    {
        
        public string Estado { get; set; }

        public bool DocenteAtribuido { get; set; }

        public string IdTipoEvento { get; set; }
        public string TipoEvento { get; set; }
        public string Local { get; set; }



       /// <summary>
       /// These string ids sit alongside the inherited integer IdTurma and IdDisciplina. No code
       /// shown here keeps the two sets in sync.
       /// </summary>
       public string TurmaId { get; set; }
       public string DisciplinaId { get; set; }

        //hora extra
        public string HoraExtraDataAprovacao { get; set; }
        public string HoraExtraIdAprovador { get; set; }
        public string HoraExtraNomeAprovador { get; set; }
        public string HoraExtraPrimeiraHora { get; set; }

        //data exportação
        public DateTime? DataExportação { get; set; }


        public string NomeTurma { get; set; }
        public string Disciplina { get; set; }
    }


    /// <summary>
    /// Each type and motive is stored twice, as an id and as a display text.
    /// </summary>
    public class ManchaDocente
    {
        public string DocenteId { get; set; }
        public string DocenteNome { get; set; }

        public string DocenteDataAtribuicao { get; set; }
        public string DocenteDataInicio { get; set; }
        public string DocenteDataFim { get; set; }
        public string DocenteAtivo { get; set; }
        public string IdDocenteTipo { get; set; }
        public string DocenteTipo { get; set; }
        public string DocenteSubIdMotivo { get; set; }
        public string DocenteSubMotivo { get; set; }
    }
}
