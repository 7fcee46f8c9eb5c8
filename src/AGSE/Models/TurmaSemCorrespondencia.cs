/*
 * Identifies a class, by id, subsystem and name, that has no matching counterpart.
 */
namespace galnevex.Integrations.AGSE.Models
{
    public class TurmaSemCorrespondencia
    {
        public int IdTurma { get; set; }
        public int AppItem { get; set; }
        public string NomeTurma { get; set; }
    }
}
