/*
 * Turns a weekly event into a semestral one when its span sits inside one of two semesters and
 * covers at least half of it. Any other classification is returned unchanged.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo
{
    internal static class SemestreEvento
    {
        // Um evento semanal é semestral se ficar contido num só semestre e durar pelo menos metade dele
        internal static Periodicidade Classificar(Periodicidade periodicidade, DateTime inicio, DateTime fim, List<Tuple<DateTime, DateTime>> semestres)
        {
            if (periodicidade != Periodicidade.Semanal || semestres == null)
                return periodicidade;

            // Expects at least two semesters. The comparisons are strict.
            bool umSemestre = fim < semestres[1].Item1 && MetadeOuMais(inicio, fim, semestres[0]);
            bool outroSemestre = inicio > semestres[0].Item2 && MetadeOuMais(inicio, fim, semestres[1]);

            return (umSemestre || outroSemestre) ? Periodicidade.Semestral : periodicidade;
        }

        private static bool MetadeOuMais(DateTime inicio, DateTime fim, Tuple<DateTime, DateTime> semestre)
        {
            // In a 140-day semester, a 70-day span qualifies and a 69-day span does not.
            return (fim - inicio).TotalDays * 2 >= (semestre.Item2 - semestre.Item1).TotalDays;
        }
    }
}
