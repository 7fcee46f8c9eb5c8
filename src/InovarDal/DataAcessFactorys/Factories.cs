/*
 * Reads lookup rows from the identity and Avaliacao2 databases with plain SQL and maps each result
 * set to a small class through ToTypedList, which matches selected column names to property names.
 * The id-list methods return an empty list without querying when the list is null or empty, and
 * remove duplicate ids before building the IN list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarDal.DataAcessFactorys
{
    public static partial class OrganizacaoFactory
    {
        /// <summary>The periods of every evaluation organisation of the school year.</summary>
        public static List<OrganizacaoPeriodo> GetAllPeriodosOrganizacoesDisponiveis(int anoLetivo)
        {
            // The join keeps only periods whose organisation belongs to anoLetivo. IdOrganizacao
            // is not selected, so it stays 0, and Interrupcoes is never filled.
            return SQL.Q(BdItem.Ident, "SELECT p.Id, p.DesignacaoCurta, p.Intercalar, p.IdOrganizacaoPeriodoBase, p.PeriodoClassico, p.Inicio, p.Fim FROM OrganizacaoPeriodo p JOIN Organizacao o ON o.Id = p.IdOrganizacao WHERE o.AnoLetivo = @ano ORDER BY p.Inicio",
                SQL.Parameter("ano", anoLetivo)).ToTypedList<OrganizacaoPeriodo>();
        }
    }

    public partial class ConsentimentoEE
    {
        /// <summary>
        /// IdEE and CodigoConsentimento must keep the names of the selected columns, because
        /// ToTypedList fills properties by column name.
        /// </summary>
        public int IdEE { get; set; }
        public string CodigoConsentimento { get; set; }
    }

    public static partial class ConsentimentoFactory
    {
        /// <summary>The consents the guardians gave in the application (1 profissional, 2 regular).</summary>
        public static List<ConsentimentoEE> GetByEEs(List<int> idsEE, int app)
        {
            // An empty list would produce "IN ()", which is not valid SQL, so the method returns
            // before querying.
            if (idsEE == null || idsEE.Count == 0) return new List<ConsentimentoEE>();
            // The ids are ints joined after Distinct, so [3, 3, 7] becomes "3,7". Only app is
            // passed as a parameter.
            return SQL.Q(BdItem.Ident, "SELECT IdEE, CodigoConsentimento FROM Consentimento WHERE App = @app AND IdEE IN (" + string.Join(",", idsEE.Distinct()) + ")",
                SQL.Parameter("app", app)).ToTypedList<ConsentimentoEE>();
        }
    }

    public partial class InstrumentoCriteriosV2
    {
        public int Id { get; set; }
        public string Instrumento { get; set; }
    }

    public static partial class CriteriosV2Factory
    {
        /// <summary>The evaluation instruments of the criteria (table D_CriteriosAvalV2Instrumento of Avaliacao2).</summary>
        public static List<InstrumentoCriteriosV2> GetInstrumentosByIds(List<int> ids)
        {
            // Same guard as the consent query: a null or empty list gives an empty result and
            // sends no query.
            if (ids == null || ids.Count == 0) return new List<InstrumentoCriteriosV2>();
            return SQL.Q(BdItem.Avaliacao2, "SELECT Id, Instrumento FROM D_CriteriosAvalV2Instrumento WHERE Id IN (" + string.Join(",", ids.Distinct()) + ")")
                .ToTypedList<InstrumentoCriteriosV2>();
        }
    }
}
