/*
 * Four strings describing one field left unsent; ContextoAlunoGerado keeps a list of these.
 */
namespace galnevex.Integrations.IGEFE.RCA.Models
{
    public class CampoNaoEnviado
    {
        public string Alvo { get; set; }
        public string Campo { get; set; }
        public string Valor { get; set; }
        public string Motivo { get; set; }
    }
}
