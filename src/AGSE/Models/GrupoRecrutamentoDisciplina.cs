/*
 * Links a subject at a teaching level to a recruitment group, marked as official or not and as
 * having timetables without a group, with optional cycle, subject, class and course fields for
 * listing.
 */
namespace galnevex.Integrations.AGSE.Models
{
    public class GrupoRecrutamentoDisciplina
    {
        public int Id { get; set; }
        public int IdDisciplina { get; set; }
        public int IdNivel { get; set; }
        public string GrupoRecrutamento { get; set; }
        public bool Oficial { get; set; }
        public bool TemHorariosSemGrupo { get; set; }

        public string Ciclo { get; set; }
        public string Disciplina { get; set; }
        public int? IdTurma { get; set; }
        public int? App { get; set; }
        public string Turma { get; set; }
        public string Cursos { get; set; }
    }
}
