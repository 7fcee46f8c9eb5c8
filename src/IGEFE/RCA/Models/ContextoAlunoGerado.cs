/*
 * Per-student working data that JS_Matricula.PAln carries via SetContexto: identifiers, flags for
 * values found missing, suggested issuing-country ids, an invalid email string and the list of
 * fields not sent.
 */
using System.Collections.Generic;

namespace galnevex.Integrations.IGEFE.RCA.Models
{
    public class ContextoAlunoGerado
    {
        public int IdIdentAluno { get; set; }
        public int IdEE { get; set; }
        public int App { get; set; }
        public int IdTipoDocAluno { get; set; }
        public int IdTipoDocEE { get; set; }
        public int TipoEE { get; set; }
        public int IdMatricula { get; set; }
        public bool NacionalidadeEmFalta { get; set; }
        public bool PaisNascimentoEmFalta { get; set; }
        public string EmailInvalido { get; set; }
        public bool PaisEmissorEmFalta { get; set; }
        public bool PaisEmissorEEEmFalta { get; set; }
        public int IdPaisEmissorSugerido { get; set; }
        public int IdPaisEmissorSugeridoEE { get; set; }

        /// <summary>
        /// Starts as an empty list, so entries can be added at once without a null check.
        /// </summary>
        public List<CampoNaoEnviado> CamposNaoEnviados { get; set; } = new List<CampoNaoEnviado>();
    }
}
