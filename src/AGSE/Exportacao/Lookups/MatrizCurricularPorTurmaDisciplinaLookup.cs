/*
 * Maps (turma, disciplina, optional-discipline group, app) to a C_MatrizCurricular id, loaded once
 * at construction and read through GetMatrizCurricular. Input tuples are grouped by app. Each
 * group runs one query on the Profissional or Gestão database with IN lists of its distinct turma
 * and disciplina ids, and every returned row is written into _hash under that group's app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarMais.Core.Extensions.Data;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    /// <summary>
    /// Resolve, numa única passada por famílias de apps, o id da C_MatrizCurricular que atende cada
    /// combinação (turma, disciplina, grupo de opção disciplinar).
    /// Chave do hash: "{FkTurma}#{FkDisciplina}#{FkGrupoOpcaoDisciplinar}#{AppItem}".
    /// </summary>
    public class MatrizCurricularPorTurmaDisciplinaLookup
    {
        private readonly Dictionary<string, int> _hash = new Dictionary<string, int>();

        public MatrizCurricularPorTurmaDisciplinaLookup(IEnumerable<Tuple<int, int, int, AppItem>> combosPorApp)
        {
            // Materialised so the emptiness check and GroupBy share one enumeration; an empty
            // input leaves the map empty, so every lookup returns 0.
            var combos = combosPorApp.ToList();
            if (!combos.Any())
            {
                return;
            }

            foreach (var grupo in combos.GroupBy(c => c.Item4))
            {
                var app = grupo.Key;
                // The two IN lists filter independently, and the tuple's group (Item3) is not
                // used, so combos (1,10) and (2,20) also load turma 1 with disciplina 20 if it
                // exists, under any group. These rows only add unused keys.
                var idsTurma = grupo.Select(c => c.Item1).Distinct().ToList();
                var idsDisciplina = grupo.Select(c => c.Item2).Distinct().ToList();

                string sql;
                BdItem bd;
                // Profissional reaches the matrix via C_DistribuicaoCurricular, other apps via
                // M_OfertaCurricular.FK_MatrizCurricular. ISNULL maps a null group to 0, so
                // matrices without a group are found with 0.
                if (app == AppItem.PROFISSIONAL)
                {
                    bd = BdItem.Profissional;
                    sql = $@"SELECT OC.FK_Turma FkTurma, MC.FK_Disciplina FkDisciplina, ISNULL(MC.FK_GrupoOpcaoDisciplinar, 0) FkGrupoOpcaoDisciplinar, MC.PK_MatrizCurricular IdMatrizCurricular 
											 FROM M_OfertaCurricular OC 
											 JOIN C_DistribuicaoCurricular DC ON DC.PK_DistribuicaoCurricular = OC.FK_DistribuicaoCurricular 
											 JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = DC.FK_MatrizCurricular 
											 WHERE OC.FK_Turma IN ({string.Join(",", idsTurma)}) AND MC.FK_Disciplina IN ({string.Join(",", idsDisciplina)})";
                }
                else
                {
                    bd = BdItem.Gestao;
                    sql = $@"SELECT OC.FK_Turma FkTurma, MC.FK_Disciplina FkDisciplina, ISNULL(MC.FK_GrupoOpcaoDisciplinar, 0) FkGrupoOpcaoDisciplinar, MC.PK_MatrizCurricular IdMatrizCurricular 
											 FROM M_OfertaCurricular OC 
											 JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular 
											 WHERE OC.FK_Turma IN ({string.Join(",", idsTurma)}) AND MC.FK_Disciplina IN ({string.Join(",", idsDisciplina)})";
                }

                var linhas = SQL.Q(bd, sql, SQL.EmptyParam).ToTypedList<TurmaDisciplinaMatrizRow>();
                foreach (var linha in linhas)
                {
                    // When two matrices produce the same key, the later row overwrites the earlier
                    // one.
                    _hash[GetKey(linha.FkTurma, linha.FkDisciplina, linha.FkGrupoOpcaoDisciplinar, app)] =
                        linha.IdMatrizCurricular;
                }
            }
        }

        /// <summary>
        /// e.g. turma 5, disciplina 8, group 0 and app value 1 give "5#8#0#1".
        /// </summary>
        private static string GetKey(int fkTurma, int fkDisciplina, int fkGrupoOpcaoDisciplinar, AppItem app)
        {
            return $"{fkTurma}#{fkDisciplina}#{fkGrupoOpcaoDisciplinar}#{(int)app}";
        }

        /// <summary>
        /// 0 quando a combinação não é resolvida.
        /// </summary>
        public int GetMatrizCurricular(int fkTurma, int fkDisciplina, int fkGrupoOpcaoDisciplinar, AppItem app)
        {
            if (!_hash.TryGetValue(GetKey(fkTurma, fkDisciplina, fkGrupoOpcaoDisciplinar, app), out var idMatriz))
            {
                return 0;
            }

            return idMatriz;
        }

        /// <summary>
        /// Property names match the SELECT aliases FkTurma, FkDisciplina, FkGrupoOpcaoDisciplinar
        /// and IdMatrizCurricular.
        /// </summary>
        private class TurmaDisciplinaMatrizRow
        {
            public int FkTurma { get; set; }
            public int FkDisciplina { get; set; }
            public int FkGrupoOpcaoDisciplinar { get; set; }
            public int IdMatrizCurricular { get; set; }
        }
    }
}
