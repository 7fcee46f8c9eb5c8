/*
 * Holds one MyBrivoza request log entry, joined with the entity's name and process number, and
 * turns its state fields into short Portuguese texts for display. GetErro and GetEstado read only
 * EstadoPedido, EstadoPedidoDescricao, EstadoCriacaoCartao and EstadoCriacaoCartaoErro; the other
 * fields are plain data.
 */
using galnevex.Integrations.CartoesEscolares;
using InovarDal;
using InovarDal.IdentOrmModel;
using System;

namespace galnevex.Integrations.MyBrivoza
{
	public class MyBrivozaResultLogDTO
	{

		public string Nome { get; set; }

		/// <summary>
		/// Processo / Número mecanizado do trabalhador não docente
		/// </summary>
		public string Processo { get; set; }

		public string IdPedido { get; set; }

		public DateTime DataPedido { get; set; }

		public int AnoLetivo { get; set; }

		public int IdEntidade { get; set; }

		public CartaoEscolarTipoEntidade TipoEntidade { get; set; }

		public bool? Bicas { get; set; }

		public bool? Buscas { get; set; }

		public string Tipo { get; set; }

		public MyBrivozaApiRequestType TipoPedido { get; set; }

		public string NIF { get; set; }

		public string MyBrivozaID { get; set; }

		public bool? Erro { get; set; }

		public string ErroInovar { get; set; }

		public string Resultado { get; set; }

		public string ResultadoSige { get; set; }

		/// <summary>
		/// Stored as a raw int, so GetEstado compares it against casts of EstadoCriacaoCartao
		/// values, and an unknown number yields an empty state.
		/// </summary>
		public int EstadoCriacaoCartao { get; set; }

		public EstadoPedido EstadoPedido { get; set; }

		public string EstadoPedidoDescricao { get; set; }

		public EstadoCriacaoCartaoErro? EstadoCriacaoCartaoErro { get; set; }

		public DateTime? DataResultado { get; set; }

		/// <summary>
		/// A failed or erroneous request takes precedence and returns its own description.
		/// Otherwise a photo error, or an undefined or internal card error, maps to a fixed text.
		/// Anything else, including no error at all, gives an empty string.
		/// </summary>
		public string GetErro()
        {
			var erro = "";
			if (EstadoPedido == EstadoPedido.ErroPedido || EstadoPedido == EstadoPedido.FalhaPedido)
            {
				erro = EstadoPedidoDescricao;
			}
			else if (EstadoCriacaoCartaoErro != null && (EstadoCriacaoCartaoErro == galnevex.Integrations.MyBrivoza.EstadoCriacaoCartaoErro.Fotografia))
			{
				erro = "Fotografia inválida";
			}
			else if (EstadoCriacaoCartaoErro != null && (EstadoCriacaoCartaoErro == galnevex.Integrations.MyBrivoza.EstadoCriacaoCartaoErro.Indefinido || EstadoCriacaoCartaoErro == galnevex.Integrations.MyBrivoza.EstadoCriacaoCartaoErro.Interno))
			{
				erro = "Erro ao criar o cartão";
			}
			return erro;
        }

		/// <summary>
		/// The card state decides first. A pending card is shown as "Falhou" or "Erro" when the
		/// request itself failed, and as "Em curso" otherwise; for example, Pendente with
		/// EstadoPedido.ErroPedido gives "Erro".
		/// </summary>
		public string GetEstado()
        {
			if (EstadoCriacaoCartao == (int)galnevex.Integrations.MyBrivoza.EstadoCriacaoCartao.Sucesso)
            {
				return "Sucesso";
			}
			if (EstadoCriacaoCartao == (int)galnevex.Integrations.MyBrivoza.EstadoCriacaoCartao.Pendente)
            {
				if (EstadoPedido == EstadoPedido.FalhaPedido)
                {
					return "Falhou";
				}
				else if (EstadoPedido == EstadoPedido.ErroPedido)
                {
					return "Erro";
				}
				return "Em curso";
			}
			if (EstadoCriacaoCartao == (int)galnevex.Integrations.MyBrivoza.EstadoCriacaoCartao.Erro)
            {
				return "Erro";
			}
			return "";
        }
    }
}
