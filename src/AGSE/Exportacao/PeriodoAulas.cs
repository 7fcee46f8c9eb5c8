using System;

namespace galnevex.Integrations.AGSE.Exportacao
{
    public class PeriodoAulas
    {
        public DateTime Inicio { get; }
        public DateTime Fim { get; }
        public DateTime FimIntervalo { get; }
        public DateTime Hoje { get; }
        public int Mes { get; }
        public DateTime LimiteGravacao { get; }

        internal static DateTime LimiteGravacaoDe(DateTime dataAula)
        {
            var inicioDoMesSeguinte = new DateTime(dataAula.Year, dataAula.Month, 1).AddMonths(1);
            // A class on 17 March must be recorded by 5 April.
            return inicioDoMesSeguinte.AddDays(DiaLimiteGravacao - 1);
        }

        internal bool ForaDoPrazo(DateTime? dataEscrita, DateTime dataAula)
        {
            if (!dataEscrita.HasValue)
                return true;

            // Comparing with the day after the limit keeps any time on the limit day on time. A
            // missing write date always counts as late.
            return dataEscrita.Value >= LimiteGravacaoDe(dataAula).AddDays(1);
        }

        public bool Vazio => Fim < Inicio;

        internal const int DiaLimiteGravacao = 5;

        private PeriodoAulas(DateTime inicio, DateTime fim, DateTime fimIntervalo, DateTime hoje, int mes, DateTime limiteGravacao)
        {
            Inicio = inicio;
            Fim = fim;
            FimIntervalo = fimIntervalo;
            Hoje = hoje;
            Mes = mes;
            LimiteGravacao = limiteGravacao;
        }

        public static PeriodoAulas DoMes(int ano, int mes) => DoMes(ano, mes, DateTime.Today);

        public static PeriodoAulas Entre(DateTime inicio, DateTime fim) => Entre(inicio, fim, DateTime.Today);

        internal static PeriodoAulas Entre(DateTime inicio, DateTime fim, DateTime hoje)
        {
            var limite = hoje.Date.AddDays(-1);
            // Clamp to yesterday so today is excluded. A range starting today or later leaves Fim
            // before Inicio, which Vazio reports.
            var fimEfetivo = fim.Date < limite ? fim.Date : limite;
            // FimIntervalo keeps the unclamped end at 23:59. Mes and the recording limit follow
            // the start month only.
            return new PeriodoAulas(inicio.Date, fimEfetivo, fim.Date.AddHours(23).AddMinutes(59), hoje.Date, inicio.Month, LimiteGravacaoDe(inicio));
        }

        internal static PeriodoAulas MesCorrente()
        {
            var hoje = DateTime.Today;
            return DoMes(hoje.Year, hoje.Month, hoje);
        }

        internal PeriodoAulas Anterior()
        {
            var referencia = Inicio.AddMonths(-1);
            // Reuses this Hoje so earlier months clamp against the same day.
            return DoMes(referencia.Year, referencia.Month, Hoje);
        }

        internal static PeriodoAulas DoMes(int ano, int mes, DateTime hoje)
        {
            var inicio = new DateTime(ano, mes, 1);
            return Entre(inicio, inicio.AddMonths(1).AddDays(-1), hoje);
        }
    }
}
