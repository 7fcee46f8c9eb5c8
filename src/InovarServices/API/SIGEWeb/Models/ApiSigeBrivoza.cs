using System.Collections.Generic;

namespace InovarServices.API.SIGEWeb.Models
{
    public enum TipodeUtilizador
    {
        Aluno = 1,
        Funcionario = 2,
        Encarregado = 3
    }

    /// <summary>A MyBrivoza id given to InovarSIGE for a user (ExternalID: the pupil's id, or the staff member's NIF).</summary>
    public class ApiSigeBrivozaMyBrivozaID
    {
        public string ExternalID { get; set; }
        public string MyBrivozaID { get; set; }
        public string NIF { get; set; }
        public TipodeUtilizador TipoUtilizador { get; set; }
    }

    /// <summary>A pupil's MyBrivoza id and mobility services as InovarSIGE holds them.</summary>
    public class ApiSigeBrivozaMobiBrivoza
    {
        public string ExternalID { get; set; }
        public string MyBrivozaID { get; set; }
        public bool Buscas { get; set; }
        public bool Bicas { get; set; }
    }

    /// <summary>The outcome of a card's creation that InovarSIGE delivers.</summary>
    public class ApiSigeBrivozaCriarCartoesResult
    {
        public int IdPedidoBrivoza { get; set; }
        public ApiSigeResultado Resultado { get; set; }
        public int? ErroBrivoza { get; set; }
    }

    public class ApiSigeResultado
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
    }

    /// <summary>InovarSIGE's answer: Ok, its message and the value.</summary>
    public class ApiSigeResultado<T> : ApiSigeResultado
    {
        public T Value { get; set; }
    }

    /// <summary>A call's result as the client gives it: valid or the message of what failed.</summary>
    public class ApiSigeValidationResult<T>
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
        public T ResultObject { get; set; }
    }
}
