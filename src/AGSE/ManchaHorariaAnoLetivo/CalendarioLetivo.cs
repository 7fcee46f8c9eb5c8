/*
 * Builds, for each school app and class, the set of teaching days in a school year: days inside
 * the class's own periods, or the year's periods, minus Sundays, holidays and the organisation's
 * interruption dates. Carregar gathers the per-class semester settings, the single available
 * organisation when there is exactly one, that organisation's periods and the year's holidays,
 * then creates an instance. LerPeriodosAno supplies the year's periods per app, and
 * PeriodosValidos checks them. Dias turns a class into a calendar key through Organizacao and
 * caches the result per class and per key. Semestres returns a class's two ordered periods, or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.DataStructRegular;
using InovarDal.DataAcessFactorys;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarServices.GLOBAL_.Profissional;
using InovarServices.Semestres;

namespace galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo
{
    internal class CalendarioLetivo
    {
        /// <summary>
        /// Both caches hold the same set instances, so classes whose calendar key matches share a
        /// single set.
        /// </summary>
        private readonly Dictionary<Tuple<AppItem, int>, HashSet<DateTime>> _porTurma = new Dictionary<Tuple<AppItem, int>, HashSet<DateTime>>();
        private readonly Dictionary<string, HashSet<DateTime>> _porCalendario = new Dictionary<string, HashSet<DateTime>>();

        /// <summary>
        /// Per app, the year's periods ordered by period number; CalcularDias reads the start of
        /// entry 0 and the end of entry 2.
        /// </summary>
        private readonly Dictionary<AppItem, List<Tuple<DateTime, DateTime>>> _periodosAno;
        private readonly bool _usaSemestres;
        private readonly Dictionary<Tuple<int, AppItem>, ConfigTurmaAvaliacaoSemestres> _configs;
        private readonly ILookup<int, OrganizacaoPeriodo> _periodosBase;
        private readonly int? _organizacaoUnica;	// data estimada, so quando existe apenas uma organizacao
        private readonly HashSet<DateTime> _feriados;

        internal CalendarioLetivo(Dictionary<AppItem, List<Tuple<DateTime, DateTime>>> periodosAno, bool usaSemestres, Dictionary<Tuple<int, AppItem>, ConfigTurmaAvaliacaoSemestres> configs, List<OrganizacaoPeriodo> periodosBase, int? organizacaoUnica, HashSet<DateTime> feriados)
        {
            _periodosAno = periodosAno;
            _usaSemestres = usaSemestres;
            _configs = configs;
            // Intercalary periods are dropped here, so both the ranges from Datas and the dates
            // from Interrupcoes come only from regular periods.
            _periodosBase = periodosBase.Where(p => !p.Intercalar).ToLookup(p => p.IdOrganizacao);
            _organizacaoUnica = organizacaoUnica;
            _feriados = feriados;
        }

        internal HashSet<DateTime> Dias(AppItem app, int idTurma)
        {
            // Any app other than Profissional maps to Regular, so the maps and caches only ever
            // see those two keys.
            app = AppCalendario(app);
            Tuple<AppItem, int> chave = Tuple.Create(app, idTurma);
            HashSet<DateTime> ret;
            if (_porTurma.TryGetValue(chave, out ret))
                return ret;

            List<Tuple<DateTime, DateTime>> periodos;
            List<DateTime> interrupcoes;
            string org = Organizacao(app, idTurma, out periodos, out interrupcoes);
            // The set is computed once per calendar key, and _periodosAno must hold an entry for
            // the mapped app or this lookup throws.
            if (!_porCalendario.TryGetValue(org, out ret))
                _porCalendario[org] = ret = CalcularDias(_periodosAno[app], periodos, interrupcoes);
            _porTurma[chave] = ret;
            return ret;
        }

        internal List<Tuple<DateTime, DateTime>> Semestres(AppItem app, int idTurma)
        {
            app = AppCalendario(app);
            if (!_periodosAno.ContainsKey(app))
                return null;
            List<Tuple<DateTime, DateTime>> semestres;
            List<DateTime> interrupcoes;
            Organizacao(app, idTurma, out semestres, out interrupcoes);
            // Only a calendar with exactly two periods counts as semesters; the three-period
            // fallback to the year's periods yields null.
            return semestres.Count == 2 ? semestres.OrderBy(p => p.Item1).ToList() : null;
        }

        internal static AppItem AppCalendario(AppItem app) => app != AppItem.Profissional ? AppItem.Regular : app;

        private string Organizacao(AppItem app, int idTurma, out List<Tuple<DateTime, DateTime>> periodos, out List<DateTime> interrupcoes)
        {
            if (_usaSemestres)
            {
                // A class's own setting is used only when its id is positive, the setting exists,
                // its organisation is valid and its periods are present; otherwise the single
                // organisation applies, and after that the year's periods.
                if (idTurma > 0 && _configs.TryGetValue(Tuple.Create(idTurma, app), out ConfigTurmaAvaliacaoSemestres config) && config != null && config.IsOrganizacaoValida() && config.Periodos != null)
                {
                    periodos = Datas(config.Periodos.Where(p => !p.Intercalar));
                    interrupcoes = Interrupcoes(config.IdOrganizacao);
                    // The key carries the app, the organisation id and each period as
                    // yyyyMMdd-yyyyMMdd, so the same organisation with different dates gets its
                    // own set.
                    return app + "#" + config.IdOrganizacao + "#" + string.Join(",", periodos.Select(p => p.Item1.ToString("yyyyMMdd") + "-" + p.Item2.ToString("yyyyMMdd")));
                }
                if (_organizacaoUnica != null)
                {
                    periodos = Datas(_periodosBase[_organizacaoUnica.Value]);
                    interrupcoes = Interrupcoes(_organizacaoUnica.Value);
                    // Every class without its own setting shares this key.
                    return app + "#disponivel";
                }
            }
            // Without semesters or a usable organisation, the year's periods apply with no
            // interruption dates.
            periodos = _periodosAno[app];
            interrupcoes = new List<DateTime>();
            return app + "#ano";
        }

        /// <summary>
        /// Interruption dates are cut to the day so they match the day values tested in
        /// CalcularDias.
        /// </summary>
        private List<DateTime> Interrupcoes(int idOrganizacao) => _periodosBase[idOrganizacao].Where(p => p.Interrupcoes != null).SelectMany(p => p.Interrupcoes).Select(d => d.Date).ToList();

        private static List<Tuple<DateTime, DateTime>> Datas(IEnumerable<OrganizacaoPeriodo> periodos) => periodos.Select(p => Tuple.Create(p.Inicio.Date, p.Fim.Date)).ToList();

        private HashSet<DateTime> CalcularDias(List<Tuple<DateTime, DateTime>> ano, List<Tuple<DateTime, DateTime>> periodos, List<DateTime> interrupcoes)
        {
            HashSet<DateTime> excluidos = new HashSet<DateTime>(interrupcoes);
            excluidos.UnionWith(_feriados);
            HashSet<DateTime> ret = new HashSet<DateTime>();
            // Walks each day from the first period's start to the third period's end, both
            // inclusive, so ano needs at least three entries. Example: Sunday is skipped, a
            // Saturday inside a class period is kept, and a weekday between two class periods is
            // left out.
            for (DateTime dia = ano[0].Item1; dia <= ano[2].Item2; dia = dia.AddDays(1))
            {
                if (dia.DayOfWeek == DayOfWeek.Sunday || excluidos.Contains(dia))
                    continue;
                if (periodos.Any(p => dia >= p.Item1 && dia <= p.Item2))
                    ret.Add(dia);
            }
            return ret;
        }

        #region Carregamento (periodos por inclusivo + organizacao e calendario por turma)

        internal static Dictionary<AppItem, List<Tuple<DateTime, DateTime>>> LerPeriodosAno(int anoLetivo)
        {
            Dictionary<AppItem, List<Tuple<DateTime, DateTime>>> ret = new Dictionary<AppItem, List<Tuple<DateTime, DateTime>>> {
                { AppItem.Regular, Datas(new AnoLectivoService().DaDatasPeriodosAnoLectivo(anoLetivo, false)) }
            };
            // The Profissional entry exists only when that subsystem is present, which Dias relies
            // on for professional classes.
            if (SubSistema.TemProfissional(false))
                ret[AppItem.Profissional] = Datas(ProfissionalAnoLectivoService.DaDatasPeriodosAnoLectivo(anoLetivo));
            return ret;
        }

        /// <summary>
        /// Sorting by the period number key puts the first period at index 0 and the third at index
        /// 2.
        /// </summary>
        private static List<Tuple<DateTime, DateTime>> Datas(Dictionary<int, Tuple<DateTime, DateTime>> periodos) => periodos.OrderBy(p => p.Key).Select(p => Tuple.Create(p.Value.Item1.Date, p.Value.Item2.Date)).ToList();

        /// <summary>
        /// A year of 1900 or earlier, such as DateTime.MinValue's year 1, marks the range as not
        /// usable.
        /// </summary>
        internal static bool PeriodosValidos(List<Tuple<DateTime, DateTime>> periodos) => periodos.Count == 3 && periodos[0].Item1.Year > 1900 && periodos[2].Item2.Year > 1900;

        internal static CalendarioLetivo Carregar(int anoLetivo, Dictionary<AppItem, List<Tuple<DateTime, DateTime>>> periodosAno, IEnumerable<Tuple<int, AppItem>> turmas)
        {
            bool usaSemestres = MomentosAvaliacaoHelper.VerificaConfiguracaoUsaSemestres(anoLetivo);
            Dictionary<Tuple<int, AppItem>, ConfigTurmaAvaliacaoSemestres> configs = new Dictionary<Tuple<int, AppItem>, ConfigTurmaAvaliacaoSemestres>();
            List<OrganizacaoPeriodo> periodosBase = new List<OrganizacaoPeriodo>();
            int? organizacaoUnica = null;
            if (usaSemestres)
            {
                // Class ids are first mapped to their calendar app and deduplicated, then grouped
                // so that each app gets a single GetMany call; ids of zero or less are skipped,
                // like in Organizacao.
                foreach (IGrouping<AppItem, Tuple<int, AppItem>> apps in turmas.Where(t => t.Item1 > 0).Select(t => Tuple.Create(t.Item1, AppCalendario(t.Item2))).Distinct().GroupBy(t => t.Item2))
                {
                    foreach (KeyValuePair<int, ConfigTurmaAvaliacaoSemestres> cfg in DadosExtraTurmaFactory.GetService(apps.Key).GetMany<ConfigTurmaAvaliacaoSemestres>(apps.Select(t => t.Item1).ToList()))
                        configs[Tuple.Create(cfg.Key, apps.Key)] = cfg.Value;
                }
                List<Organizacao> disponiveis = OrganizacaoFactory.GetDisponiveisByAnoLetivo(anoLetivo);
                if (disponiveis.Count == 1)
                    organizacaoUnica = disponiveis[0].Id;
                // Periods are loaded for the organisations of valid settings plus the single
                // available one, each id once, and only if there is at least one.
                List<int> orgs = configs.Values.Where(c => c != null && c.IsOrganizacaoValida()).Select(c => c.IdOrganizacao).ToList();
                if (organizacaoUnica != null)
                    orgs.Add(organizacaoUnica.Value);
                if (orgs.Any())
                    periodosBase = OrganizacaoFactory.GetPeriodos(orgs.Distinct().ToList(), false);
            }
            // Holidays are reduced to their date so they compare equal to the days built in
            // CalcularDias.
            HashSet<DateTime> feriados = new HashSet<DateTime>(FeriadosService.DaFeriadosAnoLetivoGuardados(anoLetivo).Select(f => f.Dia.Date));
            return new CalendarioLetivo(periodosAno, usaSemestres, configs, periodosBase, organizacaoUnica, feriados);
        }
        #endregion
    }
}
