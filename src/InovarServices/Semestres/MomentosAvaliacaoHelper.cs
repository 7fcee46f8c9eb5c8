using System;
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarServices.Semestres
{
    public static class MomentosAvaliacaoHelper
    {
        /// <summary>Whether the school organises the year in semesters: it uses them, from its first semester year on.</summary>
        public static bool VerificaConfiguracaoUsaSemestres(int anoLetivo)
        {
            var dt = SQL.Q(BdItem.Ident, "SELECT UsaSemestres, AnoInicialSemestres FROM Escola WHERE PK_Escola = 1");
            if (dt.Rows.Count == 0) return false;
            DataRow escola = dt.Rows[0];
            int anoInicial = escola.IsNull("AnoInicialSemestres") ? 0 : Convert.ToInt32(escola["AnoInicialSemestres"]);
            return !escola.IsNull("UsaSemestres") && Convert.ToBoolean(escola["UsaSemestres"]) && anoInicial > 0 && anoLetivo >= anoInicial;
        }
    }
}
