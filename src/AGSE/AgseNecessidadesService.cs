/*
 * Reads the current timetable rows for a school year, passes them through VagasPorColocar, and
 * presents the result either as totals per school and recruitment group or as one editable row per
 * timetable, class and subject. Save maps edited rows back to the current rows by the same
 * composite key used to build the grid. For each row whose GrupoNecessidade changed, it builds a
 * pending clone with a newly resolved IdHorario, then hands originals, clones and the group's full
 * rows to RecriarEPersistir while holding HorarioBaseManagerService.LockIdHorario. Display names
 * come from database queries and the Exportação lookups, keyed by (AppItem, id) tuples so that ids
 * from different AppItem values are kept apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.AGSE.Exportacao.Lookups;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Responses;
using InovarDal.IdentOrmModel;
using ManchaHoraria = InovarDal.IdentOrmModel.ManchaHoraria;
using InovarMais.Core;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarProfissionalDAL.DAL;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using static galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo.SubstituicoesGeracao;
using static InovarServices.SubSistema;
using static galnevex.Integrations.IGEFE.Menu.NomesTurmas;

namespace galnevex.Integrations.AGSE
{
    public class AgseNecessidadesService
    {
        /// <summary>
        /// Lista as necessidades do ano letivo, independentemente da exportação ter sido feita ou não, agrupadas por
        /// escola e grupo de recrutamento.
        /// </summary>
        public static Result<List<NecessidadesTotaisGrupo>> GetTotaisPorGrupoRecrutamento(int anoLetivo)
        {
            try
            {
                // The chain is GetAtuais, then VagasPorColocar, then grouping. Any exception,
                // including a failed query, is swallowed and becomes the same generic error
                // message.
                return Result<List<NecessidadesTotaisGrupo>>.FromOk(
                    TotaisPorGrupoRecrutamento(VagasPorColocar(HorarioBaseManagerService.GetAtuais(anoLetivo))));
            }
            catch
            {
                return Result<List<NecessidadesTotaisGrupo>>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>Agrupa as necessidades por escola e grupo de recrutamento.</summary>
        internal static List<NecessidadesTotaisGrupo> TotaisPorGrupoRecrutamento(List<ManchaHoraria> necessidades)
        {
            // School names are loaded once before grouping. A school whose code is absent from the
            // active list gets an empty name through Try.
            var nomesEscolas = GetNomesEscolas();

            // Rows without a recruitment group are dropped. Each count is of distinct keys, so
            // repeated rows for one slot count once. For example, two rows with the same
            // IdHorario, AppItem, subject, day and hours, plus one on another day, give Tempos =
            // 2. Necessidades counts distinct GrupoNecessidade values, falling back to IdHorario
            // when the group is empty.
            return necessidades
                .Where(x => !string.IsNullOrEmpty(x.GrupoRecrutamento))
                .GroupBy(x => new { x.IdEscola, x.GrupoRecrutamento })
                .Select(g => new NecessidadesTotaisGrupo
                {
                    IdEscola = g.Key.IdEscola,
                    Escola = nomesEscolas.Try(g.Key.IdEscola, ""),
                    Grupo = g.Key.GrupoRecrutamento,
                    Tempos = g.Select(ChaveTempo).Distinct().Count(),
                    Necessidades = g.Select(ChaveNecessidade).Distinct().Count(),
                    Turmas = g.Select(x => Tuple.Create(x.AppItem, x.FK_Turma)).Distinct().Count()
                })
                .OrderBy(x => x.Escola)
                .ThenBy(x => x.Grupo)
                .ToList();
        }

        /// <summary>
        /// Lista as necessidades de atribuição de docentes de certo grupo de recrutamento numa escola, uma linha por
        /// disciplina e turma, com o grupo de necessidade editável conforme detetado pela AGSE.
        /// </summary>
        public static Result<List<ManchaHorariaNecessidade>> GetByPorGrupoRecrutamento(int anoLetivo, string idEscola,
            string grupo)
        {
            try
            {
                // The filter uses exact string equality on group and school code, so a value
                // differing only in case or spacing returns an empty list rather than an error.
                var atuais = VagasPorColocar(HorarioBaseManagerService.GetAtuais(anoLetivo))
                    .Where(x => x.GrupoRecrutamento == grupo && x.IdEscola == idEscola)
                    .ToList();
                // Names are resolved only for the filtered rows, which keeps the turma and
                // disciplina queries limited to this school and group.
                return Result<List<ManchaHorariaNecessidade>>.FromOk(MontarLista(atuais,
                    GetNomesEscolas().Try(idEscola, ""), ResolverNomes(atuais)));
            }
            catch
            {
                return Result<List<ManchaHorariaNecessidade>>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Agrupa os tempos de procura diários de cada disciplina e turma num registo por linha, com a necessidade em
        /// edição.
        /// </summary>
        internal static List<ManchaHorariaNecessidade> MontarLista(List<ManchaHoraria> atuais, string nomeEscola,
            NomesResolvidos nomes)
        {
            // The grouping key matches ChaveGrid in Save. Each grid row therefore maps back to
            // exactly the set of rows that Save looks up and rewrites for it.
            return atuais
                .GroupBy(x => Tuple.Create(x.IdHorario, x.AppItem, x.FK_Turma, x.FK_Disciplina))
                .Select(g =>
                {
                    // Descriptive fields and the displayed GrupoNecessidade come from the group's
                    // first row. Save also compares against the first matching row, so both sides
                    // agree on which value is current. Exportado is true if any row in the group
                    // has an export id.
                    var row = g.First();
                    var turma = Tuple.Create(row.AppItem, row.FK_Turma);
                    return new ManchaHorariaNecessidade
                    {
                        IdHorario = row.IdHorario,
                        AnoLetivo = row.AnoLetivo,
                        IdEscola = row.IdEscola,
                        Escola = nomeEscola,
                        Grupo = row.GrupoRecrutamento,
                        Ano = nomes.AnoPorTurma.Try(turma, ""),
                        Turma = nomes.NomesTurma.Try(turma, ""),
                        Disciplina = nomes.NomesDisciplina.Try(Tuple.Create(row.AppItem, row.FK_Disciplina), ""),
                        Tempos = g.Select(ChaveTempo).Distinct().Count(),
                        AppItem = row.AppItem,
                        FK_Turma = row.FK_Turma,
                        FK_Disciplina = row.FK_Disciplina,
                        GrupoNecessidade = row.GrupoNecessidade,
                        Exportado = g.Any(x => x.IdExportacao.HasValue)
                    };
                })
                .OrderBy(x => x.Ano)
                .ThenBy(x => x.Turma)
                .ThenBy(x => x.Disciplina)
                .ToList();
        }

        /// <summary>
        /// Guarda no processo de geração de horário as correções ao GrupoNecessidade que a AGSE tenha detetado de forma
        /// diferente da submetida. Só é permitido alterar o grupo de necessidade, que é o identificador da necessidade,
        /// não o docente colocado.
        /// </summary>
        public static Result Save(List<ManchaHorariaNecessidade> registos, string user, string ip)
        {
            // A null or empty list is treated as nothing to save and succeeds without touching the
            // lock or the database.
            if (registos == null || !registos.Any())
            {
                return Result.FromOk();
            }

            try
            {
                // School year, school and group are taken from the first record only. A record
                // belonging to another school or group finds no key in porChave and is silently
                // skipped.
                var anoLetivo = registos[0].AnoLetivo;
                var idEscola = registos[0].IdEscola;
                var grupo = registos[0].Grupo;

                // Reading the current state, allocating ids and persisting all happen inside this
                // lock. Other code taking the same lock cannot interleave between the read and the
                // write.
                lock (HorarioBaseManagerService.LockIdHorario)
                {
                    // manchaAtuais holds every current row of this school and group and goes to
                    // RecriarEPersistir. vagasAtuais is the VagasPorColocar subset, and only its
                    // rows can be changed.
                    var atuais = HorarioBaseManagerService.GetAtuais(anoLetivo);
                    var manchaAtuais = atuais.Where(x => x.GrupoRecrutamento == grupo && x.IdEscola == idEscola)
                        .ToList();
                    var vagasAtuais = VagasPorColocar(atuais).Where(x => x.GrupoRecrutamento == grupo && x.IdEscola == idEscola)
                        .ToList();

                    var porChave = vagasAtuais.ToLookup(x => ChaveGrid(x.IdHorario, x.AppItem, x.FK_Turma, x.FK_Disciplina));
                    var alteracoes = new List<AlteracaoNecessidade>();
                    foreach (var registo in registos)
                    {
                        var rows = porChave[ChaveGrid(registo.IdHorario, registo.AppItem, registo.FK_Turma, registo.FK_Disciplina)].ToList();
                        // string.Equals is ordinal, and null differs from an empty string. A
                        // record that changes null to "" therefore counts as an alteration. A key
                        // with no current rows is ignored.
                        if (rows.Any() && !string.Equals(rows[0].GrupoNecessidade, registo.GrupoNecessidade))
                        {
                            alteracoes.Add(new AlteracaoNecessidade { IdEscola = rows[0].IdEscola, Rows = rows, NovoGrupoNecessidade = registo.GrupoNecessidade });
                        }
                    }

                    if (!alteracoes.Any())
                    {
                        return Result.FromOk();
                    }

                    // An IdHorario is resolved once per distinct new group. Every grid row moved
                    // into the same new group shares one IdHorario.
                    var idsHorarioFinal = ResolverIdHorarioFinal(vagasAtuais, alteracoes, anoLetivo, grupo);

                    var registosFinais = new List<ManchaHoraria>();
                    var registosIniciais = new List<ManchaHoraria>();
                    foreach (var alteracao in alteracoes)
                    {
                        // A null group is looked up under "", which is the same key
                        // ResolverIdHorarioFinal stores it under.
                        var idHorarioFinalDoGrupo = idsHorarioFinal[alteracao.NovoGrupoNecessidade ?? ""];
                        foreach (var row in alteracao.Rows)
                        {
                            // The clone receives the new IdHorario and group, while the untouched
                            // original goes into registosIniciais. Both lists grow in step, one
                            // pair per row.
                            var copiaFinal = HorarioBaseManagerService.PrepararComoPendente(row.Clone());
                            copiaFinal.IdHorario = idHorarioFinalDoGrupo;
                            copiaFinal.GrupoNecessidade = alteracao.NovoGrupoNecessidade;
                            registosFinais.Add(copiaFinal);
                            registosIniciais.Add(row);
                        }
                    }

                    // The string "Necessidades" and the null argument are passed as given to
                    // RecriarEPersistir.
                    HorarioBaseManagerService.RecriarEPersistir(manchaAtuais, registosFinais, registosIniciais, user, ip, "Necessidades", null);
                    return Result.FromOk();
                }
            }
            catch
            {
                return Result.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Resolve, com o AlocadorIdHorario, o IdHorario final de cada novo grupo de necessidade.
        /// </summary>
        private static Dictionary<string, string> ResolverIdHorarioFinal(List<ManchaHoraria> atuais, List<AlteracaoNecessidade> alterados,
            int anoLetivo, string grupo)
        {
            var idHorarioFinal = new Dictionary<string, string>();
            // A single allocator, built from the current vacancy rows, serves all new groups in
            // this save.
            var alocador = new HorarioBaseManagerService.AlocadorIdHorario(anoLetivo, atuais);
            foreach (var novoGrupo in alterados.Select(x => x.NovoGrupoNecessidade).Distinct())
            {
                // The school comes from the first alteration carrying this group. Every alteration
                // here was filtered to one school, so any of them would give the same value.
                var idEscola = alterados.First(x => x.NovoGrupoNecessidade == novoGrupo).IdEscola;
                // A null group is stored under "". If both null and "" appear among the new
                // groups, the later resolution overwrites the earlier one.
                idHorarioFinal[novoGrupo ?? ""] = alocador.ResolveSemDocente(idEscola, grupo, novoGrupo);
            }

            return idHorarioFinal;
        }

        private static string ChaveGrid(string idHorario, int appItem, int fkTurma, int fkDisciplina)
        {
            // For example, IdHorario "H1", AppItem 0, turma 12 and disciplina 7 give the key
            // "H1#0#12#7".
            return string.Join("#", idHorario, appItem, fkTurma, fkDisciplina);
        }

        /// <summary>
        /// Chave que distingue uma necessidade: o GrupoNecessidade ou, na falta dele, o IdHorario.
        /// </summary>
        private static string ChaveNecessidade(ManchaHoraria m)
        {
            // Rows sharing a GrupoNecessidade count as one need even across different IdHorario
            // values. Rows without a group count once per IdHorario.
            return !string.IsNullOrEmpty(m.GrupoNecessidade) ? m.GrupoNecessidade : m.IdHorario;
        }

        /// <summary>Chave de um tempo de procura, para os contar uma só vez em cada disciplina.</summary>
        private static string ChaveTempo(ManchaHoraria m)
        {
            // Day and start and end times are part of the key, together with timetable, AppItem
            // and subject. Two rows for the same slot of the same subject collapse to one tempo,
            // even when they belong to different classes.
            return string.Join("#", m.IdHorario, m.AppItem, m.FK_Disciplina, m.IdDia, m.HoraInicio, m.HoraFim);
        }

        /// <summary>Resolve os nomes de turma e disciplina com os lookups da Exportação.</summary>
        internal static NomesResolvidos ResolverNomes(List<ManchaHoraria> atuais)
        {
            var resultado = new NomesResolvidos
            {
                NomesTurma = new Dictionary<Tuple<int, int>, string>(),
                NomesDisciplina = new Dictionary<Tuple<int, int>, string>(),
                AnoPorTurma = new Dictionary<Tuple<int, int>, string>()
            };

            // o lookup de turma conforme o AppItem (1 = Profissional)
            foreach (var grupo in atuais.GroupBy(x => x.AppItem))
            {
                // The Profissional line uses a separate class-name service, and its years come
                // from another database in GetAnoPorTurma.
                var profissional = grupo.Key == (int)AppItem.Profissional;
                var idsTurma = grupo.Select(x => x.FK_Turma).Distinct().ToList();
                var nomesTurma = profissional
                    ? InovarServices.EnsinoBasico.UtilService.HashNomesTurmasProfissional(idsTurma, false, false, " - ", "")
                    : InovarServices.EnsinoBasico.UtilService.HashNomesTurmas(idsTurma, false, " - ", "");
                // Ids are paired with the AppItem here, so equal turma ids under different AppItem
                // values produce separate entries.
                Juntar(resultado.NomesTurma, grupo.Key, nomesTurma);
                Juntar(resultado.AnoPorTurma, grupo.Key, GetAnoPorTurma(idsTurma, profissional));
            }

            var disciplinas = atuais.Select(x => Tuple.Create(x.AppItem, x.FK_Disciplina)).Distinct().ToList();
            // The lookup is built once from every (AppItem, disciplina) pair and then read pair by
            // pair. This avoids a query per subject.
            var lookupDisciplinas = new DisciplinaNomeLookup(disciplinas);
            foreach (var disciplina in disciplinas)
            {
                resultado.NomesDisciplina[disciplina] = lookupDisciplinas.GetNomeExtenso(disciplina.Item1, disciplina.Item2);
            }

            return resultado;
        }

        private static void Juntar(Dictionary<Tuple<int, int>, string> destino, int appItem,
            Dictionary<int, string> porId)
        {
            foreach (var kv in porId)
            {
                // An existing key is overwritten, so the last dictionary merged for an AppItem
                // wins.
                destino[Tuple.Create(appItem, kv.Key)] = kv.Value;
            }
        }

        /// <summary>Ano a que cada turma pertence.</summary>
        private static Dictionary<int, string> GetAnoPorTurma(List<int> idsTurma, bool profissional)
        {
            // An empty id list would produce an empty IN clause, so it returns early. Profissional
            // classes also get no year when TemProfissional(false) is false, and the grid then
            // shows an empty year.
            if (!idsTurma.Any() || (profissional && !TemProfissional(false)))
            {
                return new Dictionary<int, string>();
            }

            // The ids are integers joined into the IN clause by BuildIN. The database is chosen by
            // line: Security for Profissional, Est otherwise.
            var turmas = SQL.Q(profissional ? BdItem.Security : BdItem.Est,
                    "SELECT PK_Turma, FK_Ano FROM M_Turma WHERE PK_Turma IN " + InovarServices.GLOBAL_.UtilService.BuildIN(idsTurma, ""),
                    SQL.EmptyParam)
                .ToTypedList<TurmaAnoRow>();
            if (profissional)
            {
                // AnoCurricular123 is read once, before mapping, and applied to every class.
                var anoCurricular123 = AnoCurricular123();
                return turmas.ToDictionary(x => x.PK_Turma,
                    x => InovarProfissionalDAL.DAL.UtilService.GetDescricaoAnoCurricular(x.FK_Ano, anoCurricular123));
            }

            // For the other lines, FK_Ano is looked up in D_NomeAnoEscolar. An unknown year id
            // yields an empty string.
            var anosEscolares = SQL.Q(BdItem.Gops, "SELECT PK_NomeAnoEscolar, Designacao FROM D_NomeAnoEscolar", SQL.EmptyParam)
                .ToTypedList<AnoEscolarRow>()
                .ToDictionary(x => x.PK_NomeAnoEscolar, x => x.Designacao);
            return turmas.ToDictionary(x => x.PK_Turma, x => anosEscolares.Try(x.FK_Ano, ""));
        }

        /// <summary>
        /// Nome de cada escola ativa, pelo código MISI.
        /// </summary>
        internal static Dictionary<string, string> GetNomesEscolas()
        {
            // Grouping by code and keeping the first name prevents ToDictionary from throwing when
            // two active rows share a MISI code. Rows with an empty code are dropped.
            return SQL.Q(BdItem.Gops, "SELECT CodigoEscolaMISI, NomeEscola FROM D_EscolasAgrupamento WHERE Activa = 1", SQL.EmptyParam)
                .ToTypedList<EscolaRow>()
                .Where(x => !string.IsNullOrEmpty(x.CodigoEscolaMISI))
                .GroupBy(x => x.CodigoEscolaMISI)
                .ToDictionary(g => g.Key, g => g.First().NomeEscola);
        }

        /// <summary>Sigla de cada escola ativa, pelo código MISI.</summary>
        internal static Dictionary<string, string> GetSiglasEscolas()
        {
            // The sigla is aliased to NomeEscola so the same row class can be reused. Blank siglas
            // are excluded and the rest are trimmed.
            return SQL.Q(BdItem.Gops, "SELECT CodigoEscolaMISI, Sigla AS NomeEscola FROM D_EscolasAgrupamento WHERE Activa = 1", SQL.EmptyParam)
                .ToTypedList<EscolaRow>()
                .Where(x => !string.IsNullOrEmpty(x.CodigoEscolaMISI) && !string.IsNullOrWhiteSpace(x.NomeEscola))
                .GroupBy(x => x.CodigoEscolaMISI)
                .ToDictionary(g => g.Key, g => g.First().NomeEscola.Trim());
        }

        /// <summary>Correção do GrupoNecessidade, para aplicar às filas de uma mesma disciplina.</summary>
        private class AlteracaoNecessidade
        {
            public string IdEscola { get; set; }

            /// <summary>
            /// All vacancy rows that share one grid key, meaning one subject and class in one
            /// timetable. They are moved to the new group together.
            /// </summary>
            public List<ManchaHoraria> Rows { get; set; }

            public string NovoGrupoNecessidade { get; set; }
        }

        /// <summary>Conjuntos de nomes resolvidos para uma grelha.</summary>
        internal class NomesResolvidos
        {
            /// <summary>
            /// Each dictionary is keyed by (AppItem, id), the same tuples MontarLista builds to
            /// read them.
            /// </summary>
            public Dictionary<Tuple<int, int>, string> NomesTurma { get; set; }

            public Dictionary<Tuple<int, int>, string> NomesDisciplina { get; set; }

            public Dictionary<Tuple<int, int>, string> AnoPorTurma { get; set; }
        }

        /// <summary>Ano de uma turma, na linha Profissional via AnoCurricular e nas restantes via D_NomeAnoEscolar.</summary>
        private class TurmaAnoRow
        {
            public int PK_Turma { get; set; }

            public int FK_Ano { get; set; }
        }

        /// <summary>
        /// Maps the year id to its designation for the lines other than Profissional.
        /// </summary>
        private class AnoEscolarRow
        {
            public int PK_NomeAnoEscolar { get; set; }

            public string Designacao { get; set; }
        }

        /// <summary>
        /// Also used by GetSiglasEscolas, where NomeEscola carries the sigla through the SQL alias.
        /// </summary>
        private class EscolaRow
        {
            public string CodigoEscolaMISI { get; set; }

            public string NomeEscola { get; set; }
        }
    }
}
