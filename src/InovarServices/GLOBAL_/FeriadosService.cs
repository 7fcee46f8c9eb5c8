using System;
using System.Collections.Generic;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_
{
    /// <summary>A holiday kept for a school year (D_Feriado).</summary>
    public partial class Feriado
    {
        public DateTime Dia { get; set; }
    }

    public static partial class FeriadosService
    {
        /// <summary>The holidays saved for the school year.</summary>
        public static List<Feriado> DaFeriadosAnoLetivoGuardados(int anoLetivo)
        {
            // Only Dia is read, filtered by the year as stored in AnoLectivo.
            return SQL.Q(BdItem.Ident, "SELECT Dia FROM D_Feriado WHERE AnoLectivo = @ano", SQL.Parameter("ano", anoLetivo)).ToTypedList<Feriado>();
        }
    }
}
