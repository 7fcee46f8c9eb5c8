using System;

namespace galnevex.Integrations.IGEFE.Menu
{
    /// <summary>
    /// Identidade de quem pede.
    /// </summary>
    public class ContextoUtilizador
    {
        public int IdUtilizador { get; set; }
        public string Utilizador { get; set; }
        /// <summary>
        /// Goes into the task state and the export logs. LogService receives Utilizador instead.
        /// </summary>
        public string UtilizadorLog { get; set; }
        public string Ip { get; set; }
        /// <summary>
        /// ValidarPedido refuses any export when this is false.
        /// </summary>
        public bool PodeExportar { get; set; }

        /// <summary>
        /// Administrador do Inovar.
        /// </summary>
        public bool EInovar { get; set; }
    }

    /// <summary>
    /// Estado da tarefa longa em curso na escola.
    /// </summary>
    public class EstadoTarefa
    {
        public int Id { get; set; }
        public string Tipo { get; set; }
        public int AnoLetivo { get; set; }
        public bool EmCurso { get; set; }
        public DateTime? Inicio { get; set; }
        public DateTime? Fim { get; set; }
        public string Utilizador { get; set; }
        public bool Sucesso { get; set; }
        public string Mensagem { get; set; }
        /// <summary>
        /// Cleared by IgefeTarefasService about 30 seconds after the task ends.
        /// </summary>
        public ValidacaoIgefe Validacao { get; set; }
    }

    public class ResultadoTarefa
    {
        public bool Sucesso { get; set; }
        public string Mensagem { get; set; }

        /// <summary>
        /// O que a tarefa apurou.
        /// </summary>
        public ValidacaoIgefe Validacao { get; set; }
    }
}
