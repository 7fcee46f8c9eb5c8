/*
 * Holds the outcome of one MyBrivoza request for a student and school year: when it ran, the
 * request type, the NIF, the error flag and message, and the Bicas and Buscas values.
 */
using System;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaApiFinalResult
    {
        public DateTime Data { get; set; }
        public int AnoLetivo { get; set; }
        public int IdAluno { get; set; }
        public string NIF { get; set; }
        public string Message { get; set; }
        public bool Erro { get; set; }
        public bool? Bicas { get; set; }
        public bool? Buscas { get; set; }
        public int TipoPedido { get; set; }

        public bool SigeFalhouAtualizarMyBrivozaID { get; set; }
    }
}
