using System;
using System.Collections.Generic;

namespace galnevex.Integrations.IGEFE.Menu
{
    /// <summary>
    /// Resultado da validação para enviar alunos ao IGEFE.
    /// </summary>
    public class ValidacaoIgefe
    {
        public int AnoLetivo { get; set; }

        public DateTime DataValidacao { get; set; }

        public int TotalAlunos { get; set; }

        /// <summary>
        /// There is no initializer, so this stays null until assigned. An empty result must be set
        /// explicitly to an empty list.
        /// </summary>
        public List<ErroGeral> Gerais { get; set; }

        /// <summary>
        /// This is also null until assigned, unlike ErroGeral.Docentes.
        /// </summary>
        public List<ErroAlunoAgrupado> Alunos { get; set; }
    }

    /// <summary>
    /// Problema que constitui uma lista de turmas e não alunos diretamente.
    /// </summary>
    public class ErroGeral
    {
        /// <summary>
        /// Chave técnica do problema.
        /// </summary>
        public string Tipo { get; set; }

        public string Titulo { get; set; }

        /// <summary>
        /// Starts as null, while Docentes below starts as an empty list, so a general problem may
        /// carry either list.
        /// </summary>
        public List<TurmaComErro> Turmas { get; set; }

        public Correcao Correcao { get; set; }

        /// <summary>
        /// Initialised to an empty list, so it can be added to without a null check.
        /// </summary>
        public List<string> Docentes { get; set; } = new();

        public int AlunosFora { get; set; }

        public string Seccao { get; set; }

        public string Onde { get; set; }
    }

    public class TurmaComErro
    {
        public int IdTurma { get; set; }

        public int App { get; set; }

        public string Turma { get; set; }

        public string Detalhe { get; set; }

        public int AlunosFora { get; set; }

        public Correcao Correcao { get; set; }
    }

    /// <summary>
    /// Problema agrupado por tipo, onde cada linha é um aluno.
    /// </summary>
    public class ErroAlunoAgrupado
    {
        /// <summary>
        /// Chave técnica do problema.
        /// </summary>
        public string Tipo { get; set; }

        public string Titulo { get; set; }

        /// <summary>
        /// Tipo holds a key from TiposErro, and TiposErro.Avisos is the set of keys that are only
        /// warnings.
        /// </summary>
        public bool Aviso { get; set; }

        public List<AlunoComErro> Alunos { get; set; }
    }

    public class AlunoComErro
    {
        public string Tipo { get; set; }

        public int IdAluno { get; set; }

        public string NumProcesso { get; set; }

        public string Nome { get; set; }

        public string Turma { get; set; }

        public int App { get; set; }

        public string Descricao { get; set; }

        public Correcao Correcao { get; set; }
    }

    /// <summary>
    /// Informação de uma correção guiada do problema.
    /// </summary>
    public class Correcao
    {
        public string Acao { get; set; }

        /// <summary>
        /// Campo a preencher ou o elemento que se escolhe.
        /// </summary>
        public string Campo { get; set; }

        public string Alvo { get; set; }

        public string ValorAtual { get; set; }

        /// <summary>
        /// This is an int with no initializer, so it reads 0 when not set.
        /// </summary>
        public int TipoDocAtual { get; set; }

        /// <summary>
        /// IdAluno, App and IdEE default to 0 when not set, so 0 cannot be told apart from an unset
        /// value here.
        /// </summary>
        public int IdAluno { get; set; }

        public string NumProcesso { get; set; }

        public int App { get; set; }

        public int IdEE { get; set; }

        /// <summary>
        /// Nome do aluno.
        /// </summary>
        public string Nome { get; set; }

        public string NomeEE { get; set; }

        public string Evento { get; set; }

        public string Payload { get; set; }

        /// <summary>
        /// Opções possíveis sobre os dados a corrigir.
        /// </summary>
        public List<OpcaoDocumento> Opcoes { get; set; }
    }

    /// <summary>
    /// Opção da resolução guiada dos EE.
    /// </summary>
    public class OpcaoDocumento
    {
        public int IdTipoDoc { get; set; }

        public string Tipo { get; set; }

        public string Numero { get; set; }

        public string Nome { get; set; }

        /// <summary>
        /// Alunos que partilham o mesmo par EE + BI.
        /// </summary>
        public List<AlunoDoEE> Alunos { get; set; }

        /// <summary>
        /// Defaults to true, so an option can be chosen unless it is explicitly set to false.
        /// </summary>
        public bool PodeEscolher { get; set; } = true;
    }

    /// <summary>
    /// Aluno que partilha o par EE + BI.
    /// </summary>
    public class AlunoDoEE
    {
        public int IdAluno { get; set; }

        public string NumProcesso { get; set; }

        public string Nome { get; set; }

        public string Turma { get; set; }

        /// <summary>
        /// IdEncarregadoEducacao do aluno na sua aplicação.
        /// </summary>
        public int IdEE { get; set; }

        public int App { get; set; }

        /// <summary>
        /// O EE é o próprio aluno.
        /// </summary>
        public bool Proprio { get; set; }
    }
}
