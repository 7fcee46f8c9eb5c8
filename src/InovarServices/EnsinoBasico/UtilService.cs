/*
 * Turns lists of ids into display names for teachers, classes, disciplines and teachers'
 * non-teaching activities. It also builds the modifier stamp and parses integers. Each lookup
 * drops repeated ids (the name lookups also drop ids of 0 or below). When none are left it returns
 * an empty dictionary without querying; otherwise it runs one IN query. Class and discipline names
 * exist in both the regular and the profissional databases, so private readers take the database
 * and the public methods choose it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarDal.DALIDENT;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.EnsinoBasico
{
    /// <summary>The names of a discipline.</summary>
    public partial class DisciplinaNomes
    {
        public int PK_Disciplina { get; set; }
        public string NomeReduzido { get; set; }
        public string NomeExtenso { get; set; }
    }

    public static partial class UtilService
    {
        /// <summary>"user (ip)", cut to the column's size: who changed a row.</summary>
        public static string BuildBySubSonic(string user, string ip, int max)
        {
            // Without an ip the stamp is just the user. With one, user "x" and ip "y" give "x
            // (y)", and a null user counts as "".
            var by = string.IsNullOrEmpty(ip) ? (user ?? "") : (user ?? "") + " (" + ip + ")";
            // The stamp is cut from the end: with max 5, "abcdef" becomes "abcde".
            return by.Length > max ? by.Substring(0, max) : by;
        }

        /// <summary>The text as an int; 0 when it is empty or not a number.</summary>
        public static int CInteger(this string value)
        {
            int ret;
            // The text is trimmed before parsing, so " 42 " gives 42. Null, "4a" and values beyond
            // int's range give 0.
            return int.TryParse((value ?? "").Trim(), out ret) ? ret : 0;
        }

        /// <summary>The NIF of who approves the substitutions (Escola.NifAprovadorSubstituicoes); 0 when unset.</summary>
        public static int DaNifAprovadorSubstituicoes()
        {
            // Only the Escola row with PK_Escola = 1 is read.
            var dt = SQL.Q(BdItem.Ident, "SELECT NifAprovadorSubstituicoes FROM Escola WHERE PK_Escola = 1");
            // The value passes through text and CInteger, so a non-numeric value also gives 0.
            return dt.Rows.Count == 0 || dt.Rows[0].IsNull(0) ? 0 : CInteger(Convert.ToString(dt.Rows[0][0]));
        }

        /// <summary>The teachers (D_Professor) of the ids.</summary>
        public static Dictionary<int, Professor> DaIdentProfs(List<int> ids)
        {
            var lista = (ids ?? new List<int>()).Distinct().ToList();
            if (!lista.Any()) return new Dictionary<int, Professor>();
            // The ids are distinct, so the PK_Professor keys cannot repeat in ToDictionary.
            return SQL.Q(BdItem.Ident, "SELECT PK_Professor, Nome, NumeroContribuinte FROM D_Professor WHERE PK_Professor IN (" + string.Join(",", lista) + ")")
                .ToTypedList<Professor>().ToDictionary(p => p.PK_Professor, p => p);
        }

        public static Dictionary<int, string> HashNomesProfessores(IEnumerable<int> ids)
        {
            // ids must not be null here, because ToList is called on it directly.
            return DaIdentProfs(ids.ToList()).ToDictionary(p => p.Key, p => p.Value.Nome);
        }

        /// <summary>The names of regular classes: the year's short name (when asked and known), the separator and the designation, then the suffix.</summary>
        public static Dictionary<int, string> HashNomesTurmas(IEnumerable<int> ids, bool comAno, string separador, string sufixo)
        {
            // With comAno false the year expression is null, so names carry neither year nor
            // separator. The identity database's year table is qualified with its database name.
            return NomesTurmas(BdItem.Regular, ids, comAno ? "A.NomeAbreviadoParaTurma" : null, SQL.GetBdName(BdItem.Ident) + ".dbo.D_NomeAnoEscolar", separador, sufixo);
        }

        /// <summary>The professional classes' names; with the year ("10º Ano", or "1º Ano" for the curricular year) when asked.</summary>
        public static Dictionary<int, string> HashNomesTurmasProfissional(List<int> ids, bool comAno, bool anoCurricular123, string separador, string sufixo)
        {
            // With anoCurricular123 the year is FK_Ano minus 13 followed by "º Ano": FK_Ano 15
            // gives "2º Ano". Otherwise it is the year's Designacao followed by "º Ano".
            string ano = anoCurricular123 ? "CAST(T.FK_Ano - 13 AS varchar) + 'º Ano'" : "A.Designacao + 'º Ano'";
            // The profissional database's own D_NomeAnoEscolar is used, so the table name is left
            // unqualified.
            return NomesTurmas(BdItem.Profissional, ids, comAno ? ano : null, "D_NomeAnoEscolar", separador, sufixo);
        }

        private static Dictionary<int, string> NomesTurmas(BdItem bd, IEnumerable<int> ids, string ano, string tabelaAnos, string separador, string sufixo)
        {
            // ids must not be null. Ids of 0 and below are dropped.
            var lista = ids.Where(i => i > 0).Distinct().ToList();
            if (!lista.Any()) return new Dictionary<int, string>();
            // A null year expression becomes the literal '', so the Ano column always exists in
            // the result.
            string sql = "SELECT T.PK_Turma, T.Designacao, " + (ano ?? "''") + " Ano FROM M_Turma T LEFT JOIN " + tabelaAnos
                + " A ON A.PK_NomeAnoEscolar = T.FK_Ano WHERE T.PK_Turma IN (" + string.Join(",", lista) + ")";
            // An empty or null Ano, including no match in the LEFT JOIN, drops the separator. Year
            // "7º", separador " - ", designation "A" and a null suffix give "7º - A"; with no year
            // the result is "A".
            return SQL.Q(bd, sql).Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt32(r["PK_Turma"]),
                r => (string.IsNullOrEmpty(r["Ano"] as string) ? "" : r["Ano"] + separador) + Convert.ToString(r["Designacao"]) + (sufixo ?? ""));
        }

        public static Dictionary<int, DisciplinaNomes> HashDisciplinas(List<int> ids)
        {
            return Disciplinas(BdItem.Regular, ids);
        }

        public static Dictionary<int, DisciplinaNomes> HashDisciplinasProfissional(List<int> ids)
        {
            return Disciplinas(BdItem.Profissional, ids);
        }

        private static Dictionary<int, DisciplinaNomes> Disciplinas(BdItem bd, IEnumerable<int> ids)
        {
            // Id 0 (no discipline: the non-teaching rows) has empty names
            var ret = new Dictionary<int, DisciplinaNomes>();
            // ids is enumerated here and again below.
            if (ids.Contains(0)) ret[0] = new DisciplinaNomes();
            var lista = ids.Where(i => i > 0).Distinct().ToList();
            if (!lista.Any()) return ret;
            // Both names are read from NomeExtenso, so NomeReduzido also holds the long name.
            foreach (var d in SQL.Q(bd, "SELECT PK_Disciplina, NomeExtenso NomeReduzido, NomeExtenso FROM C_Disciplina WHERE PK_Disciplina IN (" + string.Join(",", lista) + ")").ToTypedList<DisciplinaNomes>())
                ret[d.PK_Disciplina] = d;
            return ret;
        }

        /// <summary>The names of the teachers' cargos (P_ProfessorActividadesNaoLectivas → D_ActividadeNaoLectiva).</summary>
        public static Dictionary<int, string> HashActividadesNaoLectivasProfessor(IEnumerable<int> ids)
        {
            // ids must not be null. Ids of 0 and below are dropped.
            var lista = ids.Where(i => i > 0).Distinct().ToList();
            if (!lista.Any()) return new Dictionary<int, string>();
            // The keys are distinct assignment ids, and each maps to the activity's name.
            return SQL.Q(BdItem.Regular, "SELECT p.PK_ProfessorActividadeNaoLectiva, a.Nome FROM P_ProfessorActividadesNaoLectivas p JOIN D_ActividadeNaoLectiva a ON a.PK_ActividadeNaoLectiva = p.FK_ActividadeNaoLectiva WHERE p.PK_ProfessorActividadeNaoLectiva IN (" + string.Join(",", lista) + ")")
                .ToDictionary("PK_ProfessorActividadeNaoLectiva", "Nome");
        }
    }
}
