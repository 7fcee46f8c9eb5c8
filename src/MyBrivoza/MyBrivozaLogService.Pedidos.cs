using System.Collections.Generic;
using System.Data;
using System.Linq;
using galnevex.Integrations.CartoesEscolares;
using InovarDal;
using InovarDal.IdentOrmModel;
using ServiceStack.OrmLite;

namespace galnevex.Integrations.MyBrivoza
{
    public partial class MyBrivozaLogService
    {
        /// <summary>The most recent request accepted by MyBrivoza of each entity, among the request types given (and the entity types and ids, when given).</summary>
        private static List<MyBrivozaResultLog> GetPedidosSucessoMaisRecentes(List<CartaoEscolarTipoEntidade> tiposEntidade, List<int> idsEntidades, List<int> tiposPedido)
        {
            // A null tiposEntidade means no filter on entity type.
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var tipos = tiposEntidade == null ? null : GetTiposEntidadeInt(tiposEntidade);
                var ids = GetIdsLogMaisRecentePorEntidade(db, tiposPedido.Select(x => (MyBrivozaApiRequestType)x).ToList(), BrivozaTipoLog.Sucesso, tipos, idsEntidades);
                // Skips the query when no entity matched.
                return ids.Any() ? db.Select<MyBrivozaResultLog>(x => ids.Contains(x.Id)) : new List<MyBrivozaResultLog>();
            }
        }

        /// <summary>The id of the most recent log of each entity (type and id) of the request types, of the kind of outcome given.</summary>
        private static List<int> GetIdsLogMaisRecentePorEntidade(IDbConnection db, List<MyBrivozaApiRequestType> tiposPedido, BrivozaTipoLog tipoLog, List<int> tiposEntidade, List<int> idsEntidades = null)
        {
            // Every log of the request types is loaded, and the remaining filters run in memory.
            var tipos = tiposPedido.Select(x => (int)x).ToList();
            var logs = db.Select<MyBrivozaResultLog>(x => tipos.Contains(x.TipoPedido));
            int ok = (int)MyBrivozaResultLog.ResultadoPedido.OK;
            return logs
                .Where(x => tiposEntidade == null || tiposEntidade.Contains(x.TipoEntidade))
                .Where(x => idsEntidades == null || idsEntidades.Contains(x.IdEntidade))
                .Where(x => tipoLog == BrivozaTipoLog.Insucesso ? x.EstadoPedido != ok : x.EstadoPedido == ok)
                .Where(x => tipoLog != BrivozaTipoLog.Corrigir || x.EstadoCriacaoCartao == (int)EstadoCriacaoCartao.Erro)
                .Where(x => tipoLog != BrivozaTipoLog.EmCurso || x.EstadoCriacaoCartao == (int)EstadoCriacaoCartao.Pendente)
                .GroupBy(x => new { x.TipoEntidade, x.IdEntidade })
                .Select(x => x.Max(z => z.Id))
                .ToList();
        }
    }
}
