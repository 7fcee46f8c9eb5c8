using System.Collections.Generic;

namespace IgefeLIB.Models
{
    /// <summary>A subject of the IGEFE catalogue (sent as the code of a class's subject, kept as JSON in D_DisciplinaTurmaMISI.Igefe).</summary>
    public partial class Disciplina
    {
        public string cod_disciplina { get; set; }
        public string des_disciplina { get; set; }
    }

    /// <summary>The outcome of a call to the IGEFE web services.</summary>
    public partial class Resultado<T>
    {
        /// <summary>The service answered 200 (the records may still have been rejected: see Msg).</summary>
        public bool Success { get; set; }

        /// <summary>The messages of the records the service rejected, or the error; "" when everything was accepted.</summary>
        public string Msg { get; set; }

        public T Dados { get; set; }

        /// <summary>The HTTP status code (0: no answer).</summary>
        public string StatusCode { get; set; }
    }

    /// <summary>The answer of an IGEFE RCA service: one line a record, res 200 when accepted; or the error messages.</summary>
    public partial class RespostaEnvio
    {
        public List<Registo> registos { get; set; }
        public List<Mensagem> messages { get; set; }

        public partial class Registo
        {
            public string chave { get; set; }
            public int res { get; set; }
            public string msg { get; set; }
        }

        public partial class Mensagem
        {
            public string cod_msg { get; set; }
            public string msg { get; set; }
        }
    }

    /// <summary>A user name and password handed out by the credential store.</summary>
    public partial class Credenciais
    {
        public enum Programa
        {
            InovarWS_IGEFE,
            InovarWS_AGSE
        }

        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
