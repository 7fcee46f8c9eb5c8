using System;
using ServiceStack.DataAnnotations;

namespace InovarDal.IdentOrmModel
{
    /// <summary>One entity's outcome of a MyBrivoza card request (table MyBrivozaResultLog of the identity database).</summary>
    [Alias("MyBrivozaResultLog")]
    public class MyBrivozaResultLog
    {
        /// <summary>EstadoPedido values the sender writes (those of MyBrivoza's EstadoPedido).</summary>
        public enum ResultadoPedido
        {
            OK = 1,
            ERRO = 3
        }

        [AutoIncrement]
        public int Id { get; set; }
        public string IdPedido { get; set; }
        public string NIF { get; set; }
        public int AnoLetivo { get; set; }
        public int IdEntidade { get; set; }
        public int TipoEntidade { get; set; }
        public DateTime Data { get; set; }
        public int TipoPedido { get; set; }
        public int TipoPedidoBrivoza { get; set; }
        public bool? Bicas { get; set; }
        public bool? Buscas { get; set; }
        public string MyBrivozaID { get; set; }
        public int IdPedidoBrivoza { get; set; }
        public int EstadoPedido { get; set; }
        public string EstadoPedidoDescricao { get; set; }
        public int EstadoCriacaoCartao { get; set; }
        public int? EstadoCriacaoCartaoErro { get; set; }
        public string EstadoCriacaoCartaoErroDescricao { get; set; }
        public DateTime? DataEstadoCartao { get; set; }
        public string ErroInovar { get; set; }
        public string ResultadoSige { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }

        public void SetEstadoPedido(int estado, string descricao)
        {
            EstadoPedido = estado;
            EstadoPedidoDescricao = descricao;
        }
    }

    /// <summary>A guardian's authorisation of the Bicas/Buscas services for a pupil in a school year (table MyBrivozaAutorizacao).</summary>
    [Alias("MyBrivozaAutorizacao")]
    public class MyBrivozaAutorizacao
    {
        [AutoIncrement]
        public int Id { get; set; }
        public int IdAluno { get; set; }
        public int AnoLetivo { get; set; }
        public bool Bicas { get; set; }
        public bool Buscas { get; set; }
        public bool AceitaTermosCondicoes { get; set; }
        public bool AceitaResponsabilidade { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
    }

    /// <summary>A TML (Navegante) card requisition sent for a pupil: the request, the answer or the error (table TMLRequisicao).</summary>
    [Alias("TMLRequisicao")]
    public class TMLRequisicao
    {
        [AutoIncrement]
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public DateTime Data { get; set; }
        public int IdAluno { get; set; }
        public string EnvioJson { get; set; }
        public string RespostaJson { get; set; }
        public bool Erro { get; set; }
        public string ErroDescricao { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
    }

    /// <summary>The school's authorisation to request a TML card for a pupil in a school year (table TMLAutorizacao).</summary>
    [Alias("TMLAutorizacao")]
    public class TMLAutorizacao
    {
        [AutoIncrement]
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public int IdAluno { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
    }
}
