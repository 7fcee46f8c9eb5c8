/*
 * Holds identifiers, enrolment, class and document data of an entry left out of an export;
 * JS_Aluno carries lists of these via SetExcluidos.
 */
namespace galnevex.Integrations.IGEFE.RCA.Models
{
    public class AlunoExcluido
    {
        public int IdIdentAluno { get; set; }
        public string NumProcesso { get; set; }
        public string Nome { get; set; }
        public int App { get; set; }
        public int IdMatricula { get; set; }
        public int IdTurma { get; set; }
        public string Turma { get; set; }
        public int IdTipoDoc { get; set; }
        public string NumeroDoc { get; set; }
    }
}
