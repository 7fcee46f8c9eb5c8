/*
 * Reads the start and end of the three periods of a school year from its single D_AnoLectivo row
 * and returns them keyed by period number, 1 to 3.
 */
using System;
using System.Collections.Generic;
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarServices.EnsinoBasico
{
    public partial class AnoLectivoService
    {
        /// <summary>The start and end of the three periods of the school year (D_AnoLectivo of the identity database); MinValue where unset.</summary>
        public Dictionary<int, Tuple<DateTime, DateTime>> DaDatasPeriodosAnoLectivo(int anoLetivo, bool recarregar)
        {
            // This always reads the identity database; DatasPeriodos takes the database as a
            // parameter.
            return DatasPeriodos(BdItem.Ident, anoLetivo);
        }

        internal static Dictionary<int, Tuple<DateTime, DateTime>> DatasPeriodos(BdItem bd, int anoLetivo)
        {
            var ret = new Dictionary<int, Tuple<DateTime, DateTime>>();
            // The six columns are selected in period order, start before end, and the index
            // arithmetic below depends on that order.
            var dt = SQL.Q(bd, "SELECT P1DataInicio, P1DataFim, P2DataInicio, P2DataFim, P3DataInicio, P3DataFim FROM D_AnoLectivo WHERE Ano = @ano", SQL.Parameter("ano", anoLetivo));
            // A year with no row gives an empty dictionary, not three pairs of MinValue.
            if (dt.Rows.Count == 0)
                return ret;
            DataRow r = dt.Rows[0];
            Func<int, DateTime> data = i => r.IsNull(i) ? DateTime.MinValue : Convert.ToDateTime(r[i]);
            // Period p+1 reads columns 2p and 2p+1. For example, at p = 1 period 2 takes columns 2
            // and 3, which are P2DataInicio and P2DataFim.
            for (int p = 0; p < 3; p++)
                ret[p + 1] = Tuple.Create(data(2 * p), data(2 * p + 1));
            return ret;
        }
    }
}
