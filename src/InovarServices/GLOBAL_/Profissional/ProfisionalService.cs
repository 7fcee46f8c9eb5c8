/*
 * Reads data from the professional database. GetConfig reads the AnoCurricular123 setting from the
 * Configuracao row whose key equals the school id. DevolveTurmasProfissional lists the classes of
 * a school year, ordered by designation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_.Profissional
{
    /// <summary>The professional school's settings.</summary>
    public partial class Configuracao
    {
        /// <summary>
        /// True only when GetConfig found a row whose AnoCurricular123 is not NULL. It tells a
        /// stored false apart from no value.
        /// </summary>
        public bool AnoCurricular123HasValue { get; set; }
        public bool AnoCurricular123 { get; set; }
    }

    /// <summary>A class with its name as shown (designation and school year).</summary>
    public partial class TurmaLista
    {
        public int PK_Turma { get; set; }
        public string NomeTurmaComNomeAnoEscolar { get; set; }
        public int FK_NivelEnsino { get; set; }
    }

    public static partial class ProfisionalService
    {
        /// <summary>The settings of the professional school (Configuracao of the professional database).</summary>
        public static Configuracao GetConfig(int idEscola)
        {
            var dt = SQL.Q(BdItem.Profissional, "SELECT AnoCurricular123 FROM Configuracao WHERE PK_Configuracao = @id", SQL.Parameter("id", idEscola));
            // With no row, or with a NULL value, the default Configuracao is returned and both
            // flags are false. Callers must check AnoCurricular123HasValue before trusting
            // AnoCurricular123.
            if (dt.Rows.Count == 0 || dt.Rows[0].IsNull(0)) return new Configuracao();
            // The column value is converted with Convert.ToBoolean, so a stored 1 becomes true.
            return new Configuracao { AnoCurricular123HasValue = true, AnoCurricular123 = Convert.ToBoolean(dt.Rows[0][0]) };
        }

        /// <summary>The professional classes of the year.</summary>
        public static List<TurmaLista> DevolveTurmasProfissional(int idEscola, int anoLetivo, bool soAtivas, bool comModulos)
        {
            // Designacao is aliased to NomeTurmaComNomeAnoEscolar, and PK_Turma keeps its name, so
            // both columns fill the TurmaLista properties of the same name.
            return SQL.Q(BdItem.Profissional, "SELECT PK_Turma, Designacao NomeTurmaComNomeAnoEscolar FROM M_Turma WHERE AnoLectivo = @ano ORDER BY Designacao", SQL.Parameter("ano", anoLetivo))
                .ToTypedList<TurmaLista>();
        }
    }
}
