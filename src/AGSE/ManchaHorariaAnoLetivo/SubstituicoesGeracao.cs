/*
 * Works out how teachers replaced one another on the same timetable slots and marks the replacing
 * rows with the teacher they stand in for (FK_ProfessorTitular). The rows are compared by slot,
 * class and recruitment-group string keys, and by date ranges that default to open ends.
 * MarcarRegressos and MarcarTotais set FK_ProfessorTitular and DocenteTipo directly from a
 * titularDe callback. Continuacoes links later rows to the rows they continue, and
 * MarcarContinuacoes turns those links into titular teachers. AcabadasPorTransferencia and
 * HorariosAFechar find past rows that others have taken over and decide which of them to close.
 */
using galnevex.Integrations.AGSE.Exportacao;
using InovarDal;
using IdentOrmModel = InovarDal.IdentOrmModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo
{
    static class SubstituicoesGeracao
    {
        /// <summary>
        /// Slot key: the same class, subject, day, times and shift give the same string for any
        /// teacher, so rows of different teachers on one slot collide on purpose.
        /// </summary>
        internal static string Tempo(IdentOrmModel.ManchaHoraria m)
            => string.Join("#", m.AppItem, m.FK_Turma, m.FK_Disciplina, m.IdDia, m.HoraInicio, m.HoraFim, m.Turno);

        static string EscolaGrupo(IdentOrmModel.ManchaHoraria m) => m.IdEscola + "#" + m.GrupoRecrutamento;

        /// <summary>
        /// A date that does not parse counts as DateTime.MinValue, so a row with no start is
        /// treated as having begun before any other.
        /// </summary>
        static DateTime Inicio(IdentOrmModel.ManchaHoraria m) => HorarioBaseManagerService.ParseData(m.EventoDocenteInicio) ?? DateTime.MinValue;

        /// <summary>
        /// A missing end becomes DateTime.MaxValue, which later methods use to mean an open-ended
        /// row that nobody can yet have continued.
        /// </summary>
        static DateTime Fim(IdentOrmModel.ManchaHoraria m) => HorarioBaseManagerService.ParseData(m.EventoDocenteFim) ?? DateTime.MaxValue;

        /// <summary>
        /// Like Tempo but without day and times, so it groups all lessons of a class, subject and
        /// shift across the week.
        /// </summary>
        internal static string TurmaDisciplinaTurno(IdentOrmModel.ManchaHoraria m)
            => string.Join("#", m.AppItem, m.FK_Turma, m.FK_Disciplina, m.Turno);

        /// <summary>
        /// Rows with TipoEvento "2" never appear in this lookup, so they are never offered as a
        /// placement for a vacancy.
        /// </summary>
        static System.Linq.ILookup<string, IdentOrmModel.ManchaHoraria> PorTurma(IEnumerable<IdentOrmModel.ManchaHoraria> linhas)
            => linhas.Where(m => m.TipoEvento != "2").ToLookup(TurmaDisciplinaTurno);

        /// <summary>
        /// A candidate counts as going on after the end date if it starts later, or if it ends
        /// later and its teacher is not teaching that class in the end week; with emParalelo an
        /// overlapping teacher is taken as parallel, not as a successor.
        /// </summary>
        static bool ContinuaDepois(IdentOrmModel.ManchaHoraria c, DateTime fim, bool emParalelo)
            => Inicio(c) > fim || (Fim(c) > fim && !emParalelo);

        /// <summary>
        /// Finds rows of other teachers in the same class, subject and shift that carry on after
        /// this row ends; an open-ended row yields nothing.
        /// </summary>
        static IEnumerable<IdentOrmModel.ManchaHoraria> Colocacao(IdentOrmModel.ManchaHoraria vaga, System.Linq.ILookup<string, IdentOrmModel.ManchaHoraria> porTurma)
        {
            var fim = Fim(vaga);
            if (fim == DateTime.MaxValue) return Enumerable.Empty<IdentOrmModel.ManchaHoraria>();

            var outrosNaTurma = porTurma[TurmaDisciplinaTurno(vaga)]
                .Where(c => c.FK_Professor != vaga.FK_Professor).ToList();

            // Teachers for whom SemanaExportacao.NaSemana holds at the vacancy's end date; their
            // rows only qualify by starting after that date.
            var emParalelo = new HashSet<int>(outrosNaTurma
                .Where(c => AGSE.Exportacao.SemanaExportacao.NaSemana(c, fim))
                .Select(c => c.FK_Professor));

            return outrosNaTurma.Where(c => ContinuaDepois(c, fim, emParalelo.Contains(c.FK_Professor)));
        }

        /// <summary>
        /// Returns vacancy rows still to be filled: not of type "2", whose IdHorario is not shared
        /// by any row with a teacher, and with no placement found by Colocacao.
        /// </summary>
        internal static List<IdentOrmModel.ManchaHoraria> VagasPorColocar(List<IdentOrmModel.ManchaHoraria> linhas)
        {
            var porTurma = PorTurma(linhas);
            // Null and empty IdHorario values are left out here, so the "?? \"\"" test below never
            // matches and vacancies without a schedule id pass that check.
            var comDocente = new HashSet<string>(linhas.Where(m => m.DocenteAtribuido && !string.IsNullOrEmpty(m.IdHorario)).Select(m => m.IdHorario));
            return linhas.Where(m => !m.DocenteAtribuido && m.TipoEvento != "2"
                && !comDocente.Contains(m.IdHorario ?? "")
                && !Colocacao(m, porTurma).Any()).ToList();
        }

        /// <summary>
        /// A substitution row (DocenteTipo "2") whose titular, as titularDe reports, is its own
        /// teacher is turned back into a regular row and loses its substitution reason.
        /// </summary>
        internal static void MarcarRegressos(List<IdentOrmModel.ManchaHoraria> registos,
            Func<IdentOrmModel.ManchaHoraria, int?> titularDe)
        {
            foreach (var h in registos.Where(m => m.DocenteAtribuido && m.DocenteTipo == "2" && titularDe(m) == m.FK_Professor))
            {
                h.DocenteTipo = "1";
                h.DocenteSubIdMotivo = null;
            }
        }

        /// <summary>
        /// Groups substitution rows by school and recruitment group, titular and substitute, with
        /// the date span from the earliest start to the latest end of each group.
        /// </summary>
        internal static void MarcarTotais(List<IdentOrmModel.ManchaHoraria> registos, Func<IdentOrmModel.ManchaHoraria, int?> titularDe)
        {
            var grupos = registos
                .Where(m => m.DocenteAtribuido && m.DocenteTipo == "2")
                .Select(m => new { Mancha = m, Titular = titularDe(m) })
                .Where(x => x.Titular != null && x.Titular.Value != x.Mancha.FK_Professor)
                .GroupBy(x => Tuple.Create(EscolaGrupo(x.Mancha), x.Titular.Value, x.Mancha.FK_Professor))
                .Select(g => new
                {
                    g.Key,
                    Manchas = g.Select(x => x.Mancha).ToList(),
                    Inicio = g.Min(x => Inicio(x.Mancha)),
                    Fim = g.Max(x => Fim(x.Mancha)),
                })
                .ToList();

            foreach (var s in grupos)
            {
                // When two substitutes of the same titular have overlapping spans, neither group
                // is marked, because the cover is split.
                var outro = grupos.Any(o => !ReferenceEquals(o, s)
                    && o.Key.Item1 == s.Key.Item1 && o.Key.Item2 == s.Key.Item2
                    && o.Inicio <= s.Fim && o.Fim >= s.Inicio);
                if (outro) continue;

                var tempos = new HashSet<string>(s.Manchas.Select(Tempo));
                // Marks the group only if every one of the titular's rows in that span shares a
                // slot with the substitute's rows. If the titular has no such rows, All is true
                // and the group is still marked.
                if (registos.Where(m => m.DocenteAtribuido && m.FK_Professor == s.Key.Item2
                        && EscolaGrupo(m) == s.Key.Item1
                        && Inicio(m) <= s.Fim && Fim(m) >= s.Inicio)
                    .All(m => tempos.Contains(Tempo(m))))
                    foreach (var m in s.Manchas) m.FK_ProfessorTitular = s.Key.Item2;
            }
        }

        /// <summary>
        /// Maps each continuing row (key) to the row it continues (value), running at most three
        /// rounds so continuations can themselves be continued.
        /// </summary>
        internal static Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria> Continuacoes(List<IdentOrmModel.ManchaHoraria> registos)
        {
            var resultado = new Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria>();
            // O grupo toma o do original do primeiro elo: doutra forma cada elo fica com o do seu
            // antecessor e uma cadeia de substitutos (100 → 200 → 300) parte-se nela.
            var grupoDasContinuacoes = new Dictionary<IdentOrmModel.ManchaHoraria, string>();
            // A vacancy groups by its own teacher and need group; a teacher row groups by its
            // titular, or its own teacher when it has none. Continuations found in earlier rounds
            // use the group stored for them.
            Func<IdentOrmModel.ManchaHoraria, string> grupo = m =>
                grupoDasContinuacoes.TryGetValue(m, out var g) ? g
                    : !m.DocenteAtribuido ? EscolaGrupo(m) + "#V#" + m.FK_Professor + "#" + m.GrupoNecessidade
                    : EscolaGrupo(m) + "#D#" + (m.FK_ProfessorTitular ?? m.FK_Professor);

            // The rows that may be continued: vacancies, regular rows, and substitution rows
            // already given a titular.
            var aSubstituir = registos
                .Where(m => !m.DocenteAtribuido || m.DocenteTipo != "2" || m.FK_ProfessorTitular != null)
                .ToList();
            // Only regular teacher rows can be continuations. A teacher row is matched on the
            // exact slot, and a vacancy on class, subject and shift.
            var originais = registos.Where(m => m.DocenteAtribuido && m.DocenteTipo != "2").ToList();
            var porTempo = originais.ToLookup(m => EscolaGrupo(m) + "#" + Tempo(m));
            var porTurma = originais.ToLookup(m => EscolaGrupo(m) + "#" + TurmaDisciplinaTurno(m));
            Func<IdentOrmModel.ManchaHoraria, IEnumerable<IdentOrmModel.ManchaHoraria>> candidatos = o =>
                o.DocenteAtribuido ? porTempo[EscolaGrupo(o) + "#" + Tempo(o)] : porTurma[EscolaGrupo(o) + "#" + TurmaDisciplinaTurno(o)];

            var porTurmaDisciplina = originais.ToLookup(TurmaDisciplina);

            for (var ronda = 0; ronda < 3; ++ronda)
            {
                var novas = new Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria>();
                foreach (var porGrupoOriginal in aSubstituir.GroupBy(grupo))
                {
                    var chave = porGrupoOriginal.Key;
                    // Candidates from the same group, or ones already linked in an earlier round,
                    // are skipped, so a row is never linked twice or to its own chain.
                    Func<IdentOrmModel.ManchaHoraria, List<IdentOrmModel.ManchaHoraria>> outros = o => candidatos(o)
                        .Where(c => grupo(c) != chave && !resultado.ContainsKey(c)).ToList();
                    var coberturaDoOriginal = new Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria>();
                    // SaidaComRegresso comes after Transferencia in the sequence, so where both
                    // link the same row, its pairing wins.
                    foreach (var par in Transferencia(porGrupoOriginal.ToList(), outros).Concat(SaidaComRegresso(porGrupoOriginal.ToList(), outros)))
                        coberturaDoOriginal[par.Key] = par.Value;
                    // If several groups claim one continuation, the original with the later end is
                    // kept.
                    foreach (var par in SemTurmaJaDada(coberturaDoOriginal, porTurmaDisciplina))
                        if (!novas.ContainsKey(par.Key) || Fim(par.Value) > Fim(novas[par.Key]))
                            novas[par.Key] = par.Value;
                }
                if (!novas.Any()) break;

                foreach (var par in novas) resultado[par.Key] = par.Value;

                foreach (var nova in novas)
                {
                    var o = nova.Value;
                    // Follows the chain back through resultado, capped at ten steps so a cycle
                    // cannot loop forever, and gives the new continuation the group of the last
                    // original reached.
                    for (int dentro = 0; dentro < 10 && resultado.TryGetValue(o, out var seguinte); o = seguinte, ++dentro) { }
                    grupoDasContinuacoes[nova.Key] = grupo(o);
                }
            }
            return resultado;
        }

        /// <summary>
        /// Drops every continuation of a teacher who also has a regular row in that class and
        /// subject that is not itself a continuation.
        /// </summary>
        static IEnumerable<KeyValuePair<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria>>
            SemTurmaJaDada(Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria> continuacoes,
                           System.Linq.ILookup<string, IdentOrmModel.ManchaHoraria> porTurmaDisciplina)
        {
            var comTurmaJaDada = new HashSet<int>(continuacoes.Keys
                .Where(c => porTurmaDisciplina[TurmaDisciplina(c)].Any(o => !continuacoes.ContainsKey(o)))
                .Select(c => c.FK_Professor));
            return continuacoes.Where(x => !comTurmaJaDada.Contains(x.Key.FK_Professor));
        }

        static string TurmaDisciplina(IdentOrmModel.ManchaHoraria m)
            => string.Join("#", EscolaGrupo(m), m.FK_Professor, m.AppItem, m.FK_Turma, m.FK_Disciplina);

        /// <summary>
        /// Links the rows that start after the origin group ends, provided a single teacher picks
        /// up all of its last week.
        /// </summary>
        static Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria> Transferencia(
            List<IdentOrmModel.ManchaHoraria> origem,
            Func<IdentOrmModel.ManchaHoraria, List<IdentOrmModel.ManchaHoraria>> outros)
        {
            var resultado = new Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria>();
            // If any origin row is open-ended, nothing can have followed it, so the result is
            // empty.
            if (origem.Any(o => Fim(o) == DateTime.MaxValue)) return resultado;

            var fim = origem.Max(x => Fim(x));
            Func<IdentOrmModel.ManchaHoraria, Tuple<IdentOrmModel.ManchaHoraria, List<IdentOrmModel.ManchaHoraria>>> comPrimeiros = o =>
            {
                var primeiros = outros(o).Where(c => Inicio(c) > Fim(o)).ToList();
                if (!primeiros.Any()) return Tuple.Create(o, primeiros);
                var primeiro = primeiros.Min(c => Inicio(c));
                var semana = SemanaExportacao.Segunda(primeiro);
                // After a teacher row, only teachers starting on the very first date count; after
                // a vacancy, any teacher starting in that first week counts.
                var quemComeca = new HashSet<int>(primeiros.Where(c => o.DocenteAtribuido ? Inicio(c) == primeiro : SemanaExportacao.Segunda(Inicio(c)) == semana).Select(c => c.FK_Professor));
                return Tuple.Create(o, primeiros.Where(c => quemComeca.Contains(c.FK_Professor)).ToList());
            };
            // Origin rows ending in the seven days before the latest end must all have a
            // successor, and the successors must share one teacher. For example, with a latest end
            // on the 20th, rows ending after the 13th are checked.
            var comPrimeiro = origem.Where(o => Fim(o) > fim.AddDays(-7)).Select(comPrimeiros).ToList();
            if (comPrimeiro.Any(x => !x.Item2.Any())) return resultado;

            var docentes = comPrimeiro.SelectMany(x => x.Item2).Select(c => c.FK_Professor).Distinct().ToList();
            if (docentes.Count != 1) return resultado;
            // Earlier-ending origin rows are linked too, but only when all their successors belong
            // to that same teacher.
            var anteriores = origem.Where(o => Fim(o) <= fim.AddDays(-7)).Select(comPrimeiros)
                .Where(x => x.Item2.Any() && x.Item2.All(c => c.FK_Professor == docentes[0]));
            foreach (var g in comPrimeiro.Concat(anteriores))
                foreach (var c in g.Item2) resultado[c] = g.Item1;
            return resultado;
        }

        /// <summary>
        /// Links replacement rows to regular rows in weekly substituted periods, one substitute
        /// teacher at a time.
        /// </summary>
        static Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria> SaidaComRegresso(
            List<IdentOrmModel.ManchaHoraria> origem,
            Func<IdentOrmModel.ManchaHoraria, List<IdentOrmModel.ManchaHoraria>> outros)
        {
            var resultado = new Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria>();
            // Applies only when every origin row has a teacher; a single vacancy in the group
            // gives an empty result.
            if (origem.Any(o => !o.DocenteAtribuido)) return resultado;

            // A candidate qualifies when the SemanaExportacao.Segunda of both its start and its
            // end is among the dates from the origin's Ocorrencias.
            var porDocente = origem.Where(o => o.Periodicidade == "SemanalSubstituida" && !string.IsNullOrEmpty(o.Ocorrencias))
                .Select(o => new { o, semanasDoDono = new HashSet<DateTime>(AGSE.Exportacao.SemanaExportacao.Datas(o.Ocorrencias)) })
                .SelectMany(a => outros(a.o), (a, c) => new { a.o, a.semanasDoDono, c })
                .Where(a => a.semanasDoDono.Contains(AGSE.Exportacao.SemanaExportacao.Segunda(Inicio(a.c)))
                         && a.semanasDoDono.Contains(AGSE.Exportacao.SemanaExportacao.Segunda(Fim(a.c))))
                .Select(a => Tuple.Create(a.c, a.o)).ToList();

            foreach (var grupo in porDocente.GroupBy(x => x.Item1.FK_Professor))
            {
                var semanas = new HashSet<DateTime>(grupo.SelectMany(x => AGSE.Exportacao.RegistoEnvios.DiasDeAula(x.Item1)).Select(AGSE.Exportacao.SemanaExportacao.Segunda));
                var tempos = new HashSet<string>(grupo.Select(x => Tempo(x.Item2)));
                // A substitute is dropped if another substitute teaches in any of the same weeks,
                // or if an origin slot it does not cover is active in one of those weeks.
                if (porDocente.Any(x => x.Item1.FK_Professor != grupo.Key && AGSE.Exportacao.RegistoEnvios.DiasDeAula(x.Item1).Any(d => semanas.Contains(AGSE.Exportacao.SemanaExportacao.Segunda(d))))
                    || origem.Any(o => !tempos.Contains(Tempo(o)) && semanas.Any(s => AGSE.Exportacao.SemanaExportacao.NaSemana(o, s))))
                    continue;
                foreach (var gg in grupo) resultado[gg.Item1] = gg.Item2;
            }
            return resultado;
        }

        /// <summary>
        /// Sets FK_ProfessorTitular on continuations in order of start date, so the earliest
        /// continuation of a vacancy is set before later ones copy from it.
        /// </summary>
        internal static void MarcarContinuacoes(Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria> continuacoes, List<IdentOrmModel.ManchaHoraria> registos, List<IdentOrmModel.ManchaHoraria> atuaisAulas, Func<IdentOrmModel.ManchaHoraria, string> horarioDoDocente = null)
        {
            // School, recruitment group and teacher of rows that teachers already hold outright
            // and that are not continuations.
            var comTurmaJaDada = new HashSet<string>(
                registos.Where(m => m.DocenteAtribuido && m.DocenteTipo != "2" && !continuacoes.ContainsKey(m))
                    .Select(m => EscolaGrupo(m) + "#" + m.FK_Professor));
            // For each continued vacancy, its continuation with the earliest start.
            var primeiroDaVaga = continuacoes
                .Where(x => !x.Value.DocenteAtribuido)
                .GroupBy(x => x.Value)
                .ToDictionary(g => g.Key, g => g.OrderBy(x => Inicio(x.Key)).First().Key);

            // Counts, per teacher, the distinct vacancies (teacher and need group) of which that
            // teacher holds the first continuation; each first continuation has an entry here.
            var vagasPorDocente = continuacoes
                .Where(x => !x.Value.DocenteAtribuido && primeiroDaVaga[x.Value] == x.Key)
                .GroupBy(x => EscolaGrupo(x.Key) + "#" + x.Key.FK_Professor)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Value.FK_Professor + "#" + x.Value.GrupoNecessidade).Distinct().Count());

            // Current lessons by Chave, keeping the first when keys repeat.
            var resolucao = atuaisAulas.GroupBy(Chave).ToDictionary(g => g.Key, g => g.First());

            foreach (var par in continuacoes.OrderBy(x => Inicio(x.Key)))
            {
                // Continuing a teacher row takes over that row's titular, or the teacher itself,
                // so chains point back to the first titular.
                if (par.Value.DocenteAtribuido)
                    par.Key.FK_ProfessorTitular = par.Value.FK_ProfessorTitular ?? par.Value.FK_Professor;
                else
                {
                    var primeiro = primeiroDaVaga[par.Value];
                    if (!ReferenceEquals(primeiro, par.Key))
                        par.Key.FK_ProfessorTitular = primeiro.FK_Professor != par.Key.FK_Professor ? primeiro.FK_ProfessorTitular ?? primeiro.FK_Professor : primeiro.FK_ProfessorTitular;
                    else
                    {
                        resolucao.TryGetValue(Chave(par.Key), out var jaDada);
                        resolucao.TryGetValue(Chave(par.Value), out var antigaAula);
                        // The continuation is split off when it already has a current lesson and
                        // the vacancy has none or one under another IdHorario.
                        var partido = jaDada != null && (antigaAula == null || jaDada.IdHorario != antigaAula.IdHorario);
                        var jaDoOriginal = jaDada != null && jaDada.FK_ProfessorTitular == par.Value.FK_Professor;

                        var chave = EscolaGrupo(par.Key) + "#" + par.Key.FK_Professor;
                        var horario = horarioDoDocente == null ? null : horarioDoDocente(par.Key);
                        // Without horarioDoDocente, a teacher holding the first continuation of
                        // more than one vacancy counts as hidden; with it, the teacher's schedule
                        // must match the vacancy's old lesson.
                        var encoberto = horario == null ? vagasPorDocente[chave] > 1 : antigaAula == null || horario != antigaAula.IdHorario;
                        if (comTurmaJaDada.Contains(chave) || encoberto || partido || jaDoOriginal)
                            par.Key.FK_ProfessorTitular = par.Value.FK_Professor;
                    }
                }
            }
        }

        /// <summary>
        /// Finds rows that ended before the current week and before the last week of the school
        /// year and have been taken over by another teacher.
        /// </summary>
        internal static HashSet<IdentOrmModel.ManchaHoraria> AcabadasPorTransferencia(List<IdentOrmModel.ManchaHoraria> registos, Dictionary<IdentOrmModel.ManchaHoraria, IdentOrmModel.ManchaHoraria> continuacoes, DateTime hoje, DateTime fimAnoLetivo)
        {
            var semanaAtual = AGSE.Exportacao.SemanaExportacao.Segunda(hoje);
            var ultimaSemana = AGSE.Exportacao.SemanaExportacao.Segunda(fimAnoLetivo);
            var porTempo = registos.ToLookup(Tempo);
            var porTurma = PorTurma(registos);
            return new HashSet<IdentOrmModel.ManchaHoraria>(registos.Where(m =>
            {
                var fim = Fim(m);
                if (fim == DateTime.MaxValue) return false;
                var semanaFim = AGSE.Exportacao.SemanaExportacao.Segunda(fim);
                if (semanaFim >= semanaAtual || semanaFim >= ultimaSemana) return false;
                // A vacancy has ended if some placement continues a different vacancy, or, when it
                // is not a continuation, does not have this vacancy's teacher as titular.
                if (!m.DocenteAtribuido)
                    return Colocacao(m, porTurma).Any(c => continuacoes.ContainsKey(c)
                        ? !MesmaVaga(continuacoes[c], m) : c.FK_ProfessorTitular != m.FK_Professor);

                // A teacher row has ended if another teacher on the same slot carries on after it
                // and the two are not linked through a titular either way or a shared titular.
                return porTempo[Tempo(m)].Any(c => c.FK_Professor != m.FK_Professor
                    && ContinuaDepois(c, fim, AGSE.Exportacao.SemanaExportacao.NaSemana(c, fim))
                    && c.FK_ProfessorTitular != m.FK_Professor && m.FK_ProfessorTitular != c.FK_Professor
                    && !(m.FK_ProfessorTitular != null && c.FK_ProfessorTitular == m.FK_ProfessorTitular)
                    && (!continuacoes.ContainsKey(c) || !MesmaVaga(continuacoes[c], m)));
            }));
        }

        /// <summary>
        /// The null and empty need groups compare as equal.
        /// </summary>
        static bool MesmaVaga(IdentOrmModel.ManchaHoraria vaga, IdentOrmModel.ManchaHoraria m)
            => !m.DocenteAtribuido && EscolaGrupo(vaga) == EscolaGrupo(m) && vaga.FK_Professor == m.FK_Professor
                && (vaga.GrupoNecessidade ?? "") == (m.GrupoNecessidade ?? "");

        /// <summary>
        /// Picks ended rows to close: those whose whole current schedule consists of ended rows
        /// known to the external side, and those missing from the current lessons but covered by a
        /// close that ends no earlier.
        /// </summary>
        internal static HashSet<IdentOrmModel.ManchaHoraria> HorariosAFechar(HashSet<IdentOrmModel.ManchaHoraria> acabadas, List<IdentOrmModel.ManchaHoraria> atuais, List<IdentOrmModel.ManchaHoraria> fechos, Func<List<string>, HashSet<string>> conhecidos)
        {
            var aFechar = new HashSet<IdentOrmModel.ManchaHoraria>();
            if (!acabadas.Any()) return aFechar;

            var acabadasPorChave = acabadas.ToLookup(Chave);
            // A schedule qualifies only if none of its rows is of type "2" and every row matches
            // an ended row by Chave.
            var horarios = atuais.GroupBy(x => x.IdHorario)
                .Where(g => g.All(x => x.TipoEvento != "2" && acabadasPorChave[Chave(x)].Any())).ToList();
            // The conhecidos callback is only called when there is at least one schedule id to
            // check.
            var conhecidosDaAgse = horarios.Any() ? conhecidos(horarios.Select(g => g.Key).ToList()) : new HashSet<string>();

            foreach (var g in horarios.Where(g => conhecidosDaAgse.Contains(g.Key)))
                foreach (var m in g) aFechar.UnionWith(acabadasPorChave[Chave(m)]);

            var fechosPorChave = fechos.ToLookup(Chave);
            var nosAtuais = new HashSet<string>(atuais.Select(Chave));
            aFechar.UnionWith(acabadas.Where(r => !nosAtuais.Contains(Chave(r))
                && fechosPorChave[Chave(r)].Any(f => Fim(r) <= Fim(f))));

            return aFechar;
        }

        /// <summary>
        /// Identity key extended with school and recruitment group, with a null group read as an
        /// empty string.
        /// </summary>
        internal static string Chave(IdentOrmModel.ManchaHoraria m)
            => string.Join("#", HorarioBaseManagerService.GetChaveIdentidade(m), m.IdEscola, m.GrupoRecrutamento ?? "");
    }
}
