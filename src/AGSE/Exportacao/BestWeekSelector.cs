/*
 * Picks, from the weeks touching a date range, the Monday-to-Sunday week with the most days that
 * have events, skipping any week that contains a holiday. The range is expanded to the Mondays of
 * all its days, so the first and last weeks can extend outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Seleciona a semana do período com mais dias de aula, excluindo semanas com feriados.
    /// </summary>
    public static class BestWeekSelector
    {
        public static Tuple<DateTime, DateTime> GetBestWeek(
            IEnumerable<DateTime> daysWithEvents,
            DateTime periodStart,
            DateTime periodEnd,
            IDictionary<DateTime, string> holidays)
        {
            // Events are reduced to dates, so several events on one day count once and times of
            // day are ignored.
            var diasComEventos = new HashSet<DateTime>(daysWithEvents.Select(d => d.Date));
            var segundas = new List<DateTime>();

            for (DateTime d = periodStart.Date; d <= periodEnd.Date; d = d.AddDays(1))
            {
                DateTime segunda = GetMondayOfWeek(d);
                if (!segundas.Contains(segunda))
                {
                    segundas.Add(segunda);
                }
            }

            Tuple<DateTime, DateTime> bestWeek = null;
            int maxCount = -1;

            foreach (DateTime segunda in segundas)
            {
                // Builds the seven midnight dates of the week. Holiday keys are matched against
                // these exactly, so a key carrying a time of day never excludes a week.
                List<DateTime> weekDays = Enumerable.Range(0, 7)
                    .Select(offset => segunda.AddDays(offset))
                    .ToList();

                // Semana sem feriados
                if (weekDays.Any(d => holidays.ContainsKey(d)))
                {
                    continue;
                }

                int count = weekDays.Count(d => diasComEventos.Contains(d));
                // Strict greater-than keeps the earliest of tied weeks, because Mondays are
                // visited in ascending order. With maxCount starting at -1, a holiday-free week
                // with no events still wins if nothing beats it. If every week has a holiday, or
                // periodStart is after periodEnd, null is returned.
                if (count > maxCount)
                {
                    maxCount = count;
                    bestWeek = Tuple.Create(segunda, segunda.AddDays(6));
                }
            }

            return bestWeek;
        }

        public static DateTime GetMondayOfWeek(DateTime day)
        {
            // DayOfWeek has Sunday as 0, so Sunday gives (0+6)%7 = 6 and moves back six days to
            // the previous Monday. Monday gives 0 and Wednesday gives 2; the time of day is
            // dropped.
            int daysFromMonday = ((int)day.Date.DayOfWeek + 6) % 7;
            return day.Date.AddDays(-daysFromMonday);
        }
    }
}
