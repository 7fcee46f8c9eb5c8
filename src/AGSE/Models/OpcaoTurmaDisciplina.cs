/*
 * Pairs a class and a subject, each with its name, together with a shift number, to form one
 * selectable option.
 */
namespace galnevex.Integrations.AGSE.Models
{
    public class OpcaoTurmaDisciplina
    {
        public int FkTurma { get; set; }
        public string NomeTurma { get; set; }

        public int FkDisciplina { get; set; }
        public string NomeDisciplina { get; set; }

        public int Turno { get; set; }
    }
}
