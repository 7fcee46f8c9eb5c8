using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.IdentOrmModel;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <remarks>
    /// Regras da exportação a partir do registo de envios (ManchaHorariaEnvio).
    /// </remarks>
    internal static class RegistoEnvios
    {
        /// <remarks>
        /// Chave de identidade da mancha: fora dos eventos de calendário, a de
        /// HorarioBaseManagerService.GetChaveIdentidade; num evento de calendário (TipoEvento "2"),
        /// o ano letivo, o app item, a atividade, o dia da semana e as horas, separados por '#'.
        /// </remarks>
        internal static string Chave(ManchaHoraria m)
        {
            if (m.TipoEvento != "2")
                return "A#" + HorarioBaseManagerService.GetChaveIdentidade(m);
            // The "C" and "A" prefixes keep calendar-event keys apart from the other keys.
            return string.Join("#", "C", m.AnoLetivo, m.AppItem, m.FK_ProfessorActividadeNaoLectiva, m.IdDia, m.HoraInicio, m.HoraFim);
        }

        /// <remarks>
        /// Chave de uma aula numa semana concreta: a chave da mancha, acrescida do dia da aula
        /// nessa semana quando este existe.
        /// </remarks>
        internal static string ChaveNaSemana(ManchaHoraria m, DateTime semana)
        {
            DateTime? dia = SemanaExportacao.DiaDaAula(m, semana);
            // The date lets the same mancha count as a separate lesson on each day.
            return dia == null ? Chave(m) : (Chave(m) + "@" + dia.Value.ToString("yyyy-MM-dd"));
        }

        /// <remarks>
        /// Versão do envio: as linhas exportadas com o maior IdExportacao que não ultrapassa o do envio.
        /// </remarks>
        internal static List<ManchaHoraria> Versao(List<ManchaHoraria> exportadasDoHorario, int idExportacao)
        {
            // The newest export not newer than the send. Example: exports 3, 5 and 8 with
            // idExportacao 6 give 5. With none at or below it, ate is 0 and only lines with
            // IdExportacao 0 are kept.
            int ate = exportadasDoHorario.Where(m => m.IdExportacao != null && m.IdExportacao <= idExportacao)
                                         .Select(m => m.IdExportacao.Value).DefaultIfEmpty(0).Max();
            return exportadasDoHorario.Where(m => m.IdExportacao == ate).ToList();
        }

        /// <remarks>
        /// Envios aceites, por horário: um por semana (o de maior Id), ordenados por semana, cada um
        /// com a versão exportada válida para exportar e a data do registo.
        /// </remarks>
        internal static Dictionary<string, List<Tuple<DateTime, List<ManchaHoraria>, DateTime?>>> Aceites(List<ManchaHorariaEnvio> envios, List<ManchaHoraria> exportadas)
        {
            var porHorario = exportadas.ToLookup(x => x.IdHorario);
            return envios.Where(e => e.Aceite)
                .GroupBy(e => e.IdHorario)
                .ToDictionary(g => g.Key, g => g
                    .GroupBy(e => e.Semana.Date).Select(s => s.OrderBy(e => e.Id).Last()).OrderBy(e => e.Semana)
                    .Select(e => Tuple.Create(e.Semana.Date, Versao(porHorario[g.Key].ToList(), e.IdExportacao).Where(HorarioBaseManagerService.EstaValidoParaExportar).ToList(), e.CreatedOn))
                    .ToList());
        }

        /// <remarks>
        /// Por horário e semana, a data do registo do último envio, quando este foi recusado.
        /// </remarks>
        internal static Dictionary<Tuple<string, DateTime>, DateTime?> Recusadas(List<ManchaHorariaEnvio> envios)
        {
            // Only the last send of each horário and week decides; a refusal followed by an
            // acceptance is not listed.
            return envios.GroupBy(e => Tuple.Create(e.IdHorario, e.Semana.Date))
                .Select(g => g.OrderBy(e => e.Id).Last()).Where(e => !e.Aceite)
                .ToDictionary(e => Tuple.Create(e.IdHorario, e.Semana.Date), e => e.CreatedOn);
        }

        /// <remarks>As linhas com datas que são aula na semana.</remarks>
        internal static List<ManchaHoraria> Aulas(List<ManchaHoraria> versao, DateTime semana)
        {
            return versao.Where(m => TemDatas(m) && SemanaExportacao.NaSemana(m, semana)).ToList();
        }

        /// <remarks>
        /// As linhas a levar para uma semana: as aulas dessa semana; sem nenhuma, as linhas com
        /// datas que acabaram nessa semana.
        /// </remarks>
        internal static List<ManchaHoraria> Linhas(List<ManchaHoraria> versao, DateTime semana)
        {
            List<ManchaHoraria> aulas = Aulas(versao, semana);
            // With no lesson in the week, the lines that ended in it are sent instead, so their
            // end still reaches the AGSE.
            return aulas.Any() ? aulas : versao.Where(m => TemDatas(m) && SemanaExportacao.Acabou(m, semana)).ToList();
        }

        /// <remarks>
        /// Conteúdo de um envio, para comparação: um cabeçalho com o docente da semana
        /// (SemanaExportacao.DocenteDaSemana) e uma linha por mancha, com as datas enviadas,
        /// ordenadas de forma ordinal.
        /// </remarks>
        internal static string Conteudo(List<ManchaHoraria> linhas, DateTime semana)
        {
            // The empty string matches what Difere uses when there is no accepted send, so no
            // lines and no send compare equal.
            if (!linhas.Any())
                return "";
            ManchaHoraria docente = SemanaExportacao.DocenteDaSemana(linhas, semana);
            string cabecalho = string.Join("|", docente.IdEscola, docente.GrupoRecrutamento, docente.Estado,
                docente.DocenteAtribuido, docente.DocenteId, docente.DocenteDataAtribuicao, docente.DocenteDataInicio,
                docente.DocenteDataFim, docente.DocenteTipo, docente.DocenteSubIdMotivo);
            var blocos = linhas.Select(m =>
            {
                var dias = SemanaExportacao.DatasEnviadas(m, semana);
                return string.Join("|", Chave(m), dias.Item1, dias.Item2, m.Local, m.IdTurma, m.IdDisciplina,
                    m.IdRegime, m.HoraExtraDataAprovacao, m.HoraExtraIdAprovador, m.HoraExtraNomeAprovador,
                    m.HoraExtraHorarioInicial, m.HoraExtraPrimeiraHora);
            }).OrderBy(x => x, StringComparer.Ordinal);
            return cabecalho + "\n" + string.Join("\n", blocos);
        }

        /// <remarks>
        /// Plano de envios por semana, da semana do início à atual. Uma semana segue quando difere
        /// do último envio aceite que a cobre; as semanas já cobertas por envios aceites, anteriores
        /// à atual e ao início das correções e não recusadas ficam como estão. A última semana leva
        /// ainda os horários enviados antes do último aceite ou pendentes sem nenhum envio.
        /// </remarks>
        internal static List<KeyValuePair<DateTime, Dictionary<string, List<ManchaHoraria>>>> Planear(
            Dictionary<string, List<ManchaHoraria>> porHorario,
            Dictionary<string, List<Tuple<DateTime, List<ManchaHoraria>, DateTime?>>> aceites, Dictionary<Tuple<string, DateTime>, DateTime?> recusadas, HashSet<string> pendentes,
            DateTime inicio, DateTime inicioCorrecoes, DateTime hoje)
        {
            var semanas = new List<DateTime>();
            // Mondays from the week of inicio to the week of hoje, inclusive. If inicio is after
            // hoje, there are none.
            for (DateTime s = SemanaExportacao.Segunda(inicio); s <= SemanaExportacao.Segunda(hoje); s = s.AddDays(7))
                semanas.Add(s);
            if (!semanas.Any())
                return new List<KeyValuePair<DateTime, Dictionary<string, List<ManchaHoraria>>>>();
            DateTime atual = semanas.Last();
            var plano = semanas.ToDictionary(s => s, s => new Dictionary<string, List<ManchaHoraria>>());
            // Horários are processed in ordinal order, so the plan is built the same way on every
            // run.
            foreach (var grupo in porHorario.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                List<Tuple<DateTime, List<ManchaHoraria>, DateTime?>> envios;
                List<Tuple<DateTime, List<ManchaHoraria>, DateTime?>> cadeia = aceites.TryGetValue(grupo.Key, out envios) ? envios.ToList() : new List<Tuple<DateTime, List<ManchaHoraria>, DateTime?>>();
                // Taken from the accepted sends only, before any planned week joins the chain, so
                // the skip rule and foraDoHistorico look only at real acceptances.
                DateTime? aceitesAte = cadeia.Any() ? (DateTime?)cadeia.Last().Item1 : null;
                bool foraDoHistorico = false;
                bool envioSemana = false;
                foreach (DateTime semana in semanas)
                {
                    // semana já coberta pelos aceites, anterior à atual e às correções e não recusada: fica como está
                    if (aceitesAte.HasValue && semana <= aceitesAte.Value && semana < atual
                        && semana < SemanaExportacao.Segunda(inicioCorrecoes) && !recusadas.ContainsKey(Tuple.Create(grupo.Key, semana)))
                        continue;
                    // a referência é o último envio aceite até esta semana; na última semana compara-se também o conteúdo
                    Tuple<DateTime, List<ManchaHoraria>, DateTime?> referencia = cadeia.LastOrDefault(e => e.Item1 <= semana);
                    if (!Difere(grupo.Value, semana, referencia, semana == atual))
                        continue;
                    List<ManchaHoraria> linhas = Linhas(grupo.Value, semana);
                    // A week that differs but has nothing to send is skipped, and the chain is not
                    // updated for it.
                    if (!linhas.Any())
                        continue;
                    plano[semana][grupo.Key] = linhas;
                    envioSemana = true;
                    // The planned send joins the chain, kept in week order, so later weeks compare
                    // against what this plan sends rather than the old accepted version. Otherwise
                    // the same change would be planned again in every following week.
                    cadeia = cadeia.Concat(new[] { Tuple.Create(semana, grupo.Value, (DateTime?)null) }).OrderBy(e => e.Item1).ToList();
                    // Resending a week earlier than the last accepted one could leave the AGSE
                    // behind the latest version, so the current week must carry this horário as
                    // well.
                    if (aceitesAte.HasValue && semana < aceitesAte.Value)
                        foraDoHistorico = true;
                }
                // Pending horários are added only when no week in the plan already sends them.
                if (foraDoHistorico || (!envioSemana && pendentes.Contains(grupo.Key)))
                {
                    // Lines already planned for the current week stay as they are.
                    if (!plano[atual].ContainsKey(grupo.Key))
                    {
                        List<ManchaHoraria> linhas = Linhas(grupo.Value, atual);
                        if (linhas.Any()) plano[atual][grupo.Key] = linhas;
                    }
                }
            }
            return semanas.Select(s => new KeyValuePair<DateTime, Dictionary<string, List<ManchaHoraria>>>(s, plano[s])).ToList();
        }

        /// <remarks>
        /// Os dias em que o docente dá a aula: em cada semana entre o início e o fim do evento do
        /// docente em que a aula cai (SemanaExportacao.NaSemana), o dia de SemanaExportacao.DiaDaAula
        /// ou, na falta dele, o dia da semana da mancha.
        /// </remarks>
        internal static List<DateTime> DiasDeAula(ManchaHoraria m)
        {
            var dias = new List<DateTime>();
            DateTime? inicio = HorarioBaseManagerService.ParseData(m.EventoDocenteInicio);
            DateTime? fim = HorarioBaseManagerService.ParseData(m.EventoDocenteFim);
            // Without both event dates there are no lesson days.
            if (inicio == null || fim == null)
                return dias;
            // Each week from the week of the start up to the end date, inclusive.
            for (DateTime segunda = SemanaExportacao.Segunda(inicio.Value); segunda <= fim.Value; segunda = segunda.AddDays(7))
                if (SemanaExportacao.NaSemana(m, segunda))
                    dias.Add(SemanaExportacao.DiaDaAula(m, segunda) ?? SemanaExportacao.DiaDaSemana(m.IdDia, segunda));
            return dias;
        }

        /// <remarks>
        /// Para cada dia de aula, o que o AGSE tem: a data do registo do último envio aceite até à
        /// semana do dia que contém essa aula (ou a semana desse envio, sem data de registo); null,
        /// se nenhum envio aceite a contém.
        /// </remarks>
        internal static List<Tuple<DateTime, DateTime?>> EstadoAulas(ManchaHoraria m, string idHorario, Dictionary<string, List<Tuple<DateTime, List<ManchaHoraria>, DateTime?>>> aceites)
        {
            List<Tuple<DateTime, List<ManchaHoraria>, DateTime?>> envios;
            if (!aceites.TryGetValue(idHorario, out envios))
                envios = new List<Tuple<DateTime, List<ManchaHoraria>, DateTime?>>();
            return DiasDeAula(m).Select(dia =>
            {
                DateTime semana = SemanaExportacao.Segunda(dia);
                var agse = envios.LastOrDefault(e => e.Item1 <= semana);
                if (agse == null || !Aulas(agse.Item2, agse.Item1).Any(x => ChaveNaSemana(x, agse.Item1) == ChaveNaSemana(m, semana)))
                    return Tuple.Create(dia, (DateTime?)null);
                // Without a registration date, the week of the send stands in.
                return Tuple.Create(dia, (DateTime?)(agse.Item3 ?? agse.Item1));
            }).ToList();
        }

        /// <remarks>
        /// Tem de ser entregue nesta semana: o conjunto de aulas difere entre o que o AGSE tem pela
        /// aceitação e o que a versão certa tem nela; na atual, o conteúdo mais do que o conjunto.
        /// </remarks>
        private static bool Difere(List<ManchaHoraria> versao, DateTime semana, Tuple<DateTime, List<ManchaHoraria>, DateTime?> agse, bool atual)
        {
            var aSeguir = new HashSet<string>(Aulas(versao, semana).Select(m => ChaveNaSemana(m, semana)));
            var aceite = new HashSet<string>(agse == null ? new string[0] : Aulas(agse.Item2, agse.Item1).Select(m => ChaveNaSemana(m, agse.Item1)));
            if (!new HashSet<string>(aSeguir).SetEquals(aceite))
                return true;
            // The content is compared only in the current week; earlier weeks resend only when the
            // set of lessons changed.
            return atual && Conteudo(Linhas(versao, semana), semana) != (agse == null ? "" : Conteudo(Linhas(agse.Item2, agse.Item1), agse.Item1));
        }

        private static bool TemDatas(ManchaHoraria m)
        {
            return HorarioBaseManagerService.ParseData(m.EventoDocenteInicio) != null
                && HorarioBaseManagerService.ParseData(m.EventoDocenteFim) != null;
        }
    }
}
