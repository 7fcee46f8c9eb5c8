/*
 * Builds, for one school year, a report of the subjects students attend that have no complete
 * correspondence row in D_DisciplinaTurmaMISI. Rows come from the regular database, plus the
 * professional one when asked. Ler gathers them and Mapear turns them into LinhaDisciplina. Montar
 * then passes the rows to AlunosFora and TurmasComFalta, and both judge each class, matrix and
 * level group through TemCorrespondencia. Classes with gaps come back as a single ErroGeral, or
 * null when there are none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using Newtonsoft.Json;

namespace galnevex.Integrations.IGEFE.Menu
{
    /// <summary>
    /// Aviso das disciplinas que os alunos frequentam sem correspondência na tabela
    /// D_DisciplinaTurmaMISI.
    ///
    /// Este serviço só informa; não escreve nada na tabela.
    /// </summary>
    public static class CorrespondenciasService
    {
        /// <summary>
        /// Gives 1 only when the record's Igefe column is neither NULL, empty nor '{}'; with the
        /// left joins below, a line with no record also gets 0.
        /// </summary>
        private const string ColunaTemIgefe = "case when isnull(dtm.Igefe, '') in ('', '{}') then 0 else 1 end as TemIgefe ";

        /// <summary>
        /// Turmas de profissional sem nenhuma linha de correspondência.
        /// Da escola e do ano indicados.
        /// </summary>
        internal static List<int> TurmasProfissionalSemLinhas(int idEscola, int anoLetivo)
        {
            // Links the class to the school through its agrupamento entries in the GLOB database,
            // so one school can match several agrupamento keys.
            string escolasAgrupamento = $"select PK_EscolaAgrupamento from {SQL.GetBdName(BdItem.GLOB)}.dbo.D_EscolasAgrupamento where FK_Escola = @IdEscola";

        // Keeps classes of the year that have no professional record at all but do have at least
        // one offer with nonzero hours whose matrix and subject resolve.
        string sql = $@"select t.PK_Turma from M_Turma t where t.AnoLectivo = @AnoLetivo and t.FK_EscolaAgrupamento in ({escolasAgrupamento})
   and not exists (select 1 from {SQL.GetBdName(BdItem.D)}.dbo.D_DisciplinaTurmaMISI dtm
     where dtm.FK_Turma = t.PK_Turma and dtm.AppItem = @AppItem)
   and exists (select 1 from M_OfertaCurricular oc
     join C_DistribuicaoCurricular dc on oc.FK_DistribuicaoCurricular = dc.PK_DistribuicaoCurricular
     join C_MatrizCurricular mc on dc.FK_MatrizCurricular = mc.PK_MatrizCurricular
     join C_Disciplina d on mc.FK_Disciplina = d.PK_Disciplina
     where oc.FK_Turma = t.PK_Turma and oc.CargaHoraria <> 0) order by t.PK_Turma";

        // The result is in ascending class key order; it is empty when every class already has
        // lines.
        return SQL.Q(BdItem.InovarProfissional, sql, SQL.Parameter("AnoLetivo", anoLetivo), SQL.Parameter("IdEscola", idEscola), SQL.Parameter("AppItem", (int)AppItem.Profissional)).Rows.Cast<DataRow>().Select(r => r.Try("PK_Turma", 0)).ToList();
        }

        /// <summary>
        /// Returns null when no class has a subject without correspondence, so callers must check
        /// before using the result.
        /// </summary>
        public static ErroGeral DisciplinasSemCorrespondencia(int anoLetivo, bool temProfissional)
        {
            return Montar(Ler(anoLetivo, temProfissional));
        }

        internal static List<LinhaDisciplina> Ler(int anoLetivo, bool temProfissional)
        {
            // Regular rows always come first and professional rows are appended to the same list,
            // with App telling the two apart.
            var linhas = LerRegular(anoLetivo);
            if (temProfissional)
            {
                linhas.AddRange(LerProfissional(anoLetivo));
            }

            return linhas;
        }

        internal static ErroGeral Montar(List<LinhaDisciplina> linhas)
        {
            // The students who are out are worked out first, so each class in the report can carry
            // its own count of them.
            var alunosFora = AlunosFora(linhas);
            var turmas = TurmasComFalta(linhas, alunosFora);
            if (!turmas.Any())
            {
                return null;
            }

            return new ErroGeral()
            {
                Tipo = "DisciplinaSemCorrespondencia",
                Titulo = turmas.Count + " " + TiposErro.Titulo("DisciplinaSemCorrespondencia"),
                Turmas = turmas,
                AlunosFora = alunosFora.Count
            };
        }

        /// <summary>
        /// Avalia as linhas de um grupo. Havendo registos do nível que o aluno frequenta,
        /// contam esses; não havendo, contam todos os registos. Dos que contam valem só os
        /// exportáveis, e todos têm de ter correspondência preenchida.
        ///
        /// Devolve null quando há registos mas nenhum deles é exportável.
        /// </summary>
        private static bool? TemCorrespondencia(IEnumerable<LinhaDisciplina> mesmaDisciplina, int nivelMatricula)
        {
            // A line with no record comes from the left join finding no D_DisciplinaTurmaMISI row.
            var registos = mesmaDisciplina.Where(l => l.TemRegisto).ToList();
            // Records with level 0 never count as level matches; they are used only as the
            // fallback when no record matches the level. For example, with records at levels 0 and
            // 2 and an enrolment at level 2, only the level-2 record is judged.
            var registosDoNivel = registos.Where(l => l.NivelRegisto != 0 && l.NivelRegisto == nivelMatricula).ToList();
            var contam = (registosDoNivel.Any() ? registosDoNivel : registos).Where(l => l.Exportar).ToList();
            // Records exist but none is marked for export, so the group is not judged. For
            // example, a single level-2 record with Exportar false gives null.
            if (registos.Any() && !contam.Any())
            {
                return null;
            }

            // A group with no records at all gives false, not null.
            return contam.Any() && contam.All(l => l.TemIgefe);
        }

        /// <summary>
        /// Alunos em que nenhum dos grupos avaliados tem correspondência.
        /// </summary>
        internal static HashSet<Tuple<int, int>> AlunosFora(List<LinhaDisciplina> linhas)
        {
            // Tuple keys compare by value, so each (App, student) pair appears once in the set.
            return new HashSet<Tuple<int, int>>(
                linhas.GroupBy(l => Tuple.Create(l.App, l.IdAluno))
                    .Where(a =>
                    {
                        // A student is judged per class, matrix and level, and groups that give
                        // null are dropped before the decision.
                        var estados = a.GroupBy(l => new { l.IdTurma, l.IdMatriz, l.NivelMatricula })
                            .Select(g => TemCorrespondencia(g, g.Key.NivelMatricula))
                            .Where(e => e.HasValue).ToList();
                        // A student is out only when at least one group was judged and none of
                        // them has a correspondence. One good group is enough to keep the student
                        // in.
                        return estados.Any() && !estados.Any(e => e.Value);
                    })
                    .Select(a => a.Key));
        }

        /// <summary>
        /// When alunosFora is null, every class reports zero students out.
        /// </summary>
        internal static List<TurmaComErro> TurmasComFalta(List<LinhaDisciplina> linhas, HashSet<Tuple<int, int>> alunosFora = null)
        {
            var semCorrespondencia = new List<LinhaDisciplina>();
            // The same matrix at two enrolment levels forms two groups, and either one can flag
            // the class.
            foreach (var grupo in linhas.GroupBy(l => new { l.App, l.IdTurma, l.IdMatriz, l.NivelMatricula }))
            {
                var tem = TemCorrespondencia(grupo, grupo.Key.NivelMatricula);
                if (tem.HasValue && !tem.Value)
                {
                    // Only one line is kept per failing group, to carry the subject name into
                    // Detalhe.
                    semCorrespondencia.Add(grupo.First());
                }
            }

            // Counts, per (App, class), the distinct out students who had at least one judged
            // group in that class. An out student whose groups in a class all give null is not
            // counted there.
            var foraPorTurma = alunosFora == null ? null : linhas
                .Where(l => alunosFora.Contains(Tuple.Create(l.App, l.IdAluno)))
                .GroupBy(l => new { l.App, l.IdTurma, l.IdAluno, l.IdMatriz, l.NivelMatricula })
                .Where(g => TemCorrespondencia(g, g.Key.NivelMatricula) != null)
                .GroupBy(g => Tuple.Create(g.Key.App, g.Key.IdTurma))
                .ToDictionary(t => t.Key, t => t.Select(g => g.Key.IdAluno).Distinct().Count());

            // Detalhe lists each failing subject name once, in alphabetical order. The Correcao
            // payload carries the class key and App as JSON.
            return semCorrespondencia.GroupBy(l => new { l.App, l.IdTurma })
                .Select(g => new TurmaComErro()
                {
                    IdTurma = g.Key.IdTurma,
                    App = g.Key.App,
                    Turma = g.Key.IdTurma.ToString(),
                    AlunosFora = Contar(foraPorTurma, Tuple.Create(g.Key.App, g.Key.IdTurma)),
                    Detalhe = string.Join(", ", g.Select(l => l.Disciplina).Distinct().OrderBy(d => d)),
                    Correcao = new Correcao()
                    {
                        Acao = "Gizmox",
                        Evento = "AbrirJEqDisciplinas",
                        Payload = JsonConvert.SerializeObject(new { IdTurma = g.Key.IdTurma, App = g.Key.App })
                    }
                })
                .ToList();
        }

        /// <summary>
        /// Returns 0 both when there is no dictionary and when the class has no entry.
        /// </summary>
        private static int Contar(Dictionary<Tuple<int, int>, int> porTurma, Tuple<int, int> turma)
        {
            return porTurma != null && porTurma.TryGetValue(turma, out var n) ? n : 0;
        }

        /// <summary>
        /// Os alunos do ensino regular.
        /// </summary>
        private static List<LinhaDisciplina> LerRegular(int anoLetivo)
        {
            // The record joins only when its level equals the enrolment level or it has no level,
            // so each student line may repeat once per matching record. Only students with
            // ExportaAlunoMISI = 1 are read.
            var sql = @"select distinct m.FK_Aluno as IdAluno, t.PK_Turma, mc.PK_MatrizCurricular, d.NomeExtenso,
 isnull(m.FK_Nivel, 0) as NivelMatricula, dtm.PK_DisciplinaTurmaMISI, isnull(dtm.FK_Nivel, 0) as NivelRegisto,
 case when dtm.ExportarParaMISI = 1 then 1 else 0 end as Exportar, " + ColunaTemIgefe +
                @"from M_Matricula m
 join M_LinhaMatricula lm on m.PK_Matricula = lm.FK_Matricula
 join M_OfertaTurno ot on lm.FK_OfertaTurno = ot.PK_OfertaTurno
 join M_OfertaCurricular oc on ot.FK_OfertaCurricular = oc.PK_OfertaCurricular
 join M_Turma t on oc.FK_Turma = t.PK_Turma
 join C_MatrizCurricular mc on oc.FK_MatrizCurricular = mc.PK_MatrizCurricular
 join C_Disciplina d on mc.FK_Disciplina = d.PK_Disciplina
 left join D_DisciplinaTurmaMISI dtm on dtm.FK_MatrizCurricular = mc.PK_MatrizCurricular
   and dtm.FK_Turma = t.PK_Turma
   and dtm.AppItem = @AppItem and (dtm.FK_Nivel = m.FK_Nivel or isnull(dtm.FK_Nivel, 0) = 0)
where t.AnoLectivo = @AnoLetivo and m.ExportaAlunoMISI = 1";

            return Mapear(SQL.Q(BdItem.D, sql, SQL.Parameter("AnoLetivo", anoLetivo), SQL.Parameter("AppItem", (int)AppItem.Regular)), (int)AppItem.Regular);
        }

        private static List<LinhaDisciplina> LerProfissional(int anoLetivo)
        {
            // Professional rows fix both levels at 0 and Exportar at 1. TemCorrespondencia
            // therefore judges all records and never gives null, so a group passes only when it
            // has records and every one has Igefe.
            var sql = @"select distinct m.FK_Aluno as IdAluno, t.PK_Turma, mc.PK_MatrizCurricular, d.NomeExtenso,
 0 as NivelMatricula, dtm.PK_DisciplinaTurmaMISI, 0 as NivelRegisto, 1 as Exportar, " + ColunaTemIgefe +
                $@"from M_Matricula m
 join M_LinhaMatricula lm on m.PK_Matricula = lm.FK_Matricula
 join M_OfertaTurno ot on lm.FK_OfertaTurno = ot.PK_OfertaTurno
 join M_OfertaCurricular oc on ot.FK_OfertaCurricular = oc.PK_OfertaCurricular
 join M_Turma t on oc.FK_Turma = t.PK_Turma
 join C_DistribuicaoCurricular dc on oc.FK_DistribuicaoCurricular = dc.PK_DistribuicaoCurricular
 join C_MatrizCurricular mc on dc.FK_MatrizCurricular = mc.PK_MatrizCurricular
 join C_Disciplina d on mc.FK_Disciplina = d.PK_Disciplina
 left join {SQL.GetBdName(BdItem.D)}.dbo.D_DisciplinaTurmaMISI dtm on dtm.FK_MatrizCurricular = mc.PK_MatrizCurricular
   and dtm.FK_Turma = t.PK_Turma and dtm.AppItem = @AppItem
where t.AnoLectivo = @AnoLetivo and m.ExportarMISI = 1 and t.ExportarTurmaParaMISI = 1
 and oc.CargaHoraria <> 0";

            return Mapear(SQL.Q(BdItem.InovarProfissional, sql, SQL.Parameter("AnoLetivo", anoLetivo), SQL.Parameter("AppItem", (int)AppItem.Profissional)), (int)AppItem.Profissional);
        }

        private static List<LinhaDisciplina> Mapear(DataTable dt, int app)
        {
            var linhas = new List<LinhaDisciplina>();
            foreach (DataRow r in dt.Rows)
            {
                // TemRegisto needs a record key above zero, and the 0/1 flags from the SQL become
                // bools here.
                linhas.Add(new LinhaDisciplina()
                {
                    IdAluno = r.Try("IdAluno", 0),
                    IdTurma = r.Try("PK_Turma", 0),
                    App = app,
                    IdMatriz = r.Try("PK_MatrizCurricular", 0),
                    Disciplina = r.Try("NomeExtenso", ""),
                    NivelMatricula = r.Try("NivelMatricula", 0),
                    TemRegisto = r.Try("PK_DisciplinaTurmaMISI", 0) > 0,
                    NivelRegisto = r.Try("NivelRegisto", 0),
                    TemIgefe = r.Try("TemIgefe", 0) == 1,
                    Exportar = r.Try("Exportar", 0) == 1
                });
            }

            return linhas;
        }

        /// <summary>
        /// One row per student, class, matrix and joined record; App is set from the query that
        /// produced it, not from the row.
        /// </summary>
        internal class LinhaDisciplina
        {
            public int IdAluno { get; set; }
            public int IdTurma { get; set; }
            public int App { get; set; }
            public int IdMatriz { get; set; }
            public string Disciplina { get; set; }
            public int NivelMatricula { get; set; }
            public bool TemRegisto { get; set; }
            public int NivelRegisto { get; set; }

            /// <summary>Tem a configuração Igefe preenchida.</summary>
            public bool TemIgefe { get; set; }
            public bool Exportar { get; set; }
        }
    }
}
