using System;
using galnevex.Integrations.CartoesEscolares;

namespace galnevex.Integrations.TML.Models
{
    /// <summary>A pupil of a class with the school's TML authorisation and the last requisition.</summary>
    public class TMLAluno
    {
        /// <summary>
        /// Carries the pupil's entity id, which keys both the authorisation lookup and the
        /// requisition dictionary.
        /// </summary>
        public CartaoEscolarEntidadeSimples Aluno { get; set; }
        public bool Autorizado { get; set; }
        /// <summary>
        /// True only when an authorisation row exists but was logically deleted; when there is no
        /// row, both flags stay false.
        /// </summary>
        public bool AutorizacaoRemovida { get; set; }
        /// <summary>
        /// Stays null when the pupil has no requisition in the school year.
        /// </summary>
        public TMLRequisicaoSimples UltimaRequisicao { get; set; }
    }

    /// <summary>A requisition's date and outcome.</summary>
    public class TMLRequisicaoSimples
    {
        public int IdAluno { get; set; }
        public DateTime Data { get; set; }
        public bool Erro { get; set; }
    }

    /// <summary>A requisition as the log lists it.</summary>
    public class TMLRequisicaoLog
    {
        public DateTime Data { get; set; }
        public int IdAluno { get; set; }
        public string Nome { get; set; }
        public int Processo { get; set; }
        public bool Erro { get; set; }
        public string ErroDescricao { get; set; }
    }
}
