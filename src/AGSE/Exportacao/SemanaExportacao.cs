using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.IdentOrmModel;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Cálculo da semana a exportar para cada linha do horário.
    /// As semanas começam à segunda-feira.
    /// </summary>
    internal static class SemanaExportacao
    {
        private const string FormatoData = "yyyy-MM-dd";

        /// <summary>Periodicidade semanal com semanas excluídas nas ocorrências.</summary>
        internal const string SemanalSubstituida = "SemanalSubstituida";

        /// <summary>Intervalo mínimo, em semanas, entre duas datas seguidas para contar como pausa.</summary>
        private const int SemanasPausa = 4;

        /// <summary>
        /// Periodicidades em que as ocorrências são os dias concretos de aula.
        /// </summary>
        private static readonly HashSet<string> PelaLista = new HashSet<string>
        {
            "Quinzenal",
            "Unica",
            "Irregular"
        };

        /// <summary>Segunda-feira (00:00) da semana que contém <paramref name="dia"/>.</summary>
        internal static DateTime Segunda(DateTime dia)
        {
            dia = dia.Date;
            // DayOfWeek counts Sunday as 0, so (n + 6) % 7 is the number of days since Monday.
            // Wednesday (3) steps back 2 days; Sunday (0) steps back 6, to the Monday before.
            return dia.AddDays(-(((int)dia.DayOfWeek + 6) % 7));
        }

        /// <summary>Dia concreto da semana para o IdDia: 1 = domingo, 2 = segunda… 7 = sábado.</summary>
        internal static DateTime DiaDaSemana(string idDia, DateTime dia)
        {
            int numero;
            DateTime segunda = Segunda(dia);
            // Offsets from Monday: IdDia 2 gives +0, 7 gives +5 and 1 (Sunday) gives +6, the
            // Sunday that ends the week. An unparseable IdDia gives the Monday.
            return int.TryParse(idDia, out numero) ? segunda.AddDays((numero + 5) % 7) : segunda;
        }


        /// <summary>
        /// Indica se a linha vigora na semana de <paramref name="dia"/>.
        /// <para>Sem data de início ou de fim, vigora sempre.</para>
        /// <para><b>Lista</b> (quinzenal, única, irregular): vigora se uma das ocorrências cai nessa semana.</para>
        /// <para><b>Semanal</b>: vigora se a semana toca o intervalo entre as duas datas; fica fora se for
        /// "SemanalSubstituida" e a semana estiver nas ocorrências, ou se for "SemanalComPausas" e a semana
        /// cair numa pausa entre ocorrências.</para>
        /// </summary>
        internal static bool NaSemana(ManchaHoraria m, DateTime dia)
        {
            DateTime? inicio = HorarioBaseManagerService.ParseData(m.EventoDocenteInicio);
            DateTime? fim = HorarioBaseManagerService.ParseData(m.EventoDocenteFim);
            if (inicio == null || fim == null)
            {
                return true;
            }
            if (PorLista(m))
            {
                return DiaDaAula(m, dia) != null;
            }

            DateTime semana = Segunda(dia);
            // The week counts as soon as Monday 00:00 to Sunday 00:00 touches the line's range at
            // any point.
            if (semana > fim.Value || semana.AddDays(6) < inicio.Value)
            {
                return false;
            }
            if (m.Periodicidade == SemanalSubstituida
                && !string.IsNullOrEmpty(m.Ocorrencias)
                && Datas(m.Ocorrencias).Contains(semana))
            {
                return false;
            }
            return m.Periodicidade != "SemanalComPausas"
                || string.IsNullOrEmpty(m.Ocorrencias)
                || !NaPausa(Datas(m.Ocorrencias), semana);
        }

        /// <summary>Linha com periodicidade por lista e com ocorrências.</summary>
        private static bool PorLista(ManchaHoraria m)
        {
            return PelaLista.Contains(m.Periodicidade ?? "") && !string.IsNullOrEmpty(m.Ocorrencias);
        }

        /// <summary>Indica se a segunda-feira cai num intervalo de pelo menos <see cref="SemanasPausa"/> semanas entre duas datas seguidas.</summary>
        private static bool NaPausa(List<DateTime> datas, DateTime segunda)
        {
            for (int i = 1; i < datas.Count; i++)
            {
                DateTime antes = Segunda(datas[i - 1]);
                DateTime depois = Segunda(datas[i]);
                // Counts whole weeks strictly between the two occurrence weeks. Occurrences 5
                // weeks apart give 35 / 7 − 1 = 4, so the 4 weeks between are a pause. Occurrences
                // 4 weeks apart give 3, so there is no pause. The strict comparisons keep the
                // occurrence weeks themselves out of the pause.
                if ((depois - antes).Days / 7 - 1 >= SemanasPausa && segunda > antes && segunda < depois)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// O dia concreto de uma linha por lista que cai na semana de <paramref name="dia"/>, dentro das datas da linha.
        /// </summary>
        internal static DateTime? DiaDaAula(ManchaHoraria m, DateTime dia)
        {
            if (!PorLista(m))
            {
                return null;
            }
            DateTime segunda = Segunda(dia);
            DateTime domingo = segunda.AddDays(6);
            // A missing start or end leaves that side of the range open.
            DateTime inicio = HorarioBaseManagerService.ParseData(m.EventoDocenteInicio) ?? DateTime.MinValue;
            DateTime fim = HorarioBaseManagerService.ParseData(m.EventoDocenteFim) ?? DateTime.MaxValue;
            // Returns the first match in list order, which is not necessarily the earliest date.
            return Datas(m.Ocorrencias).Where(d => d >= segunda && d <= domingo && d >= inicio && d <= fim).Select(d => (DateTime?)d).FirstOrDefault();
        }

        /// <summary>
        /// Datas de início e fim a enviar: numa linha por lista, o dia da aula dessa semana; nas outras, as datas da linha.
        /// </summary>
        internal static Tuple<string, string> DatasEnviadas(ManchaHoraria m, DateTime dia)
        {
            DateTime? aula = DiaDaAula(m, dia);
            // For lines that are not by list, both strings pass through unparsed, exactly as
            // stored.
            return aula == null
                ? Tuple.Create(m.EventoDocenteInicio, m.EventoDocenteFim)
                : Tuple.Create(aula.Value.ToString(FormatoData), aula.Value.ToString(FormatoData));
        }


        /// <summary>
        /// True only when the end parses and falls before the Monday of dia's week. A line ending
        /// during that week has not ended yet.
        /// </summary>
        internal static bool Acabou(ManchaHoraria m, DateTime dia)
        {
            DateTime? fim = HorarioBaseManagerService.ParseData(m.EventoDocenteFim);
            return fim != null && fim.Value < Segunda(dia);
        }

        /// <summary>
        /// Linha que define o docente da semana dada: primeiro as linhas com TipoEvento diferente de "2",
        /// depois o dia de aula mais recente, a hora de início mais tarde e a chave.
        /// </summary>
        internal static ManchaHoraria DocenteDaSemana(IEnumerable<ManchaHoraria> linhas, DateTime semana)
        {
            // The class day of that week, capped at the line's end when the line ends earlier.
            Func<ManchaHoraria, DateTime> ultimoDia = m =>
            {
                DateTime dia = DiaDaAula(m, semana) ?? DiaDaSemana(m.IdDia, semana);
                DateTime? fim = HorarioBaseManagerService.ParseData(m.EventoDocenteFim);
                return fim != null && fim < dia ? fim.Value : dia;
            };
            // false sorts before true, so TipoEvento "2" lines come last. First() needs at least
            // one line.
            return linhas
                .OrderBy(m => m.TipoEvento == "2")
                .ThenByDescending(ultimoDia)
                .ThenByDescending(m => m.HoraInicio, StringComparer.Ordinal)
                .ThenBy(RegistoEnvios.Chave, StringComparer.Ordinal)
                .First();
        }

        /// <summary>
        /// As linhas com TipoEvento diferente de "2" e as do mesmo professor que a linha do docente da semana.
        /// </summary>
        internal static List<ManchaHoraria> LinhasDoDocente(IEnumerable<ManchaHoraria> linhas, ManchaHoraria docenteDaSemana)
        {
            return linhas.Where(m => m.TipoEvento != "2"
                || m.FK_Professor == docenteDaSemana.FK_Professor).ToList();
        }

        /// <summary>
        /// Linha do docente atual: o da semana de <paramref name="hoje"/> se houver linhas nessa semana; caso contrário
        /// a primeira por TipoEvento, data de início mais antiga e chave.
        /// </summary>
        internal static ManchaHoraria DocenteAtual(IEnumerable<ManchaHoraria> linhas, DateTime hoje)
        {
            List<ManchaHoraria> linhasDaLista = linhas.ToList();
            List<ManchaHoraria> daSemana = RegistoEnvios.Linhas(linhasDaLista, hoje);
            // Lines without a parseable start sort after all dated lines.
            return daSemana.Any()
                ? DocenteDaSemana(daSemana, hoje)
                : linhasDaLista
                    .OrderBy(m => m.TipoEvento == "2")
                    .ThenBy(m => HorarioBaseManagerService.ParseData(m.EventoDocenteInicio) ?? DateTime.MaxValue)
                    .ThenBy(RegistoEnvios.Chave, StringComparer.Ordinal)
                    .First();
        }

        /// <summary>
        /// Datas válidas de uma lista de ocorrências separadas por vírgulas.
        /// </summary>
        internal static List<DateTime> Datas(string ocorrencias)
        {
            // Entries that ParseData rejects are dropped without error. ocorrencias must not be
            // null.
            return ocorrencias.Split(',').Select(HorarioBaseManagerService.ParseData).Where(d => d.HasValue).Select(d => d.Value).ToList();
        }
    }
}
