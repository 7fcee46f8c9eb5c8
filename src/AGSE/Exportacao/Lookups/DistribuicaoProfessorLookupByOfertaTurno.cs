/*
 * Loads, per app, the teachers assigned to a batch of oferta-turno ids and keeps each assignment's
 * dates, state, shift number and optional-discipline group in memory for GetOfertaProfessorInfo.
 * The constructor groups the input pairs by app and runs one query per group. Profissional reads
 * M_ProfessorTurno from the Profissional database, and only when that subsystem exists; every
 * other app reads M_OfertaProfessor from Gestão. Both row types are copied into the same
 * OfertaProfessorInfo shape and keyed by oferta-turno, teacher and app, and a key that was not
 * loaded returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarMais.Core.Extensions.Data;
using InovarServices;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class DistribuicaoProfessorLookupByOfertaTurno
    {
        /// <summary>
        /// Keys are "{idOfertaTurno}#{idProfessor}#{app as int}" from GetKey; both query paths
        /// write into this one map.
        /// </summary>
        private readonly Dictionary<string, OfertaProfessorInfo> _hash =
            new Dictionary<string, OfertaProfessorInfo>();

        /// <summary>
        /// Carrega todos os "docentes atribuídos" das ofertas-turno do lote, uma query por app:
        /// Profissional usa M_ProfessorTurno no BD Profissional (só quando existe o subsistema profissional);
        /// as restantes apps usam M_OfertaProfessor no BD de Gestão.
        /// Map: (Fk_OfertaTurno, Fk_Professor, app) -> info.
        /// </summary>
        public DistribuicaoProfessorLookupByOfertaTurno(IEnumerable<Tuple<int, AppItem>> idsOfertaTurnoPorApp)
        {
            // Ids are de-duplicated per app, so (3,A),(3,A),(4,A) gives one query for A with IN
            // (3,4).
            var grupos = idsOfertaTurnoPorApp
                .GroupBy(x => x.Item2)
                .Select(g => new { App = g.Key, Ids = g.Select(x => x.Item1).Distinct().ToList() });

            foreach (var g in grupos)
            {
                if (g.App == AppItem.PROFISSIONAL)
                {
                    // When the subsystem is absent, Profissional ids load nothing and every lookup
                    // for them returns null.
                    if (SubSistema.TemProfissional(false))
                    {
                        // The Profissional path reaches the matrix through
                        // C_DistribuicaoCurricular. ISNULL turns a missing group into 0 so it fits
                        // the int property.
                        var sqlProf = $@"SELECT op.Fk_OfertaTurno, op.Fk_Professor, op.Inicio, op.Fim, op.Activo, ot.Numero, ISNULL(mc.FK_GrupoOpcaoDisciplinar, 0) FK_GrupoOpcaoDisciplinar 
										 FROM M_ProfessorTurno op
										 JOIN M_OfertaTurno ot ON ot.PK_OfertaTurno = op.Fk_OfertaTurno
										 JOIN M_OfertaCurricular oc ON oc.PK_OfertaCurricular = ot.FK_OfertaCurricular
										 JOIN C_DistribuicaoCurricular dc ON dc.PK_DistribuicaoCurricular = oc.FK_DistribuicaoCurricular
										 JOIN C_MatrizCurricular mc ON mc.PK_MatrizCurricular = dc.FK_MatrizCurricular
										 WHERE op.Fk_OfertaTurno IN ({string.Join(",", g.Ids)})";

                        var profRows = SQL.Q(BdItem.Profissional, sqlProf, SQL.EmptyParam).ToTypedList<ProfessorTurnoRow>();
                        foreach (var row in profRows)
                        {
                            // M_ProfessorTurno supplies no substitution reason or assignment date,
                            // so these are set to null and DateTime.MinValue. The key takes the
                            // app from the group rather than the row, and a repeated (turno,
                            // teacher) keeps the last row.
                            _hash[GetKey(row.Fk_OfertaTurno, row.Fk_Professor, g.App)] = new OfertaProfessorInfo
                            {
                                Inicio = row.Inicio,
                                Fim = row.Fim,
                                Fk_MotivoSubstituicao = null,
                                DataAtribuicao = DateTime.MinValue,
                                Activo = row.Activo,
                                Numero = row.Numero,
                                FK_GrupoOpcaoDisciplinar = row.FK_GrupoOpcaoDisciplinar
                            };
                        }
                    }
                }
                else
                {
                    // The Gestão path joins the matrix directly from
                    // M_OfertaCurricular.FK_MatrizCurricular, with no distribution table in
                    // between.
                    var sqlEscolar = $@"SELECT mop.Fk_OfertaTurno, mop.Fk_Professor, mop.Inicio, mop.Fim, mop.Fk_MotivoSubstituicao, mop.DataAtribuicao, mop.Activo, ot.Numero, ISNULL(mc.FK_GrupoOpcaoDisciplinar, 0) FK_GrupoOpcaoDisciplinar 
										 FROM M_OfertaProfessor mop
										 JOIN M_OfertaTurno ot ON ot.PK_OfertaTurno = mop.Fk_OfertaTurno
										 JOIN M_OfertaCurricular oc ON oc.PK_OfertaCurricular = ot.FK_OfertaCurricular
										 JOIN C_MatrizCurricular mc ON mc.PK_MatrizCurricular = oc.FK_MatrizCurricular
										 WHERE mop.Fk_OfertaTurno IN ({string.Join(",", g.Ids)})";

                    var escolarRows = SQL.Q(BdItem.Gestao, sqlEscolar, SQL.EmptyParam).ToTypedList<OfertaProfessorRow>();
                    foreach (var row in escolarRows)
                    {
                        // A Fk_MotivoSubstituicao of 0 or less becomes null (0 → null, 5 → 5). If
                        // several rows share a key, the last one returned overwrites the others.
                        _hash[GetKey(row.Fk_OfertaTurno, row.Fk_Professor, g.App)] = new OfertaProfessorInfo
                        {
                            Inicio = row.Inicio,
                            Fim = row.Fim,
                            Fk_MotivoSubstituicao = row.Fk_MotivoSubstituicao > 0 ? row.Fk_MotivoSubstituicao : (int?)null,
                            DataAtribuicao = row.DataAtribuicao,
                            Activo = row.Activo,
                            Numero = row.Numero,
                            FK_GrupoOpcaoDisciplinar = row.FK_GrupoOpcaoDisciplinar
                        };
                    }
                }
            }
        }

        /// <summary>
        /// e.g. oferta-turno 10, teacher 7 and app value 2 give "10#7#2".
        /// </summary>
        private static string GetKey(int idOfertaTurno, int idProfessor, AppItem appItem)
        {
            return $"{idOfertaTurno}#{idProfessor}#{(int)appItem}";
        }

        /// <summary>
        /// Devolve a info da distribuição do professor para a oferta-turno.
        /// null quando a (oferta-turno, professor) não está no lote.
        /// </summary>
        public OfertaProfessorInfo GetOfertaProfessorInfo(int idOfertaTurno, int idProfessor, AppItem appItem)
        {
            // Null means the triple was not loaded, which includes Profissional pairs when the
            // subsystem is absent.
            if (!_hash.TryGetValue(GetKey(idOfertaTurno, idProfessor, appItem), out var info))
            {
                return null;
            }

            return info;
        }

        /// <summary>
        /// Result shape shared by both sources; Fk_MotivoSubstituicao is null for Profissional rows
        /// and for Gestão rows whose reason is not above 0.
        /// </summary>
        public class OfertaProfessorInfo
        {
            public DateTime Inicio { get; set; }
            public DateTime Fim { get; set; }
            public int? Fk_MotivoSubstituicao { get; set; }
            public DateTime DataAtribuicao { get; set; }
            public bool Activo { get; set; }
            public int Numero { get; set; }
            public int FK_GrupoOpcaoDisciplinar { get; set; }
        }

        /// <summary>
        /// Gestão row; the reason is read as int and only mapped to int? when copied into
        /// OfertaProfessorInfo.
        /// </summary>
        private class OfertaProfessorRow
        {
            public int Fk_OfertaTurno { get; set; }
            public int Fk_Professor { get; set; }
            public DateTime Inicio { get; set; }
            public DateTime Fim { get; set; }
            public int Fk_MotivoSubstituicao { get; set; }
            public DateTime DataAtribuicao { get; set; }
            public bool Activo { get; set; }
            public int Numero { get; set; }
            public int FK_GrupoOpcaoDisciplinar { get; set; }
        }

        /// <summary>
        /// Profissional row, which has no reason or assignment-date columns.
        /// </summary>
        private class ProfessorTurnoRow
        {
            public int Fk_OfertaTurno { get; set; }
            public int Fk_Professor { get; set; }
            public DateTime Inicio { get; set; }
            public DateTime Fim { get; set; }
            public bool Activo { get; set; }
            public int Numero { get; set; }
            public int FK_GrupoOpcaoDisciplinar { get; set; }
        }
    }
}
