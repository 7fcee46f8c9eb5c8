using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo
{
    internal static class PeriodicidadeEvento
    {
        /// <summary>
        /// Example: four empty teaching weeks with one covered by another teacher is a pause (2
        /// &lt; 4); with two covered it is not.
        /// </summary>
        private const int SemanasPausa = 4;

        // Calcula a periodicidade a partir das ocorrências de uma turma nas manchas horárias
        internal static Periodicidade Classificar(List<DateTime> ocorrencias, Func<DateTime, bool> letivo, Func<DateTime, bool> outroDocente)
        {
            // At least one occurrence is required: an empty list leaves no interval for First to
            // pick.
            if (ocorrencias.Count == 1)
                return Periodicidade.Unica;

            // Para cada par de ocorrências consecutivas, indica as semanas sem aulas nesse intervalo
            var intervalos = new List<List<DateTime>>();

            for (int i = 1; i < ocorrencias.Count; i++)
            {
                var semanasSemAula = new List<DateTime>();

                // Counts only teaching weeks between occurrences, so holidays don't widen the gap.
                // An out-of-order pair counts as one week.
                for (var dia = ocorrencias[i - 1].AddDays(7); dia < ocorrencias[i]; dia = dia.AddDays(7))
                    if (letivo(dia))
                        semanasSemAula.Add(dia);

                intervalos.Add(semanasSemAula);
            }

            // Intervalo mais frequente entre ocorrências, em semanas
            int tamanho = intervalos.GroupBy(p => p.Count + 1).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;

            // Equally frequent interval sizes resolve to the smaller one. Only two occurrences two
            // weeks apart stay Irregular.
            if (tamanho == 2 && ocorrencias.Count >= 3)
                return Periodicidade.Quinzenal;

            if (tamanho != 1)
                return Periodicidade.Irregular;

            // Intervalo de uma semana: há pausas se algum intervalo tem várias semanas letivas sem aulas, na maioria sem outro docente
            bool haPausas = intervalos.Any(p => p.Count >= SemanasPausa && p.Count(outroDocente) * 2 < p.Count);

            return haPausas ? Periodicidade.SemanalComPausas : Periodicidade.Semanal;
        }
    }
}
