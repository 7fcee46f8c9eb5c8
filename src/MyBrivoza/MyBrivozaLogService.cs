using galnevex.Integrations.CartoesEscolares;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarServices.EnsinoBasico;
using InovarServices.Pessoal;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.MyBrivoza
{
	public partial class MyBrivozaLogService
	{
		private class DadosEntidade
		{
			public int Id { get; set; }

			public string Processo { get; set; }

			public string Nome { get; set; }
		}

		public static List<MyBrivozaResultLogDTO> GetLogsByEntidade(CartaoEscolarTipoEntidade tipoEntidade, int idEntidade)
		{
			int tipoInt = (int)tipoEntidade;
			var logs = IdentDataConnection.Select<MyBrivozaResultLog>(x => x.TipoEntidade == tipoInt && x.IdEntidade == idEntidade);

			return ToDtos(logs);
		}

		public static List<MyBrivozaResultLogDTO> GetLogs(string idPedido)
		{
			var logs = IdentDataConnection.Select<MyBrivozaResultLog>(x => x.IdPedido == idPedido);

			return ToDtos(logs);
		}

		/// <summary>
		/// Dados os pedidos a saber o log mais recente pelo identificador da entidade a que o log refere-se
		/// </summary>
		/// <param name="db">Ligação à base de dados</param>
		/// <param name="tipoPedido">Tipo de pedido (consultar MyBrivozaApiRequestType)</param>
		/// <param name="tipoLog">Tipo de log (consultar BrivozaTipoLog)</param>
		/// <param name="tiposEntidade">Lista de identificadores do tipo de entidade (consultar CartaoEscolarTipoEntidade)</param>
		/// <param name="idsEntidades">Lista que contém o identificador de entidade a que o log refere-se (opcional)</param>
		private static List<int> GetIdsLogMaisRecentePorEntidade(System.Data.IDbConnection db, MyBrivozaApiRequestType tipoPedido, BrivozaTipoLog tipoLog, List<int> tiposEntidade, List<int> idsEntidades = null)
        {
			// Single-type wrapper over the list overload.
			return GetIdsLogMaisRecentePorEntidade(db, new List<MyBrivozaApiRequestType>() { tipoPedido }, tipoLog, tiposEntidade, idsEntidades);
		}

		/// <summary>
		/// Dados os pedidos a saber o log mais recente pelo identificador da entidade a que o log refere-se
		/// </summary>
		/// <param name="tiposEntidade">Lista de identificadores do tipo de entidade</param>
		/// <param name="idsEntidades">Lista que contém o identificador de entidade a que o log refere-se (opcional)</param>
		/// <returns>Devolve o estado do pedido mais recente por identificador de entidade</returns>
		public static Dictionary<int, EstadoCriacaoCartao> GetPedidoMaisRecentePorEntidades(List<CartaoEscolarTipoEntidade> tiposEntidade = null, List<int> idsEntidades = null)
		{
			var tipos = new List<int> { (int)MyBrivozaApiRequestType.PedirCartao, (int)MyBrivozaApiRequestType.SegundaVia, (int)MyBrivozaApiRequestType.VerificarEstadoCartao};

			// Each entry is the newest accepted request among new card, second copy and status
			// check.
			var pedidosSucesso = GetPedidosSucessoMaisRecentes(tiposEntidade, idsEntidades, tipos);

			// Keyed by id only. When two entity types share an id, the log with the higher Id
			// wins.
			return pedidosSucesso.GroupBy(x => x.IdEntidade).ToDictionary(x => x.Key, z => (EstadoCriacaoCartao)z.OrderByDescending(x => x.Id).First().EstadoCriacaoCartao);
		}

		public static List<MyBrivozaResultLog> GetPedidosSucessoMaisRecentesPorTipos(List<int> tipos)
		{
			return GetPedidosSucessoMaisRecentes(null, null, tipos);
		}

		/// <summary>
		/// Names and process numbers are resolved once per entity type. Logs whose entity cannot be
		/// found are left out of the result.
		/// </summary>
		private static List<MyBrivozaResultLogDTO> ToDtos(List<MyBrivozaResultLog> logs)
		{
			if (logs == null || !logs.Any())
			{
				return new List<MyBrivozaResultLogDTO>();
			}

			var result = new List<MyBrivozaResultLogDTO>();

			var grupos = logs.GroupBy(x => x.TipoEntidade);
			foreach (var grupo in grupos)
			{
				int tipo = grupo.Key;
				var ids = grupo.Select(x => x.IdEntidade).Distinct().ToList();

				var hashEntidades = GetHashEntidades((CartaoEscolarTipoEntidade)tipo, ids);
				if (!ids.Any() || !hashEntidades.Any())
                {
					continue;
				}
				foreach (var log in grupo)
				{
					if (hashEntidades.ContainsKey(log.IdEntidade))
                    {
						var entidade = hashEntidades[log.IdEntidade];

						var dto = new MyBrivozaResultLogDTO();
						dto.IdEntidade = log.IdEntidade;
						dto.DataPedido = log.Data;
						dto.Processo = entidade.Processo;
						dto.Nome = entidade.Nome;
						dto.TipoPedido = (MyBrivozaApiRequestType)log.TipoPedido;
						dto.ErroInovar = log.ErroInovar;
						dto.EstadoPedidoDescricao = log.EstadoPedidoDescricao;
						dto.EstadoPedido = (EstadoPedido)log.EstadoPedido;
						dto.EstadoCriacaoCartao = log.EstadoCriacaoCartao;
						if (log.EstadoCriacaoCartaoErro.HasValue)
                        {
							dto.EstadoCriacaoCartaoErro = (EstadoCriacaoCartaoErro)log.EstadoCriacaoCartaoErro.Value;
						}
						dto.DataResultado = log.DataEstadoCartao;
						dto.ResultadoSige = log.ResultadoSige;

						result.Add(dto);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Empty or null ids give an empty map without a lookup. A duplicate id coming back from a
		/// lookup makes ToDictionary throw.
		/// </summary>
		private static Dictionary<int, DadosEntidade> GetHashEntidades(CartaoEscolarTipoEntidade tipoEntidade, List<int> ids)
		{
			if (ids == null || !ids.Any())
			{
				return new Dictionary<int, DadosEntidade>();
			}
			if (tipoEntidade == CartaoEscolarTipoEntidade.Aluno)
			{
				return UtilService.DaIdentAlunos(ids).Values
				.Select(x => new DadosEntidade { Id = x.Pk_IdentAluno, Nome = x.Nome, Processo = x.NumeroProcesso.ToString() })
				.ToDictionary(x => x.Id);
			}
			else
			{
				// Docente maps to 1; every other staff type maps to 2.
				var tipoPessoal = tipoEntidade == CartaoEscolarTipoEntidade.Docente ? 1 : 2;

				return new PessoalService().DaListaPessoalPorListaPK(ids, tipoPessoal)
				.Select(x => new DadosEntidade { Id = x.PK_Pessoal, Nome = x.Nome, Processo = x.NumProcesso.ToString() })
				.ToDictionary(x => x.Id);
			}
		}

		public static List<int> GetTiposEntidadeInt(List<CartaoEscolarTipoEntidade> tiposEntidade)
        {
			return tiposEntidade.Select(x => (int)x).ToList();
        }

		public static List<int> GetTiposEntidadeInt(CartaoEscolarTipoEntidade tipoEntidade)
		{
			// Any non-student type expands to both Docente and NaoDocente.
			return (tipoEntidade == CartaoEscolarTipoEntidade.Aluno) ? new List<int> { (int)CartaoEscolarTipoEntidade.Aluno } : new List<int> { (int)CartaoEscolarTipoEntidade.Docente, (int)CartaoEscolarTipoEntidade.NaoDocente };
		}
	}
}
