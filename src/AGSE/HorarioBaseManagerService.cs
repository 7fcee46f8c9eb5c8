/*
 * Keeps the base timetable rows (ManchaHoraria) of a school year in step with newly built rows.
 * GetAtuais and VersaoAtual pick the current version of each timetable: pending rows (IdExportacao
 * null) if it has any, otherwise the rows of its highest IdExportacao. Compare pairs new rows with
 * stored ones and asks a resolver, usually an AlocadorIdHorario, for each saved row's IdHorario.
 * RecriarEPersistir then adds pending copies of exported timetables that changed and writes
 * inserts, date updates, deletions and logs in one transaction. AlocadorIdHorario keeps
 * key-to-IdHorario maps and per-group counters that grow with every call, so ids handed out
 * earlier in its life are reused.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ServiceStack.OrmLite;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Shared;
using galnevex.Integrations.AGSE.Mappers;
using System.Globalization;

namespace galnevex.Integrations.AGSE
{
    public partial class HorarioBaseManagerService
    {
        /// <summary>
        /// Aggregated dates are always written back in this form, so rows already holding these
        /// exact strings compare equal as text in AplicarDatasAgregadas.
        /// </summary>
        private const string FormatoData = "yyyy-MM-dd";
        /// <summary>
        /// Formats are tried in this order with the invariant culture, so "10/09/2024" and
        /// "10-09-2024" both parse to 10 September 2024.
        /// </summary>
        private static readonly string[] FormatosDataAceites = new[] { "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy" };
        /// <summary>
        /// A group of "0" counts as no group: SaltarHorario skips such timetables and
        /// HorarioComGrupoDoDocente rejects them.
        /// </summary>
        internal const string GrupoRecrutamentoInvalido = "0";
        internal static readonly object LockIdHorario = new object();
        /// <summary>
        /// Built once from the mapper's keys; GrupoDoDocente accepts only groups found here.
        /// </summary>
        private static readonly HashSet<string> CatalogoGrupos = new HashSet<string>(EstadoNacionalAulaMapper.GetGruposRecrutamento().Keys);

        /// <summary>
        /// Normalises a teacher's group text against CatalogoGrupos and returns "" when it cannot
        /// be matched. Input is trimmed and cut at the first " - ", so "110 - Texto" becomes "110".
        /// If "110" is in the catalog, "110A" also maps to "110", because dropping one trailing
        /// letter leaves a known, all-digit group.
        /// </summary>
        internal static string GrupoDoDocente(string idEnumGrupo)
        {
            if (string.IsNullOrWhiteSpace(idEnumGrupo))
                return "";

            // The whitespace check above guarantees that id is non-empty after Trim, and the cut
            // below keeps at least one non-space character, so indexing the last character is
            // valid.
            var id = idEnumGrupo.Trim();
            var sep = id.IndexOf(" - ", StringComparison.Ordinal);
            if (sep > 0)
                id = id.Substring(0, sep).Trim();

            if (CatalogoGrupos.Contains(id))
                return id;

            // Sem a letra final, volta a ser um grupo conhecido.
            var semUltimo = id.Substring(0, id.Length - 1);
            if (char.IsLetter(id[id.Length - 1])
                && semUltimo.All(char.IsDigit)
                && CatalogoGrupos.Contains(semUltimo))
                return semUltimo;

            return "";
        }

        /// <summary>
        /// Returns the current rows of every timetable of the year: pending rows first, then, only
        /// for timetables with no selected pending row, the rows of their latest export.
        /// semDocenteAtribuido is inverted: true selects rows without an assigned teacher. Unless
        /// incluirFechados is set, a timetable with an Estado "2" row in any version is dropped
        /// entirely.
        /// </summary>
        public static List<ManchaHoraria> GetAtuais(int anoLetivo, bool? semDocenteAtribuido = null, int? fkProfessor = null, bool incluirFechados = false)
        {
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var q = conn.CreateExpression<ManchaHoraria>().Select();
                // Por defeito os horarios fechados ficam de fora.
                if (incluirFechados)
                    q.Where(x => x.AnoLetivo == anoLetivo && x.IdExportacao == null);
                else
                    q.Where(x => x.AnoLetivo == anoLetivo && x.IdExportacao == null && x.Estado != "2");
                // The flag is negated because it asks for rows without a teacher, while the column
                // records that one is assigned.
                if (semDocenteAtribuido.HasValue)
                    q.And(x => x.DocenteAtribuido == !semDocenteAtribuido.Value);
                if (fkProfessor.HasValue)
                    q.And(x => x.FK_Professor == fkProfessor.Value);
                // These are pending rows only; each timetable that appears here is excluded from
                // the exported query below.
                var pendentes = conn.SqlList<ManchaHoraria>(q.ToSelectStatement());

                // The subquery finds each IdHorario's highest IdExportacao over all exported rows
                // of the year, ignoring the Estado and teacher filters. The join keeps only that
                // export's rows, and the outer filters apply after it. If the latest export fails
                // the filters, the timetable yields nothing; an older export is not used in its
                // place.
                var sql = @"
select * from h_manchahoraria h
join (select IdHorario, Max(IdExportacao) IdExportacao From H_ManchaHoraria
where AnoLetivo = @anoLetivo and IdExportacao is not null group by IdHorario) as h2 on h.IdHorario = h2.IdHorario and h.IdExportacao = h2.IdExportacao
Where h.AnoLetivo = @anoLetivo" + (incluirFechados ? "" : " and h.Estado <> '2'");
                // Appended as a literal 0 or 1 and inverted in the same way as the pending query.
                if (semDocenteAtribuido.HasValue)
                    sql = sql + " and h.DocenteAtribuido = " + (semDocenteAtribuido.Value ? "0" : "1");
                if (fkProfessor.HasValue)
                    sql += " and h.FK_Professor = @fkProfessor";

                // Keeps each IdHorario to one source. Example: H1 has pending rows and exports 2
                // and 3, so only its pending rows are returned. The exclusion uses only pending
                // rows that passed the filters.
                if (pendentes.Any())
                    sql = sql + " and h.IdHorario not in " + InovarServices.GLOBAL_.UtilService.BuildIN(pendentes.Select(x => x.IdHorario).Distinct());
                sql += ";";

                // fkProfessor is passed even when the SQL does not use it; it is then null.
                var exportados = conn.SqlList<ManchaHoraria>(sql, new { anoLetivo, fkProfessor });
                var atuais = pendentes.Concat(exportados).ToList();
                if (incluirFechados)
                    return atuais;

                // Horarios com alguma linha fechada saem por inteiro.
                var idsFechados = new HashSet<string>(conn.SqlList<ManchaHoraria>(
                    "select distinct IdHorario from H_ManchaHoraria where AnoLetivo = @anoLetivo and Estado = '2';",
                    new { anoLetivo }).Select(x => x.IdHorario));
                // The closed-id query reads every row of the year, pending or exported, so one
                // Estado "2" row anywhere removes all of that timetable's rows from both sources.
                return idsFechados.Any() ? atuais.Where(x => !idsFechados.Contains(x.IdHorario)).ToList() : atuais;
            }
        }

        /// <summary>
        /// Builds ids such as "2425_ESC1_110_00007" from 2024, "ESC1", "110" and 7. The year needs
        /// at least four digits for Substring(2, 2). Sequences above 99999 give more than five
        /// digits. A null group leaves an empty part, as in "2425_ESC1__00007".
        /// </summary>
        internal static string BuildIdHorario(int anoLetivo, string idEscola, string grupoRecrutamento, int sequencial)
        {
            var anoInicio = anoLetivo.ToString().Substring(2, 2);
            var anoFim = (anoLetivo + 1).ToString().Substring(2, 2);
            return anoInicio + anoFim + '_' + idEscola + '_' + grupoRecrutamento + '_' + sequencial.ToString("D5");
        }

        /// <summary>
        /// Gives all rows of one teacher in one timetable a shared period. The rows are the new
        /// toSave rows plus the stored rows not being deleted, and each row is changed in place.
        /// Example: rows spanning 2024-09-10..2024-12-20 and 2025-01-06..2025-06-30 both become
        /// 2024-09-10..2025-06-30. The method returns only kept pending rows whose text changed,
        /// for a date-only UPDATE.
        /// </summary>
        internal static List<ManchaHoraria> AplicarDatasAgregadas(List<ManchaHoraria> toSave, List<ManchaHoraria> atuais, HashSet<int> idsToDelete)
        {
            var mantidas = atuais.Where(x => !idsToDelete.Contains(x.Id)).ToList();
            // Used to tell kept stored rows apart from new rows of toSave, which are inserted
            // anyway and need no UPDATE.
            var persistidas = new HashSet<ManchaHoraria>(mantidas);
            // Tuple keys compare by value, so rows with the same IdHorario and FK_Professor land
            // in one group even when they come from both lists.
            var porHorarioEProfessor = toSave.Concat(mantidas).ToLookup(x => Tuple.Create(x.IdHorario, x.FK_Professor));
            var toUpdate = new List<ManchaHoraria>();

            foreach (var chave in porHorarioEProfessor.Select(g => g.Key))
            {
                var linhas = porHorarioEProfessor[chave].ToList();
                var inicios = linhas.Select(x => ParseData(x.DocenteDataInicio)).Where(d => d.HasValue).Select(d => d.Value).ToList();
                var fins = linhas.Select(x => ParseData(x.DocenteDataFim)).Where(d => d.HasValue).Select(d => d.Value).ToList();
                // If no row has a parsable start, or none has a parsable end, the group is left
                // untouched; unparsable values in other groups are simply overwritten.
                if (!inicios.Any() || !fins.Any())
                    continue;

                // Todas as linhas do docente no horario ficam com o periodo agregado.
                var inicio = inicios.Min().ToString(FormatoData);
                var fim = fins.Max().ToString(FormatoData);
                var atribuicoes = linhas.Select(x => ParseData(x.DocenteDataAtribuicao)).Where(d => d.HasValue).Select(d => d.Value).ToList();
                // With no parsable attribution date, the attribution falls back to the aggregated
                // start.
                var atribuicao = atribuicoes.Any() ? atribuicoes.Min().ToString(FormatoData) : inicio;

                foreach (var linha in linhas)
                {
                    // The comparison is on text, so a row storing "10-09-2024" is rewritten to
                    // "2024-09-10" even though the date is the same.
                    if (linha.DocenteDataInicio == inicio && linha.DocenteDataFim == fim && linha.DocenteDataAtribuicao == atribuicao)
                        continue;
                    linha.DocenteDataInicio = inicio;
                    linha.DocenteDataFim = fim;
                    linha.DocenteDataAtribuicao = atribuicao;
                    // Exported rows are changed in memory but never returned, so their stored
                    // values stay as they are.
                    if (persistidas.Contains(linha) && !linha.IdExportacao.HasValue)
                        toUpdate.Add(linha);
                }
            }
            return toUpdate;
        }

        /// <summary>
        /// Returns null for null input or any text outside FormatosDataAceites, since TryParseExact
        /// fails in those cases.
        /// </summary>
        internal static DateTime? ParseData(string data)
        {
            DateTime valor;
            return DateTime.TryParseExact(data, FormatosDataAceites, CultureInfo.InvariantCulture, DateTimeStyles.None, out valor)
                ? valor
                : null;
        }

        /// <summary>
        /// Clears the key, the audit fields and IdExportacao so the row is inserted as a new
        /// pending row. It changes and returns the same instance.
        /// </summary>
        internal static ManchaHoraria PrepararComoPendente(ManchaHoraria m)
        {
            m.Id = 0;
            m.CreatedOn = null;
            m.CreatedBy = null;
            m.ModifiedOn = null;
            m.ModifiedBy = null;
            m.IdExportacao = null;
            return m;
        }

        /// <summary>
        /// Produces pending copies of the current rows of each changed timetable. A closed
        /// timetable copies all of its rows and marks each copy with Estado "2". Any other
        /// timetable copies only the rows not in idsJaTratados, that is, rows not being deleted or
        /// replaced. The replacing rows themselves come from toSave and are inserted separately.
        /// </summary>
        private static List<ManchaHoraria> RecriarExportados(List<ManchaHoraria> atuais, IEnumerable<string> idsHorarioAlterados, HashSet<int> idsJaTratados, HashSet<string> idsHorarioFechados)
        {
            var porHorario = atuais.ToLookup(x => x.IdHorario);
            var recriadas = new List<ManchaHoraria>();
            // Distinct stops a timetable that is both saved to and deleted from from being copied
            // twice.
            foreach (var idHorario in idsHorarioAlterados.Distinct())
            {
                var fechado = idsHorarioFechados.Contains(idHorario);
                var linhas = fechado
                    ? porHorario[idHorario].ToList()
                    : porHorario[idHorario].Where(x => !idsJaTratados.Contains(x.Id)).ToList();
                foreach (var linha in linhas)
                {
                    var copia = PrepararComoPendente(linha.Clone());
                    if (fechado)
                        copia.Estado = "2";
                    recriadas.Add(copia);
                }
            }
            return recriadas;
        }

        // Horario ja exportado que muda e recriado por inteiro; o que fica sem linhas e recriado fechado.
        internal static List<ManchaHoraria> RecriarSeNecessario(List<ManchaHoraria> atuais, List<ManchaHoraria> toSave, IEnumerable<string> idsHorarioEnvolvidos, HashSet<int> idsJaTratados, Func<List<string>, HashSet<string>> comHistoricoExportado)
        {
            var ids = idsHorarioEnvolvidos.Distinct().ToList();
            var atuaisPorHorario = atuais.ToLookup(x => x.IdHorario);
            // A timetable counts as exported when any of its current rows carries an IdExportacao.
            var idsHorarioExportados = new HashSet<string>(ids.Where(id => atuaisPorHorario[id].Any(x => x.IdExportacao.HasValue)));
            var idsHorarioComNovos = new HashSet<string>(toSave.Select(x => x.IdHorario));
            // A timetable closes when it gets no new rows and all of its current rows are being
            // removed. Example: H has rows 5 and 6, both in idsJaTratados, and no row of toSave,
            // so H closes. A timetable with no current rows never closes here.
            var idsHorarioFechados = new HashSet<string>(ids.Where(id =>
                !idsHorarioComNovos.Contains(id)
                && atuaisPorHorario[id].Any()
                && atuaisPorHorario[id].All(x => idsJaTratados.Contains(x.Id))));

            // Closed timetables with no exported current row are checked against history through
            // the callback; only ids it returns are re-created closed, and the rest are just
            // deleted.
            var fechadosSemExportacao = idsHorarioFechados.Where(id => !idsHorarioExportados.Contains(id)).ToList();
            if (fechadosSemExportacao.Any())
                idsHorarioExportados.UnionWith(comHistoricoExportado(fechadosSemExportacao));

            // Only exported timetables are re-created; changes to purely pending timetables go
            // through toSave and deletion alone.
            return RecriarExportados(atuais, idsHorarioExportados, idsJaTratados, idsHorarioFechados);
        }

        /// <summary>
        /// Returns those given ids that have any exported row in H_ManchaHoraria or an accepted row
        /// (Aceite = 1) in H_ManchaHoraria_Envio. The text from BuildIN is spliced into both halves
        /// of the union.
        /// </summary>
        internal static HashSet<string> GetIdsHorarioConhecidosDaAgse(List<string> idsHorario)
        {
            var ids = InovarServices.GLOBAL_.UtilService.BuildIN(idsHorario);
            var sql = "select IdHorario from H_ManchaHoraria where IdExportacao is not null and IdHorario in " + ids
                + " union select IdHorario from H_ManchaHoraria_Envio where Aceite = 1 and IdHorario in " + ids;
            // The first column of each result row is read as text, and the HashSet removes
            // repeats.
            return new HashSet<string>(SQL.Q(BdItem.Ident, sql, SQL.EmptyParam).Rows.Cast<DataRow>().Select(r => r[0].ToString()));
        }

        /// <summary>
        /// Receives one grouped row of the query in GetSequenciaisMaximos.
        /// </summary>
        private class MaxIdHorarioRow
        {
            public string IdEscola { get; set; }
            public int AnoLetivo { get; set; }
            public string GrupoRecrutamento { get; set; }
            public string MaxIdHorario { get; set; }
        }

        // Maior nr de IdHorario por IdEscola/AnoLetivo/GrupoRecrutamento - em SQL, porque o historico pode ter
        // dezenas de milhares de linhas.
        internal static Dictionary<Tuple<string, int, string>, int> GetSequenciaisMaximos(int anoLetivo)
        {
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // Max(IdHorario) is a text maximum. For ids built by BuildIdHorario within one
                // group, the prefix is the same and the sequence is padded to five digits, so the
                // text maximum is also the numeric maximum up to 99999.
                return conn.SqlList<MaxIdHorarioRow>(
                        "SELECT IdEscola, AnoLetivo, GrupoRecrutamento, Max(IdHorario) MaxIdHorario FROM H_ManchaHoraria WHERE AnoLetivo = @anoLetivo GROUP BY IdEscola, AnoLetivo, GrupoRecrutamento",
                        new { anoLetivo })
                    .GroupBy(x => Tuple.Create(x.IdEscola, x.AnoLetivo, x.GrupoRecrutamento ?? ""))
                    .ToDictionary(g => g.Key, g => g.Max(x => GetSequencialIdHorario(x.MaxIdHorario)));
            }
        }

        /// <summary>
        /// Hands out IdHorario values. _porProfessor maps GetChave keys to ids, and
        /// _sequencialPorGrupo keeps the last sequence used per school, year and group.
        /// ResolvePorChave mints a new id only when a key is missing. The constructor seeds every
        /// map from existing rows. The Try methods only look up, while Resolve, ResolveSemDocente
        /// and ResolveSubstituicaoTotal may mint new ids.
        /// </summary>
        public class AlocadorIdHorario
        {
            private readonly int _anoLetivo;
            /// <summary>
            /// Keys are the strings built by GetChave, which shape teacher, substitution, holder
            /// and need variants differently.
            /// </summary>
            private readonly Dictionary<string, string> _porProfessor;
            /// <summary>
            /// Keyed by school, year and group ("" for null); each holds the highest sequence used
            /// so far.
            /// </summary>
            private readonly Dictionary<Tuple<string, int, string>, int> _sequencialPorGrupo;

            // Primeiro IdHorario de cada docente; um horario de substituicao cede ao primeiro que nao o seja.
            private readonly Dictionary<int, string> _primeiroPorProfessor;

            // Docentes cujo primeiro IdHorario veio de uma substituicao.
            private readonly HashSet<int> _primeiroPorProfessorEhSubstituicao = new HashSet<int>();

            // Pares docente/turma cujo IdHorario veio de uma substituicao.
            private readonly HashSet<Tuple<int, int>> _porProfessorETurmaEhSubstituicao = new HashSet<Tuple<int, int>>();

            // IdHorario de cada docente em cada turma.
            private readonly Dictionary<Tuple<int, int>, string> _porProfessorETurma;

            private readonly List<ManchaHoraria> _existentes;
            private readonly List<ManchaHoraria> _exportadosSemDocente;
            /// <summary>
            /// Both lookups are built on the first call of TryResolveSemDocente and reused
            /// afterwards.
            /// </summary>
            private ILookup<Tuple<int, int, int, int>, ManchaHoraria> _semDocente;
            private ILookup<Tuple<int, int, int, int>, ManchaHoraria> _semDocenteExportados;

            // Aulas dos docentes que continuam o horario de um titular, por escola/grupo/docente.
            private readonly ILookup<string, ManchaHoraria> _aulasDeQuemContinua;

            /// <summary>
            /// Passes null, so exported rows without a teacher are read from the database the first
            /// time TryResolveSemDocente runs.
            /// </summary>
            public AlocadorIdHorario(int anoLetivo, List<ManchaHoraria> existentes)
                : this(anoLetivo, existentes, null) { }

            /// <summary>
            /// Lets the caller supply exported rows without a teacher instead of having them read
            /// from the database.
            /// </summary>
            internal AlocadorIdHorario(int anoLetivo, List<ManchaHoraria> existentes, List<ManchaHoraria> exportadosSemDocente)
            {
                _anoLetivo = anoLetivo;
                _existentes = existentes;
                _exportadosSemDocente = exportadosSemDocente;
                _porProfessor = new Dictionary<string, string>();
                _primeiroPorProfessor = new Dictionary<int, string>();
                _porProfessorETurma = new Dictionary<Tuple<int, int>, string>();

                // Linha sem docente de um horario que tem docente atribuido nao conta: e a do docente que resolve.
                var comDocente = new HashSet<string>(existentes.Where(x => x.DocenteAtribuido).Select(x => x.IdHorario));
                // Rows are walked in IdHorario order. Plain assignments into _porProfessor
                // therefore leave the highest id per key. Entries written only when free, and
                // AtualizarPrimeiroPorProfessor, keep the lowest one.
                foreach (var linha in existentes.OrderBy(x => x.IdHorario))
                {
                    if (!linha.DocenteAtribuido && comDocente.Contains(linha.IdHorario))
                        continue;
                    // DocenteTipo = 2: substituicao.
                    var ehSubstituicao = linha.DocenteAtribuido && linha.DocenteTipo == "2";
                    var fkTitularLinha = linha.DocenteAtribuido ? linha.FK_ProfessorTitular : null;
                    // A row with a holder is stored under its teacher-and-holder key, so it does
                    // not overwrite the teacher's own simple key.
                    _porProfessor[GetChave(linha.IdEscola, linha.GrupoRecrutamento, linha.FK_Professor, linha.DocenteAtribuido, linha.GrupoNecessidade, ehSubstituicao, linha.DocenteSubIdMotivo, fkTitularLinha)] = linha.IdHorario;
                    // Linha com titular: regista tambem a chave do titular, se ainda livre.
                    if (fkTitularLinha.HasValue)
                    {
                        // Same key form as Resolve for an assigned holder without substitution, so
                        // a later Resolve for the holder returns this timetable.
                        var chaveDoTitular = GetChave(linha.IdEscola, linha.GrupoRecrutamento, fkTitularLinha.Value, true, null);
                        if (!_porProfessor.ContainsKey(chaveDoTitular))
                            _porProfessor[chaveDoTitular] = linha.IdHorario;
                    }
                    else
                    {
                        // Unassigned rows are also stored under the need key (no teacher), which
                        // is the key ResolveSemDocente looks up.
                        if (!linha.DocenteAtribuido)
                            _porProfessor[GetChave(linha.IdEscola, linha.GrupoRecrutamento, null, false, linha.GrupoNecessidade)] = linha.IdHorario;
                        // Rows with a holder feed neither the first-per-teacher map nor the
                        // per-class map.
                        AtualizarPrimeiroPorProfessor(linha.FK_Professor, linha.IdHorario, ehSubstituicao);
                        if (linha.FK_Turma > 0)
                        {
                            var chaveTurma = Tuple.Create(linha.FK_Professor, linha.FK_Turma);
                            // An entry is set when the pair is new, or when the stored id came
                            // from a substitution and this row is not one. Example: the class is
                            // first seen on substitution H1, then on regular H2, so H2 wins and
                            // the flag is removed; later rows do not replace H2.
                            if (!_porProfessorETurma.ContainsKey(chaveTurma) || (_porProfessorETurmaEhSubstituicao.Contains(chaveTurma) && !ehSubstituicao))
                            {
                                // Turma ja com horario de substituicao: cede a um que nao o seja.
                                _porProfessorETurma[chaveTurma] = linha.IdHorario;
                                if (ehSubstituicao)
                                    _porProfessorETurmaEhSubstituicao.Add(chaveTurma);
                                else
                                    _porProfessorETurmaEhSubstituicao.Remove(chaveTurma);
                            }
                        }
                    }
                }

                // Database maxima come first, and the in-memory rows can only raise them. Example:
                // the database max is 12 and an existing row ends in _00015, so the counter holds
                // 15 and the next minted id uses 16.
                _sequencialPorGrupo = GetSequenciaisMaximos(anoLetivo);
                foreach (var linha in existentes)
                {
                    // The null group maps to "" to match the keys of GetSequenciaisMaximos.
                    var chave = Tuple.Create(linha.IdEscola, anoLetivo, linha.GrupoRecrutamento ?? "");
                    var sequencial = GetSequencialIdHorario(linha.IdHorario);
                    int maximo;
                    if (!_sequencialPorGrupo.TryGetValue(chave, out maximo) || sequencial > maximo)
                        _sequencialPorGrupo[chave] = sequencial;
                }

                // Teachers, by school, group and professor, with at least one assigned,
                // non-substitution row that has a holder.
                var comContinuacao = new HashSet<string>(existentes
                    .Where(x => x.DocenteAtribuido && x.DocenteTipo != "2" && x.FK_ProfessorTitular.HasValue)
                    .Select(ChaveDoDocente));
                // For those teachers, every assigned, non-substitution row whose TipoEvento is not
                // "2" is kept, with or without a holder, for TryResolveContinuacao.
                _aulasDeQuemContinua = existentes
                    .Where(x => x.DocenteAtribuido && x.DocenteTipo != "2" && x.TipoEvento != "2" && comContinuacao.Contains(ChaveDoDocente(x)))
                    .ToLookup(ChaveDoDocente);
            }

            /// <summary>
            /// Looks up only and never mints: it returns the id for the teacher and class, then the
            /// teacher's first id, or null when neither is known.
            /// </summary>
            public string ResolveParaCargo(int idProfessor, int? idTurma)
            {
                if (idTurma.HasValue && _porProfessorETurma.TryGetValue(Tuple.Create(idProfessor, idTurma.Value), out var daTurma))
                    return daTurma;
                if (!_primeiroPorProfessor.TryGetValue(idProfessor, out var id))
                    return null;
                return id;
            }

            /// <summary>
            /// Reuses or mints the id for the key. An assigned teacher's id is also offered as that
            /// teacher's first id. Unassigned rows with a teacher have a key that includes
            /// grupoNecessidade.
            /// </summary>
            public string Resolve(string idEscola, string grupoRecrutamento, int fkProfessor, bool docenteAtribuido, string grupoNecessidade, bool substituicao = false, string motivoSubstituicao = null)
            {
                var idHorario = ResolvePorChave(GetChave(idEscola, grupoRecrutamento, fkProfessor, docenteAtribuido, grupoNecessidade, substituicao, motivoSubstituicao), idEscola, grupoRecrutamento);
                if (docenteAtribuido)
                    AtualizarPrimeiroPorProfessor(fkProfessor, idHorario, substituicao);
                return idHorario;
            }

            /// <summary>
            /// Records a first id when the teacher has none, or replaces a substitution-sourced
            /// first id with a non-substitution one. Example: first H1 as substitute, then H2
            /// regular, so H2 stays; a later H3 changes nothing.
            /// </summary>
            private void AtualizarPrimeiroPorProfessor(int fkProfessor, string idHorario, bool substituicao)
            {
                if (!_primeiroPorProfessor.ContainsKey(fkProfessor) || (_primeiroPorProfessorEhSubstituicao.Contains(fkProfessor) && !substituicao))
                {
                    _primeiroPorProfessor[fkProfessor] = idHorario;
                    if (substituicao)
                        _primeiroPorProfessorEhSubstituicao.Add(fkProfessor);
                    else
                        _primeiroPorProfessorEhSubstituicao.Remove(fkProfessor);
                }
            }

            /// <summary>
            /// Uses the need key, which has no teacher, and mints a new id when the school, group
            /// and need are not yet known.
            /// </summary>
            public string ResolveSemDocente(string idEscola, string grupoRecrutamento, string grupoNecessidade)
                => ResolvePorChave(GetChave(idEscola, grupoRecrutamento, null, false, grupoNecessidade), idEscola, grupoRecrutamento);

            // Substituicao TOTAL: o horario e do titular, nao do substituto.
            internal string ResolveSubstituicaoTotal(string idEscola, string grupoRecrutamento, int fkProfessor, string motivoSubstituicao, int fkTitular, string idHorarioDoTitular = null)
            {
                // The pair key covers the substitute, the motive and the holder, so the same
                // substitute for another holder or motive gets its own entry.
                var chaveDoPar = GetChave(idEscola, grupoRecrutamento, fkProfessor, true, null, true, motivoSubstituicao, fkTitular);
                // Com o horario do titular conhecido, prevalece e fica tambem registado para o titular, se livre.
                if (idHorarioDoTitular != null)
                {
                    var chaveDoTitular = GetChave(idEscola, grupoRecrutamento, fkTitular, true, null);
                    if (!_porProfessor.ContainsKey(chaveDoTitular))
                        _porProfessor[chaveDoTitular] = idHorarioDoTitular;
                    // The assignment expression returns the holder's id, so the pair key and the
                    // result always match.
                    return _porProfessor[chaveDoPar] = idHorarioDoTitular;
                }
                if (_porProfessor.TryGetValue(chaveDoPar, out var doPar))
                    return doPar;
                // Reuses or mints the holder's simple-key id, so the holder and this pair share
                // one timetable from now on.
                var primeiroDoTitular = ResolvePorChave(GetChave(idEscola, grupoRecrutamento, fkTitular, true, null), idEscola, grupoRecrutamento);
                _porProfessor[chaveDoPar] = primeiroDoTitular;
                return primeiroDoTitular;
            }

            /// <summary>
            /// An id already held by the teacher's simple key wins. Otherwise the vacancy's id is
            /// taken and also recorded as the teacher's first non-substitution id.
            /// </summary>
            internal string ResolveNaVaga(string idEscola, string grupoRecrutamento, int fkProfessor, string idHorarioDaVaga)
            {
                var chaveDoPar = GetChave(idEscola, grupoRecrutamento, fkProfessor, true, null);
                if (_porProfessor.TryGetValue(chaveDoPar, out var existente))
                    return existente;
                _porProfessor[chaveDoPar] = idHorarioDaVaga;
                AtualizarPrimeiroPorProfessor(fkProfessor, idHorarioDaVaga, false);
                return idHorarioDaVaga;
            }

            /// <summary>
            /// Always overwrites the teacher's key for this owner with the origin's id, and fills
            /// the owner's simple key only if it is free. It never mints.
            /// </summary>
            internal string ResolveContinuacao(string idEscola, string grupoRecrutamento, int fkProfessor, int fkDono, string idHorarioDaOrigem)
            {
                _porProfessor[GetChave(idEscola, grupoRecrutamento, fkProfessor, true, null, false, null, fkDono)] = idHorarioDaOrigem;
                var chaveDoDono = GetChave(idEscola, grupoRecrutamento, fkDono, true, null);
                if (!_porProfessor.ContainsKey(chaveDoDono))
                    _porProfessor[chaveDoDono] = idHorarioDaOrigem;
                return idHorarioDaOrigem;
            }

            /// <summary>
            /// Looks up only and returns null when nothing is known.
            /// </summary>
            public string TryResolve(string idEscola, string grupoRecrutamento, int fkProfessor, bool substituicao, string motivoSubstituicao, int? fkTitular = null)
            {
                // Substituto de si proprio usa a sua chave simples; os outros, a chave do par com o titular.
                if (substituicao && fkTitular.HasValue)
                {
                    // When the holder is the teacher, the simple key is used. Otherwise the
                    // substitution key with the holder is used.
                    var chaveDoSubstituto = fkTitular.Value == fkProfessor
                        ? GetChave(idEscola, grupoRecrutamento, fkProfessor, true, null)
                        : GetChave(idEscola, grupoRecrutamento, fkProfessor, true, null, true, motivoSubstituicao, fkTitular);
                    if (_porProfessor.TryGetValue(chaveDoSubstituto, out var doSubstituto))
                        return doSubstituto;
                }
                // Falls back to a key without a holder: the substitution key when substituicao is
                // set, otherwise the teacher's simple key.
                if (!_porProfessor.TryGetValue(GetChave(idEscola, grupoRecrutamento, fkProfessor, true, null, substituicao, motivoSubstituicao), out var id))
                    return null;
                return id;
            }

            /// <summary>
            /// Only non-substitution classes try the continuation path first; anything it cannot
            /// settle falls through to TryResolve.
            /// </summary>
            public string TryResolveAula(string idEscola, string grupoRecrutamento, int fkProfessor, bool substituicao, string motivoSubstituicao, int? fkTitular, int appItem, int idTurma, int idDisciplina, DateTime dia, string horaInicio)
            {
                if (!substituicao)
                {
                    var daContinuacao = TryResolveContinuacao(idEscola, grupoRecrutamento, fkProfessor, appItem, idTurma, idDisciplina, dia, horaInicio);
                    if (daContinuacao != null)
                        return daContinuacao;
                }
                return TryResolve(idEscola, grupoRecrutamento, fkProfessor, substituicao, motivoSubstituicao, fkTitular);
            }

            // Aula de um docente que continua o horario de um titular: segue o IdHorario das suas aulas
            // na mesma turma e disciplina, desempatando pelo periodo, pelo estado e pelo dia e hora.
            private string TryResolveContinuacao(string idEscola, string grupoRecrutamento, int fkProfessor, int appItem, int idTurma, int idDisciplina, DateTime dia, string horaInicio)
            {
                // Same text shape as ChaveDoDocente, so it matches the keys of
                // _aulasDeQuemContinua.
                var chaveEscola = string.Join("#", idEscola, grupoRecrutamento ?? "", fkProfessor);
                if (!_aulasDeQuemContinua.Contains(chaveEscola))
                    return null;
                // Matches on the same AppItem, class and discipline.
                var daTurma = _aulasDeQuemContinua[chaveEscola].Where(m => m.AppItem == appItem && m.FK_Turma == idTurma && m.FK_Disciplina == idDisciplina).ToList();
                if (!daTurma.Any())
                {
                    // Sem aula na turma: so liga se todas as outras continuam um titular e levam a um so horario.
                    var outras = _aulasDeQuemContinua[chaveEscola].Where(m => m.Estado != "2").ToList();
                    var todasContinuamTitular = outras.All(m => m.FK_ProfessorTitular.HasValue);
                    var donosDasOutras = outras.Select(m => m.IdHorario).Distinct().ToList();
                    return todasContinuamTitular && donosDasOutras.Count == 1 ? donosDasOutras[0] : null;
                }

                var donosDaTurma = daTurma.Select(m => m.IdHorario).Distinct().ToList();
                if (donosDaTurma.Count <= 1)
                    return donosDaTurma.FirstOrDefault();

                // Varias atribuicoes na mesma turma e disciplina: e dona a que estava em vigor nesse dia.
                var emVigor = daTurma.Where(m =>
                        (HorarioBaseManagerService.ParseData(m.EventoDocenteInicio) ?? DateTime.MinValue) <= dia.Date
                        && dia.Date <= (HorarioBaseManagerService.ParseData(m.EventoDocenteFim) ?? DateTime.MaxValue)).ToList();
                if (emVigor.Any())
                    daTurma = emVigor;
                donosDaTurma = daTurma.Select(m => m.IdHorario).Distinct().ToList();
                if (donosDaTurma.Count == 1)
                    return donosDaTurma[0];

                // Linhas nao fechadas vencem as fechadas.
                var naoFechadas = daTurma.Where(m => m.Estado != "2").ToList();
                if (naoFechadas.Any())
                    daTurma = naoFechadas;
                donosDaTurma = daTurma.Select(m => m.IdHorario).Distinct().ToList();
                if (donosDaTurma.Count == 1)
                    return donosDaTurma[0];

                // O dia e a hora desempatam.
                var idDia = ((int)dia.DayOfWeek + 1).ToString();
                // The narrowing keeps the earlier filters; more than one id, or none, gives null.
                donosDaTurma = daTurma.Where(m => m.IdDia == idDia && MesmaHora(m.HoraInicio, horaInicio)).Select(m => m.IdHorario).Distinct().ToList();
                return donosDaTurma.Count == 1 ? donosDaTurma[0] : null;
            }

            private static string ChaveDoDocente(ManchaHoraria m) => string.Join("#", m.IdEscola, m.GrupoRecrutamento ?? "", m.FK_Professor);

            /// <summary>
            /// Compares parsed times, so "9:00" equals "09:00"; text that does not parse is never
            /// equal.
            /// </summary>
            private static bool MesmaHora(string a, string b)
            {
                TimeSpan ta, tb;
                return TimeSpan.TryParse(a, out ta) && TimeSpan.TryParse(b, out tb) && ta == tb;
            }

            /// <summary>
            /// Finds the timetable of an unassigned class by teacher, AppItem, class and
            /// discipline. Current rows are checked first, then exported history. A single distinct
            /// id wins, and otherwise the shift must narrow the candidates to one id. A key with no
            /// rows gives an empty sequence from the lookup, so the result is null.
            /// </summary>
            public string TryResolveSemDocente(int idProfessor, int appItem, int idTurma, int idDisciplina, int turno)
            {
                if (_semDocente == null)
                {
                    _semDocente = PorAula(_existentes.Where(m => !m.DocenteAtribuido));
                    // DocenteAtribuido is filtered again because a list passed to the constructor
                    // may contain assigned rows.
                    _semDocenteExportados = PorAula((_exportadosSemDocente ?? GetExportadosSemDocente(_anoLetivo)).Where(m => !m.DocenteAtribuido));
                }
                var chave = Tuple.Create(idProfessor, appItem, idTurma, idDisciplina);
                var candidatas = _semDocente[chave].ToList();
                // Sem candidatas nas atuais, procura no historico exportado.
                if (!candidatas.Any())
                    candidatas = _semDocenteExportados[chave].ToList();
                var idsCandidatos = candidatas.Select(m => m.IdHorario).Distinct().ToList();
                if (idsCandidatos.Count == 1)
                    return idsCandidatos[0];

                var noMesmoTurno = candidatas.Where(m => m.Turno == turno).Select(m => m.IdHorario).Distinct().ToList();
                return noMesmoTurno.Count == 1 ? noMesmoTurno[0] : null;
            }

            /// <summary>
            /// Rows with TipoEvento "2" are left out of both lookups.
            /// </summary>
            private static ILookup<Tuple<int, int, int, int>, ManchaHoraria> PorAula(IEnumerable<ManchaHoraria> manchas) =>
                manchas.Where(m => m.TipoEvento != "2")
                    .ToLookup(m => Tuple.Create(m.FK_Professor, m.AppItem, m.FK_Turma, m.FK_Disciplina));

            /// <summary>
            /// Unknown keys take the group's next sequence. Example: the counter at 15 becomes 16
            /// and yields "2425_ESC1_110_00016". A group missing from the map starts at 1, since
            /// TryGetValue leaves the value at 0.
            /// </summary>
            private string ResolvePorChave(string chave, string idEscola, string grupoRecrutamento)
            {
                if (_porProfessor.TryGetValue(chave, out var existente))
                    return existente;

                var chaveGrupo = Tuple.Create(idEscola, _anoLetivo, grupoRecrutamento ?? "");
                _sequencialPorGrupo.TryGetValue(chaveGrupo, out var sequencial);
                sequencial++;
                _sequencialPorGrupo[chaveGrupo] = sequencial;

                var novoId = BuildIdHorario(_anoLetivo, idEscola, grupoRecrutamento, sequencial);
                _porProfessor[chave] = novoId;
                return novoId;
            }

            /// <summary>
            /// Key shapes for school "E1", group "110" and teacher 42: no teacher gives
            /// "NEC#E1#110#N1"; unassigned gives "E1#110#42#N1"; assigned gives "E1#110#42"; with
            /// holder 7 it gives "E1#110#42#TIT#7"; substitution with motive M and holder 7 gives
            /// "E1#110#42#SUB#M#TIT#7". Null parts join as empty text. grupoNecessidade is used
            /// only in the first two shapes.
            /// </summary>
            private static string GetChave(string idEscola, string grupoRecrutamento, int? fkProfessor, bool docenteAtribuido, string grupoNecessidade, bool substituicao = false, string motivoSubstituicao = null, int? fkTitular = null)
            {
                if (fkProfessor == null)
                    return string.Join("#", "NEC", idEscola, grupoRecrutamento, grupoNecessidade);

                if (!docenteAtribuido)
                    return string.Join("#", idEscola, grupoRecrutamento, fkProfessor, grupoNecessidade);

                if (substituicao && fkTitular != null)
                    return string.Join("#", idEscola, grupoRecrutamento, fkProfessor, "SUB", motivoSubstituicao, "TIT", fkTitular);

                if (fkTitular != null)
                    return string.Join("#", idEscola, grupoRecrutamento, fkProfessor, "TIT", fkTitular);

                return substituicao
                    ? string.Join("#", idEscola, grupoRecrutamento, fkProfessor, "SUB", motivoSubstituicao)
                    : string.Join("#", idEscola, grupoRecrutamento, fkProfessor);
            }
        }

        /// <summary>
        /// First throws when linhas is empty, so callers must pass non-empty groups. Only the first
        /// row's group is checked.
        /// </summary>
        internal static bool SaltarHorario(IEnumerable<ManchaHoraria> linhas)
        {
            // Sem grupo de recrutamento, ou com o grupo "0", nao ha IdHorario possivel.
            var grupo = linhas.First().GrupoRecrutamento;
            return string.IsNullOrEmpty(grupo) || grupo == GrupoRecrutamentoInvalido || linhas.Any(HoraExtraSemAprovador);
        }

        // Hora extra com data de aprovacao mas sem quem a aprove: o horario inteiro fica de fora.
        internal static bool HoraExtraSemAprovador(ManchaHoraria m) =>
            !string.IsNullOrEmpty(m.HoraExtraDataAprovacao)
            && (InovarServices.EnsinoBasico.UtilService.CInteger(m.HoraExtraIdAprovador) == 0 || string.IsNullOrWhiteSpace(m.HoraExtraNomeAprovador));

        // toUpdateDatas sao as linhas que so mudam DocenteDataInicio/Fim/Atribuicao: acertam-se por UPDATE, sem recriacao.
        internal static void RecriarEPersistir(List<ManchaHoraria> atuais, List<ManchaHoraria> toSave, List<ManchaHoraria> toDeleteCandidatos, string user, string ip, string origem, List<ManchaHoraria> toUpdateDatas = null)
        {
            // Ids of deletion candidates count as handled, which lets RecriarSeNecessario see
            // timetables left with no rows.
            var idsToDelete = new HashSet<int>(toDeleteCandidatos.Select(x => x.Id));
            var idsHorarioEnvolvidos = toSave.Select(x => x.IdHorario).Concat(toDeleteCandidatos.Select(x => x.IdHorario));
            // GetIdsHorarioConhecidosDaAgse is passed as the callback, so history is queried only
            // for closed timetables with no exported current row.
            var toSaveFinal = RecriarSeNecessario(atuais, toSave, idsHorarioEnvolvidos, idsToDelete, GetIdsHorarioConhecidosDaAgse);
            // Ids of re-created timetables, passed to the log builder.
            var idsHorarioTratados = new HashSet<string>(toSaveFinal.Select(x => x.IdHorario));
            var toInsert = toSave.Concat(toSaveFinal).ToList();
            // Exported rows are never deleted; they stay as history, and their timetable comes
            // back through the re-created copies.
            var toDelete = toDeleteCandidatos.Where(x => !x.IdExportacao.HasValue).ToList();
            // The audit value built from user and ip is written as CreatedBy on every inserted row
            // and log.
            var userIp = InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);
            var logs = ManchaHorariaLogBuilder.Construir(atuais, toInsert, toDelete, idsHorarioTratados, origem);
            Persistir(toInsert, toDelete, userIp, logs, toUpdateDatas);
        }

        /// <summary>
        /// Runs everything in one transaction, in this order: inserts, date updates, deletions,
        /// logs. Any exception rolls the whole transaction back and is rethrown.
        /// </summary>
        private static void Persistir(List<ManchaHoraria> toInsert, List<ManchaHoraria> toDelete, string userIp, List<ManchaHorariaLog> logs, List<ManchaHoraria> toUpdateDatas = null)
        {
            // A null list becomes empty, so the update loop simply does nothing.
            toUpdateDatas = toUpdateDatas ?? new List<ManchaHoraria>();
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
            using (var trans = conn.OpenTransaction())
            {
                try
                {
                    foreach (var x in toInsert)
                    {
                        // Each row reads DateTime.Now separately, so timestamps within one batch
                        // can differ slightly.
                        x.CreatedOn = DateTime.Now;
                        x.CreatedBy = userIp;
                    }
                    conn.InserirEmBloco(toInsert);

                    foreach (var m in toUpdateDatas)
                        conn.UpdateOnly(m, w => new { w.DocenteDataInicio, w.DocenteDataFim, w.DocenteDataAtribuicao }, w => w.Id == m.Id);

                    var idsToDelete = toDelete.Select(x => x.Id).ToList();
                    // Skipped when empty, so no delete runs without ids.
                    if (idsToDelete.Any())
                        conn.DeleteByIds<ManchaHoraria>(idsToDelete);

                    if (logs.Any())
                    {
                        foreach (var log in logs)
                        {
                            log.CreatedOn = DateTime.Now;
                            log.CreatedBy = userIp;
                        }
                        conn.InserirEmBloco(logs);
                    }

                    trans.Commit();
                }
                catch
                {
                    trans.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Pairs new rows with stored ones by GetChaveIdentidade, using one queue per key so
        /// duplicates pair one-to-one in order. Example: two stored rows and three new rows share a
        /// key, so two pairs form and the third new row is inserted. Unchanged pairs are dropped. A
        /// changed pair saves the new row and deletes the old one. Stored rows left unpaired are
        /// deleted. resolverIdHorario runs only for rows that are saved. Item1 holds the rows to
        /// save and Item2 the rows to delete.
        /// </summary>
        public static Tuple<List<ManchaHoraria>, List<ManchaHoraria>> Compare(
            List<ManchaHoraria> novos, List<ManchaHoraria> existentes, Func<ManchaHoraria, string> resolverIdHorario)
        {
            var filasPorIdentidade = new Dictionary<string, Queue<ManchaHoraria>>();
            foreach (var existente in existentes)
            {
                var chave = GetChaveIdentidade(existente);
                if (!filasPorIdentidade.TryGetValue(chave, out var fila))
                {
                    fila = new Queue<ManchaHoraria>();
                    filasPorIdentidade[chave] = fila;
                }
                fila.Enqueue(existente);
            }

            var toSave = new List<ManchaHoraria>();
            var toDelete = new List<ManchaHoraria>();

            foreach (var novo in novos)
            {
                var chave = GetChaveIdentidade(novo);
                if (filasPorIdentidade.TryGetValue(chave, out var fila) && fila.Count > 0)
                {
                    var existente = fila.Dequeue();
                    if (EventoMudou(existente, novo))
                    {
                        novo.IdHorario = resolverIdHorario(novo);
                        toSave.Add(novo);
                        toDelete.Add(existente);
                    }
                }
                else
                {
                    novo.IdHorario = resolverIdHorario(novo);
                    toSave.Add(novo);
                }
            }

            // Rows still queued had no new counterpart.
            toDelete.AddRange(filasPorIdentidade.Values.SelectMany(fila => fila));
            return Tuple.Create(toSave, toDelete);
        }

        // As datas do docente nao contam aqui: acertam-se por UPDATE. Nas linhas sem docente conta o grupo de
        // necessidade; nas atribuidas, o docente.
        internal static bool EventoMudou(ManchaHoraria existente, ManchaHoraria novo)
        {
            var naoAtribuidaMudou = !novo.DocenteAtribuido && existente.GrupoNecessidade != novo.GrupoNecessidade;
            // Only the teacher id treats null and "" as equal; every other field is compared
            // strictly.
            var docenteMudou = novo.DocenteAtribuido && (existente.DocenteId ?? "") != (novo.DocenteId ?? "");
            return (existente.EventoDocenteInicio != novo.EventoDocenteInicio
                    || existente.EventoDocenteFim != novo.EventoDocenteFim
                    || naoAtribuidaMudou
                    || existente.DocenteTipo != novo.DocenteTipo
                    || existente.DocenteSubIdMotivo != novo.DocenteSubIdMotivo
                    || existente.IdTurma != novo.IdTurma
                    || existente.IdDisciplina != novo.IdDisciplina
                    || existente.IdRegime != novo.IdRegime
                    || existente.HoraExtraDataAprovacao != novo.HoraExtraDataAprovacao
                    || existente.HoraExtraIdAprovador != novo.HoraExtraIdAprovador
                    || existente.HoraExtraNomeAprovador != novo.HoraExtraNomeAprovador
                    || existente.HoraExtraHorarioInicial != novo.HoraExtraHorarioInicial
                    || existente.HoraExtraPrimeiraHora != novo.HoraExtraPrimeiraHora
                    || existente.Periodicidade != novo.Periodicidade
                    || existente.Ocorrencias != novo.Ocorrencias
                    || existente.FK_ProfessorTitular != novo.FK_ProfessorTitular)
                   || docenteMudou;
        }

        /// <summary>
        /// The teacher is part of the identity, so a change of teacher gives one deletion and one
        /// insertion rather than a changed pair.
        /// </summary>
        internal static string GetChaveIdentidade(ManchaHoraria m) =>
            string.Join("#", m.AnoLetivo, m.AppItem, m.FK_Turma, m.FK_Disciplina, m.FK_Professor, m.IdDia, m.HoraInicio, m.HoraFim, m.Turno);

        /// <summary>
        /// Reads the part after the last '_': "2425_E1_110_00016" gives 16. Null, empty or
        /// non-numeric text gives 0.
        /// </summary>
        internal static int GetSequencialIdHorario(string idHorario)
        {
            if (string.IsNullOrEmpty(idHorario))
                return 0;
            var partes = idHorario.Split('_');
            return int.TryParse(partes[partes.Length - 1], out var sequencial) ? sequencial : 0;
        }

        /// <summary>
        /// Applies GetAtuais's rule in memory to the rows of one timetable. No rows, or any Estado
        /// "2" row, gives an empty list. Pending rows win over exported ones.
        /// </summary>
        internal static List<ManchaHoraria> VersaoAtual(List<ManchaHoraria> linhasDoHorario)
        {
            // Horario fechado: nao ha versao atual.
            if (!linhasDoHorario.Any() || linhasDoHorario.Any(x => x.Estado == "2"))
                return new List<ManchaHoraria>();
            var pendentes = linhasDoHorario.Where(x => !x.IdExportacao.HasValue).ToList();
            if (pendentes.Any())
                return pendentes;

            // All rows are exported at this point, so the Max of IdExportacao is never null.
            var ultima = linhasDoHorario.Max(x => x.IdExportacao);
            return linhasDoHorario.Where(x => x.IdExportacao == ultima).ToList();
        }

        /// <summary>
        /// A non-blank discipline group always wins. An unassigned row returns the blank value
        /// unchanged. The delegate runs only for an assigned row with a blank group.
        /// </summary>
        internal static string ResolverGrupoRecrutamento(string grupoDisciplina, bool docenteAtribuido, Func<string> grupoDocenteSeUnico)
        {
            if (!string.IsNullOrWhiteSpace(grupoDisciplina) || !docenteAtribuido)
                return grupoDisciplina;
            return grupoDocenteSeUnico();
        }

        /// <summary>
        /// Filtering happens in memory after loading every pending row of the year; Estado is not
        /// checked here.
        /// </summary>
        public static List<ManchaHoraria> GetToExport(int anoLetivo)
        {
            List<ManchaHoraria> pendentes;
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
                pendentes = conn.SelectParam<ManchaHoraria>(x => x.AnoLetivo == anoLetivo && x.IdExportacao == null);
            return pendentes.Where(EstaValidoParaExportar).ToList();
        }

        internal static bool EstaValidoParaExportar(ManchaHoraria m) => !TurmaSemCorrespondencia(m) && !DisciplinaSemCorrespondencia(m);

        /// <summary>
        /// Rows with TipoEvento other than "2", and "2" rows that have a class, need an IdTurma.
        /// Example: a TipoEvento "2" row with FK_Turma 0 and no IdTurma passes.
        /// </summary>
        internal static bool TurmaSemCorrespondencia(ManchaHoraria m) =>
            (m.TipoEvento != "2" || m.FK_Turma > 0) && string.IsNullOrEmpty(m.IdTurma);

        /// <summary>
        /// Only rows with TipoEvento other than "2" need a discipline mapping.
        /// </summary>
        internal static bool DisciplinaSemCorrespondencia(ManchaHoraria m) =>
            m.TipoEvento != "2" && string.IsNullOrEmpty(m.IdDisciplina);

        internal static bool HorarioComGrupoDoDocente(ManchaHoraria m) =>
            m.DocenteAtribuido && !string.IsNullOrEmpty(m.GrupoRecrutamento) && m.GrupoRecrutamento != GrupoRecrutamentoInvalido;

        /// <summary>
        /// Calls RegistarEnvios with an empty ManchaHorariaEnvio list and null as its last
        /// argument, and returns that call's list.
        /// </summary>
        public static List<string> MarcarExportados(Dictionary<int, string> enviados, int idExportacao) =>
            RegistarEnvios(enviados, new List<ManchaHorariaEnvio>(), idExportacao, null);

        /// <summary>
        /// Returns every exported row of the year, from all exports, not only the latest.
        /// </summary>
        internal static List<ManchaHoraria> GetExportadas(int anoLetivo)
        {
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
                return conn.SelectParam<ManchaHoraria>(x => x.AnoLetivo == anoLetivo && x.IdExportacao != null);
        }

        // Linhas fechadas (estado 2) do ano, sem intervalos.
        internal static List<ManchaHoraria> GetFechos(int anoLetivo)
        {
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
                return conn.SelectParam<ManchaHoraria>(x => x.AnoLetivo == anoLetivo && x.Estado == "2" && x.TipoEvento != "2");
        }

        // Linhas sem docente atribuido ja exportadas e nao fechadas.
        private static List<ManchaHoraria> GetExportadosSemDocente(int anoLetivo)
        {
            // Used by TryResolveSemDocente when the allocator was built without a list of exported
            // rows.
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
                return conn.SqlList<ManchaHoraria>(
                    "select * from H_ManchaHoraria where AnoLetivo = @anoLetivo and IdExportacao is not null and Estado <> '2' and DocenteAtribuido = 0",
                    new { anoLetivo });
        }
    }
}
