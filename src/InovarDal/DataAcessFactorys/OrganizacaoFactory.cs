/*
 * Loads a year's evaluation organisations and, for a set of organisations, their periods with each
 * period's days without lessons attached. GetPeriodos runs two queries over the same id list, then
 * joins the two results in memory by period id.
 */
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
            return SQL.Q(BdItem.Ident, "SELECT Id, AnoLetivo, Tipo FROM Organizacao WHERE AnoLetivo = @ano", SQL.Parameter("ano", anoLetivo))
                .ToTypedList<Organizacao>();
        }

        /// <summary>The periods of the organisations, with their interruptions (OrganizacaoPeriodoInterrupcao).</summary>
        public static List<OrganizacaoPeriodo> GetPeriodos(List<int> idsOrganizacao, bool recarregar)
        {
            // A null or empty list returns an empty list, because the IN clauses below need at
            // least one id.
            if (idsOrganizacao == null || !idsOrganizacao.Any())
                return new List<OrganizacaoPeriodo>();
            // The id text is built once and used by both queries, so periods and interruptions
            // cover the same organisations.
            var ids = string.Join(",", idsOrganizacao.Distinct());
            var periodos = SQL.Q(BdItem.Ident, "SELECT Id, IdOrganizacao, DesignacaoCurta, Intercalar, IdOrganizacaoPeriodoBase, PeriodoClassico, Inicio, Fim FROM OrganizacaoPeriodo WHERE IdOrganizacao IN (" + ids + ")")
                .ToTypedList<OrganizacaoPeriodo>();
            // The interruption days are grouped by period id. For rows (5, d1) and (5, d2), key 5
            // holds [d1, d2].
            var interrupcoes = SQL.Q(BdItem.Ident, "SELECT I.IdOrganizacaoPeriodo, I.Dia FROM OrganizacaoPeriodoInterrupcao I JOIN OrganizacaoPeriodo P ON P.Id = I.IdOrganizacaoPeriodo WHERE P.IdOrganizacao IN (" + ids + ")")
                .Rows.Cast<DataRow>().ToLookup(r => Convert.ToInt32(r["IdOrganizacaoPeriodo"]), r => Convert.ToDateTime(r["Dia"]));
            // A lookup returns an empty sequence for a missing key, so a period with no
            // interruptions gets an empty list, not null.
            foreach (var p in periodos)
                p.Interrupcoes = interrupcoes[p.Id].ToList();
            return periodos;
        }
    }
}
