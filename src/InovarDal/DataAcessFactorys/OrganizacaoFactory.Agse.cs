using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarDal.DataAcessFactorys
{
    public static partial class OrganizacaoFactory
    {
        /// <summary>The organisations available in the school year.</summary>
        public static List<Organizacao> GetDisponiveisByAnoLetivo(int anoLetivo)
        {
            return SQL.Q(BdItem.Ident, "SELECT Id, AnoLetivo, Designacao FROM C_Organizacao WHERE AnoLetivo = @ano AND Disponivel = 1", SQL.Parameter("ano", anoLetivo))
                .ToTypedList<Organizacao>();
        }

        /// <summary>The periods of the organisations, with their interruptions (a comma list of yyyy-MM-dd days).</summary>
        public static List<OrganizacaoPeriodo> GetPeriodos(List<int> idsOrganizacao, bool recarregar)
        {
            if (idsOrganizacao == null || !idsOrganizacao.Any())
                return new List<OrganizacaoPeriodo>();
            var dt = SQL.Q(BdItem.Ident, "SELECT Id, IdOrganizacao, DesignacaoCurta, Intercalar, IdOrganizacaoPeriodoBase, PeriodoClassico, Inicio, Fim, Interrupcoes AS InterrupcoesTexto FROM C_OrganizacaoPeriodo WHERE IdOrganizacao IN (" + string.Join(",", idsOrganizacao.Distinct()) + ")");
            var periodos = dt.ToTypedList<OrganizacaoPeriodo>();
            for (int i = 0; i < periodos.Count; i++)
            {
                var texto = dt.Rows[i].IsNull("InterrupcoesTexto") ? "" : Convert.ToString(dt.Rows[i]["InterrupcoesTexto"]);
                periodos[i].Interrupcoes = texto.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d => DateTime.Parse(d.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToList();
            }
            return periodos;
        }
    }
}
