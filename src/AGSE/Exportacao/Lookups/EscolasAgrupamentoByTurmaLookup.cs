/*
 * Maps each (class id, app) pair to the MISI code of that class's grouping school. The constructor
 * groups the pairs by app and runs one M_Turma query per app against that app's database to get
 * each class's school. It then resolves those schools in a single
 * UtilService.HashEscolaAgrupamento call. The getter returns "" for anything that was not
 * resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class EscolasAgrupamentoByTurmaLookup
    {
        /// <summary>
        /// The key includes the app because the regular and professional databases number their
        /// classes independently.
        /// </summary>
        private readonly Dictionary<Tuple<int, AppItem>, string> _hash =
            new Dictionary<Tuple<int, AppItem>, string>();

        public EscolasAgrupamentoByTurmaLookup(
            IEnumerable<Tuple<int, AppItem>> idsTurmaPorApp)
        {
            // O banco e a coluna da escola na M_Turma sao escolhidos pelo App.
            foreach (var grupo in idsTurmaPorApp.GroupBy(x => x.Item2))
            {
                var app = grupo.Key;

                // Sem a base habilitada nao ha nada a resolver
                if (app == AppItem.EnsinoProfissional && !SubSistema.TemProfissional(false))
                {
                    continue;
                }

                var ids = grupo.Select(x => x.Item1).Distinct().ToList();
                var baseSQL = app == AppItem.EnsinoProfissional ? BdItem.InovarProfissional : BdItem.Inovar;
                // The professional database keeps the school in FK_EscolaAgrupamento. Aliasing it
                // to FK_Escola lets both queries fill TurmaEscolaRow.
                var colunaEscola = app == AppItem.EnsinoProfissional ? "FK_EscolaAgrupamento" : "FK_Escola";
                // A GroupBy group always has at least one element, so the IN list is never empty.
                var query = $"SELECT PK_Turma, {colunaEscola} AS FK_Escola FROM M_Turma WHERE PK_Turma IN ({string.Join(",", ids)})";

                var turmas = SQL.Q(baseSQL, query, SQL.EmptyParam).ToTypedList<TurmaEscolaRow>();

                // O codigo MISI vem de CodigoEscolaMISI da escola de agrupamento da turma.
                var escolasAgrupamento = UtilService.HashEscolaAgrupamento(
                    turmas.Select(r => r.FK_Escola).Distinct().ToList());

                foreach (var turma in turmas)
                {
                    // A class whose school was not resolved still gets an entry, holding "".
                    _hash[Tuple.Create(turma.PK_Turma, app)] =
                        escolasAgrupamento.TryGetValue(turma.FK_Escola, out var escola) ? escola.CodigoEscolaMISI : "";
                }
            }
        }

        public string GetCodigoEscolaMISI(int idTurma, AppItem appItem)
        {
            return _hash.TryGetValue(Tuple.Create(idTurma, appItem), out var codigo) ? codigo : "";
        }

        private class TurmaEscolaRow
        {
            public int PK_Turma { get; set; }
            public int FK_Escola { get; set; }
        }
    }
}
