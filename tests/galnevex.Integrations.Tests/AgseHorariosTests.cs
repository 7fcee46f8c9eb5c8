/*
 * Tests HorarioBaseManagerService and its helpers over H_ManchaHoraria rows. Linha builds a row
 * with defaults, and Gravar inserts rows through OrmLite; the export tests import both with using
 * static. Together the tests cover choosing the current version of each schedule, marking exports,
 * the weekly send log, IdHorario allocation, the diff between generations, the week and
 * periodicity helpers, substitution marking and the saved generation summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo;
using InovarDal;
using InovarDal.IdentOrmModel;
using ServiceStack.OrmLite;
using Xunit;

namespace galnevex.Integrations.Tests
{
    /// <summary>The AGSE schedule store (H_ManchaHoraria) and its export log.</summary>
    public class AgseHorariosTests : BaseDados
    {
        /// <summary>
        /// The defaults give a weekly Monday slot, 08:30–09:20, for school 1001 and group 500 over
        /// the whole year. A null idExportacao means the row has not been exported.
        /// </summary>
        internal static ManchaHoraria Linha(string idHorario, int professor, string idDia = "2", int? idExportacao = null, string estado = "1",
            string inicio = "2024-09-16", string fim = "2025-06-20", string periodicidade = "Semanal", string ocorrencias = null, int turma = 10, int disciplina = 500)
        {
            return new ManchaHoraria
            {
                AnoLetivo = 2024, IdHorario = idHorario, IdEscola = "1001", GrupoRecrutamento = "500", Estado = estado, AppItem = 2,
                IdDia = idDia, TipoEvento = "1", HoraInicio = "08:30", HoraFim = "09:20", FK_Disciplina = disciplina, IdDisciplina = "410",
                FK_Turma = turma, IdTurma = "7A", IdRegime = "1", Turno = 1, FK_Professor = professor, DocenteAtribuido = true,
                DocenteId = "210000007", DocenteTipo = "1", EventoDocenteInicio = inicio, EventoDocenteFim = fim,
                Periodicidade = periodicidade, Ocorrencias = ocorrencias, IdExportacao = idExportacao
            };
        }

        /// <summary>
        /// One Ident connection inserts all the rows, and the same objects are returned so callers
        /// can read their Id.
        /// </summary>
        internal static List<ManchaHoraria> Gravar(params ManchaHoraria[] linhas)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
                foreach (var l in linhas)
                    db.Insert(l);
            return linhas.ToList();
        }

        [Fact]
        public void AGSEExportacaoService_lista_relatorio_e_json_das_exportacoes()
        {
            // CriarDadosDummy writes four export records for 2024 and returns that count.
            Assert.Equal(4, AGSEExportacaoService.CriarDadosDummy(2024, "admin", "10.0.0.1").Value);

            var lista = AGSEExportacaoService.GetLista(2024).Value;
            Assert.Equal(4, lista.Count);
            Assert.Empty(AGSEExportacaoService.GetLista(2023).Value);
            Assert.All(lista, x => Assert.Equal("1001", x.CodAgrupamento));

            var falhada = lista.First(x => !x.Sucesso);
            // The failed record's errors carry the test-data marker. The successful record has
            // null errors.
            Assert.Contains("(dados de teste)", AGSEExportacaoService.GetRelatorio(falhada.Id).Value.Erros);
            Assert.Null(AGSEExportacaoService.GetRelatorio(lista.First(x => x.Sucesso).Id).Value.Erros);
            Assert.StartsWith("{\"", AGSEExportacaoService.GetJson(falhada.Id).Value);
            // An Id that does not exist gives a result that is not Ok.
            Assert.False(AGSEExportacaoService.GetRelatorio(999).Ok);
            Assert.False(AGSEExportacaoService.GetJson(999).Ok);
        }

        [Fact]
        public void GetAtuais_da_a_versao_pendente_ou_a_ultima_exportada_e_deixa_de_fora_os_fechados()
        {
            // A has exports 1 and 2 plus a pending row. B has exports 1 and 2. C has a pending
            // closed row (Estado "2") and export 1.
            Gravar(Linha("A", 7, idExportacao: 1), Linha("A", 7, idExportacao: 2, idDia: "3"), Linha("A", 7, idDia: "4"),
                Linha("B", 8, idExportacao: 1), Linha("B", 8, idExportacao: 2, idDia: "5"),
                Linha("C", 9, estado: "2"), Linha("C", 9, idExportacao: 1));

            var atuais = HorarioBaseManagerService.GetAtuais(2024);

            // For each IdHorario, a pending row wins over exported ones; otherwise the highest
            // IdExportacao wins. A gives day 4 and B gives export 2. C's current row is closed, so
            // C is dropped.
            Assert.Equal(new[] { "A#4#", "B#5#2" }, atuais.OrderBy(x => x.IdHorario).Select(x => x.IdHorario + "#" + x.IdDia + "#" + x.IdExportacao));
            // Closed rows are returned when asked for: one current row each for A and C.
            Assert.Equal(2, HorarioBaseManagerService.GetAtuais(2024, incluirFechados: true).Count(x => x.IdHorario == "C" || x.IdHorario == "A"));
            // Only B belongs to teacher 8.
            Assert.Single(HorarioBaseManagerService.GetAtuais(2024, fkProfessor: 8));
        }

        [Fact]
        public void GetToExport_e_MarcarExportados_marcam_o_enviado_e_deixam_pendente_o_que_mudou_entretanto()
        {
            var semTurma = Linha("B", 8);
            semTurma.IdTurma = "";
            var linhas = Gravar(Linha("A", 7), Linha("A", 7, idDia: "3"), semTurma, Linha("C", 9));

            var aExportar = HorarioBaseManagerService.GetToExport(2024);
            // Only pending rows that have a class code are returned, so B's row without IdTurma is
            // left out.
            Assert.Equal(new[] { "A", "A", "C" }, aExportar.Select(x => x.IdHorario).OrderBy(x => x));

            // C muda durante o envio: a linha enviada é substituída por outra.
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
                db.DeleteById<ManchaHoraria>(linhas[3].Id);
            // The new C row takes over, so the Id that was sent no longer exists.
            Gravar(Linha("C", 9, idDia: "6"));

            // Export 5 is stamped on each sent row that still exists. The IdHorarios of sent rows
            // that have gone are returned as pending.
            var pendentes = HorarioBaseManagerService.MarcarExportados(aExportar.ToDictionary(x => x.Id, x => x.IdHorario), 5);

            Assert.Equal(new[] { "C" }, pendentes);
            // A now carries export 5. B was never sent and C changed, so both remain unexported.
            Assert.Equal(new[] { "A#5", "B#", "C#" }, HorarioBaseManagerService.GetAtuais(2024).Select(x => x.IdHorario + "#" + x.IdExportacao).Distinct().OrderBy(x => x));
            Assert.DoesNotContain(HorarioBaseManagerService.GetToExport(2024), x => x.IdHorario == "A");
        }

        [Fact]
        public void RegistarEnvios_regista_as_semanas_e_GetEnvios_as_devolve()
        {
            var a = Gravar(Linha("A", 7))[0];
            var registo = new List<ManchaHorariaEnvio>
            {
                new ManchaHorariaEnvio { AnoLetivo = 2024, IdHorario = "A", Semana = new DateTime(2024, 9, 16), Aceite = true },
                new ManchaHorariaEnvio { AnoLetivo = 2024, IdHorario = "B", Semana = new DateTime(2024, 9, 16), Aceite = false }
            };

            // Each row in the map is stamped with export 3, and both weekly records are saved.
            // Here nothing is returned.
            Assert.Empty(HorarioBaseManagerService.RegistarEnvios(new Dictionary<int, string> { { a.Id, "A" } }, registo, 3, "admin"));

            var envios = HorarioBaseManagerService.GetEnvios(2024, null);
            Assert.Equal(2, envios.Count);
            // Both records get export 3, whether they were accepted or not.
            Assert.All(envios, e => Assert.Equal(3, e.IdExportacao));
            Assert.True(HorarioBaseManagerService.GetEnvios(2024, new[] { "A" }).Single().Aceite);
            // A is known to AGSE and B, whose only send was refused, is not.
            Assert.Equal(new[] { "A" }, HorarioBaseManagerService.GetIdsHorarioConhecidosDaAgse(new List<string> { "A", "B" }));
        }

        [Fact]
        public void AlocadorIdHorario_reusa_o_horario_do_docente_e_continua_a_numeracao_do_grupo()
        {
            // Teacher 7 already has number 00007 in the table, and teacher 8 has 00003 in the
            // existing list.
            Gravar(Linha("2425_1001_500_00007", 7, idExportacao: 1));
            var existentes = new List<ManchaHoraria> { Linha("2425_1001_500_00003", 8) };

            var alocador = new HorarioBaseManagerService.AlocadorIdHorario(2024, existentes);

            // A teacher who already has an IdHorario for the school and group gets it back.
            Assert.Equal("2425_1001_500_00003", alocador.Resolve("1001", "500", 8, true, null));
            // A new teacher gets the next number after the highest known, 00007, which is 00008.
            // Asking again for the same teacher returns the same id.
            Assert.Equal("2425_1001_500_00008", alocador.Resolve("1001", "500", 9, true, null));
            Assert.Equal("2425_1001_500_00008", alocador.Resolve("1001", "500", 9, true, null));
            // With the extra arguments true and "3", the same teacher gets a further number,
            // 00009.
            Assert.Equal("2425_1001_500_00009", alocador.Resolve("1001", "500", 9, true, null, true, "3"));
            // A group with no ids yet starts at 00001. The prefix 2425 comes from year 2024.
            Assert.Equal("2425_1001_110_00001", alocador.ResolveSemDocente("1001", "110", "N1"));
            // TryResolve only looks up ids: a known teacher gets theirs, and an unknown one gets
            // null.
            Assert.Equal("2425_1001_500_00003", alocador.TryResolve("1001", "500", 8, false, null));
            Assert.Null(alocador.TryResolve("1001", "500", 10, false, null));
        }

        [Fact]
        public void Compare_mantem_o_igual_substitui_o_que_mudou_e_apaga_o_que_falta()
        {
            var igual = Linha("A", 7, idDia: "2");
            var mudou = Linha("A", 7, idDia: "3");
            var falta = Linha("A", 7, idDia: "4");
            igual.Id = 1; mudou.Id = 2; falta.Id = 3;
            var novoIgual = Linha(null, 7, idDia: "2");
            // A row that differs only in the teacher's dates counts as equal.
            novoIgual.DocenteDataInicio = "2024-10-01"; // as datas do docente não contam
            var novoMudou = Linha(null, 7, idDia: "3", fim: "2025-01-31");
            var novo = Linha(null, 7, idDia: "6");

            // Item1 holds the new rows to insert, each given the allocator's IdHorario. Item2
            // holds the old rows to delete. The equal pair leaves both sides unchanged, the
            // changed row is replaced, and the missing row is deleted.
            var r = HorarioBaseManagerService.Compare(new List<ManchaHoraria> { novoIgual, novoMudou, novo }, new List<ManchaHoraria> { igual, mudou, falta }, m => "NOVO");

            Assert.Equal(new[] { "3", "6" }, r.Item1.Select(x => x.IdDia));
            Assert.All(r.Item1, x => Assert.Equal("NOVO", x.IdHorario));
            Assert.Equal(new[] { 2, 3 }, r.Item2.Select(x => x.Id).OrderBy(x => x));
        }

        [Fact]
        public void SemanaExportacao_semanas_dias_e_periodicidades()
        {
            var quarta = new DateTime(2024, 10, 2);
            // Segunda returns the Monday of the date's week, and a Monday returns itself.
            Assert.Equal(new DateTime(2024, 9, 30), SemanaExportacao.Segunda(quarta));
            Assert.Equal(new DateTime(2024, 9, 30), SemanaExportacao.Segunda(new DateTime(2024, 9, 30)));
            // Weeks run Monday to Sunday, so IdDia 1 (Sunday) falls six days after the Monday, and
            // IdDia 3 (Tuesday) falls one day after it.
            Assert.Equal(new DateTime(2024, 10, 6), SemanaExportacao.DiaDaSemana("1", quarta)); // 1 = domingo
            Assert.Equal(new DateTime(2024, 10, 1), SemanaExportacao.DiaDaSemana("3", quarta));

            var semanal = Linha("A", 7);
            Assert.True(SemanaExportacao.NaSemana(semanal, quarta));
            // The week of 30 June is past the row's end, so the row is not in it.
            Assert.False(SemanaExportacao.NaSemana(semanal, new DateTime(2025, 6, 30)));

            var quinzenal = Linha("A", 7, periodicidade: "Quinzenal", ocorrencias: "2024-09-17,2024-10-01");
            // A Quinzenal row is in a week only if one of its listed dates falls there. The week
            // before has none.
            Assert.True(SemanaExportacao.NaSemana(quinzenal, quarta));
            Assert.False(SemanaExportacao.NaSemana(quinzenal, quarta.AddDays(-7)));
            // DatasEnviadas gives that week's occurrence as both the start and the end.
            Assert.Equal(Tuple.Create("2024-10-01", "2024-10-01"), SemanaExportacao.DatasEnviadas(quinzenal, quarta));

            var substituida = Linha("A", 7, periodicidade: "SemanalSubstituida", ocorrencias: "2024-09-30");
            // For SemanalSubstituida, the listed dates are the weeks it skips, so the week of 30
            // September is out and the next week is in.
            Assert.False(SemanaExportacao.NaSemana(substituida, quarta));
            Assert.True(SemanaExportacao.NaSemana(substituida, quarta.AddDays(7)));

            var comPausas = Linha("A", 7, periodicidade: "SemanalComPausas", ocorrencias: "2024-09-17,2024-09-24,2024-11-26");
            // For SemanalComPausas, the listed dates are the weeks it runs, so 21 October, which
            // is not listed, is out.
            Assert.False(SemanaExportacao.NaSemana(comPausas, new DateTime(2024, 10, 21)));
            Assert.True(SemanaExportacao.NaSemana(comPausas, new DateTime(2024, 9, 24)));

            // The row ended on 27 September, before the week of the given Wednesday.
            Assert.True(SemanaExportacao.Acabou(Linha("A", 7, fim: "2024-09-27"), quarta));
        }

        /// <summary>
        /// Returns n dates starting at inicio, passo days apart.
        /// </summary>
        private static List<DateTime> Semanas(DateTime inicio, int n, int passo = 7) =>
            Enumerable.Range(0, n).Select(i => inicio.AddDays(i * passo)).ToList();

        [Fact]
        public void Periodicidade_das_aulas_e_semestre()
        {
            var segunda = new DateTime(2024, 9, 16);
            Func<DateTime, bool> letivo = d => true, ninguem = d => false;
            Assert.Equal(Periodicidade.Unica, PeriodicidadeEvento.Classificar(Semanas(segunda, 1), letivo, ninguem));
            Assert.Equal(Periodicidade.Semanal, PeriodicidadeEvento.Classificar(Semanas(segunda, 10), letivo, ninguem));
            Assert.Equal(Periodicidade.Quinzenal, PeriodicidadeEvento.Classificar(Semanas(segunda, 5, 14), letivo, ninguem));
            // One date is Unica, steps of 7 days are Semanal, steps of 14 are Quinzenal, and steps
            // of 21 are Irregular.
            Assert.Equal(Periodicidade.Irregular, PeriodicidadeEvento.Classificar(Semanas(segunda, 4, 21), letivo, ninguem));

            // Four weeks, then five weeks without a lesson, then four more weeks.
            var comPausa = Semanas(segunda, 4).Concat(Semanas(segunda.AddDays(7 * 9), 4)).ToList();
            // A gap of teaching weeks in which no one else gave the lesson makes the row
            // SemanalComPausas.
            Assert.Equal(Periodicidade.SemanalComPausas, PeriodicidadeEvento.Classificar(comPausa, letivo, ninguem));
            Assert.Equal(Periodicidade.Semanal, PeriodicidadeEvento.Classificar(comPausa, letivo, d => true)); // outro docente deu as aulas
            Assert.Equal(Periodicidade.Semanal, PeriodicidadeEvento.Classificar(comPausa, d => d < segunda.AddDays(7 * 5), ninguem)); // férias: sem semanas letivas sem aula

            var semestres = new List<Tuple<DateTime, DateTime>> { Tuple.Create(segunda, new DateTime(2025, 1, 31)), Tuple.Create(new DateTime(2025, 2, 3), new DateTime(2025, 6, 20)) };
            // A weekly event that ends in the last week of the first semester is Semestral. One
            // that ends later in the year, or mid-semester, stays weekly, and so does one checked
            // with no semesters.
            Assert.Equal(Periodicidade.Semestral, SemestreEvento.Classificar(Periodicidade.Semanal, segunda, new DateTime(2025, 1, 27), semestres));
            Assert.Equal(Periodicidade.Semanal, SemestreEvento.Classificar(Periodicidade.Semanal, segunda, new DateTime(2025, 6, 16), semestres));
            Assert.Equal(Periodicidade.Semanal, SemestreEvento.Classificar(Periodicidade.Semanal, segunda, new DateTime(2024, 10, 14), semestres));
            Assert.Equal(Periodicidade.Semanal, SemestreEvento.Classificar(Periodicidade.Semanal, segunda, new DateTime(2025, 1, 27), null));
        }

        [Fact]
        public void Substituicoes_regresso_do_titular_e_substituicao_total()
        {
            var regresso = Linha("A", 7);
            regresso.DocenteTipo = "2";
            regresso.DocenteSubIdMotivo = "3";
            var substituto = Linha("B", 8);
            substituto.DocenteTipo = "2";
            var titular = Linha("C", 9, fim: "2024-09-30");
            var registos = new List<ManchaHoraria> { regresso, substituto, titular };

            // A type-2 row whose titular, as resolved by the lambda, is its own teacher is reset
            // to type 1 with no reason.
            SubstituicoesGeracao.MarcarRegressos(registos, m => 7);
            Assert.Equal("1#", regresso.DocenteTipo + "#" + regresso.DocenteSubIdMotivo);

            SubstituicoesGeracao.MarcarTotais(registos, m => m == substituto ? 9 : (int?)null);
            // Every slot of titular 9 (here only day 2) is covered by the substitute's row, so the
            // substitution is total and FK_ProfessorTitular is set.
            Assert.Equal(9, substituto.FK_ProfessorTitular);

            titular.IdDia = "5"; // o titular tem um tempo que o substituto não dá: não é total
            substituto.FK_ProfessorTitular = null;
            SubstituicoesGeracao.MarcarTotais(registos, m => m == substituto ? 9 : (int?)null);
            // Once the titular has a slot the substitute does not give, the substitution is no
            // longer total and the field stays null.
            Assert.Null(substituto.FK_ProfessorTitular);
        }

        [Fact]
        public void ManchaHorariaEstadoService_guarda_e_devolve_o_resumo_da_ultima_geracao()
        {
            // Before any generation has been saved, Get returns no state.
            Assert.Null(ManchaHorariaEstadoService.Get(2024).Value);
            var a = Linha("A", 7); a.Id = 1;
            var b = Linha("B", 8); b.Id = 2;
            var b2 = Linha("B", 8); b2.Id = 3;
            var c = Linha("C", 9); c.Id = 4;

            // New rows a and b against old rows b2 and c: A is new, C is deleted and B is in both
            // lists. TotalHorarios is 2, and B counts as altered.
            var totais = ManchaHorariaEstadoService.Calcular(new List<ManchaHoraria> { a, b }, new List<ManchaHoraria> { b2, c });
            ManchaHorariaEstadoService.Gravar(2024, totais, new DateTime(2024, 9, 1), "admin", "10.0.0.1");
            // Saving twice for the same year keeps a single state, the one from the later save.
            ManchaHorariaEstadoService.Gravar(2024, totais, new DateTime(2024, 9, 2), "admin", "10.0.0.1");

            var estado = ManchaHorariaEstadoService.Get(2024).Value;
            Assert.Equal(new object[] { new DateTime(2024, 9, 2), 2, 1, 1, 1 }, new object[] { estado.DataGeracao, estado.TotalHorarios, estado.TotalNovos, estado.TotalApagados, estado.TotalAlterados });
        }
    }
}
