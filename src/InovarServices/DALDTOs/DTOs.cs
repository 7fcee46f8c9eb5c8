using InovarMais.Core.Shared;

namespace InovarServices.DALDTOs
{
    /// <summary>A class of an application, as the site lists it.</summary>
    public class DTOTurmas
    {
        public AppItem AppItem_ { get; set; }
        public int PK_Turma { get; set; }
        public string NomeTurmaComNomeAnoEscolar { get; set; }
    }

    /// <summary>A pupil enrolled in a class.</summary>
    public class DTOAlunoMatriculadoTurma
    {
        public int FK_Aluno { get; set; }
        public string NomeAluno { get; set; }
        public int Processo { get; set; }
        public int NumOrdem { get; set; }
        /// <summary>
        /// Stays 0, the int default, when never set; the DTO cannot tell that from a stored 0.
        /// </summary>
        public int IdEncarregadoEducacao { get; set; }
        public AppItem AplicacaoOrigem { get; set; }
    }

    /// <summary>A pupil's class in a school year, with the application that holds it and the guardian.</summary>
    public class DTOAlunoTurma
    {
        public int IdAluno { get; set; }
        public AppItem Aplicacao { get; set; }
        public int IdEncarregadoEducacao { get; set; }
        public string Turma { get; set; }
    }

    /// <summary>A member of staff, as lists show them.</summary>
    public class DTOPessoalSimples
    {
        public int PK_Pessoal { get; set; }
        public string Nome { get; set; }
        public int NumProcesso { get; set; }
    }
}
