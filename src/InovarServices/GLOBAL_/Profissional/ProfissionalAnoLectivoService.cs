using System;
using System.Collections.Generic;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;

namespace InovarServices.GLOBAL_.Profissional
{
    public static partial class ProfissionalAnoLectivoService
    {
        /// <summary>The three periods of the school year of the professional school (its own D_AnoLectivo).</summary>
        public static Dictionary<int, Tuple<DateTime, DateTime>> DaDatasPeriodosAnoLectivo(int anoLetivo)
        {
            // The regular computation is reused, read from the professional database's own year.
            return AnoLectivoService.DatasPeriodos(BdItem.Profissional, anoLetivo);
        }
    }
}
