/*
 * Shared helpers for the Kstk export. They cover enum lookup by field name or Description
 * attribute, building CSV lines from DataTables, building SQL IN lists, removing columns, a
 * timestamp string, and mapping an enrolment result plus a teaching level to a final Situacao code
 * and description. GetCSV runs a query and passes the table to CriaCSV, which disposes it. The
 * CalculaSituacao methods depend on GetCodigoEnum, so a result text that matches no
 * ResultadoMatricula name or description throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;
using System.Collections;
using System.Globalization;
using System.ComponentModel;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace galnevex.Integrations.Kstk
{
    public class Utils
    {

        /// <summary>
        /// Scans the enum's public fields in declaration order. It returns the first field whose
        /// name or Description attribute equals Descricao exactly, with case-sensitive comparison.
        /// It throws InvalidOperationException when T is not an enum and ArgumentException when
        /// nothing matches.
        /// </summary>
        public static T GetCodigoEnum<T>(string Descricao)
        {

            Type t = typeof(T);
            Type desctype = typeof(DescriptionAttribute);

            if (!t.IsEnum)
            {
                throw new InvalidOperationException();
            }

            foreach (FieldInfo fieldInfo in t.GetFields())
            {
                if (fieldInfo.Name == Descricao)
                {
                    return ((T)fieldInfo.GetValue(null));
                }

                DescriptionAttribute descAttribute = Attribute.GetCustomAttribute(fieldInfo, desctype) as DescriptionAttribute;
                if (descAttribute != null && descAttribute.Description == Descricao)
                {
                    return ((T)fieldInfo.GetValue(null));
                }

            }

            throw new ArgumentException("Invalid parameter '" + Descricao + "' for function Utils.GetCodigoEnum.", "Descricao");
        }


        /// <summary>
        /// Returns the text of the member's first Description attribute, or the member name when it
        /// has none.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;
            else
                return value.ToString();
        }

        private static string BuildHeaderRow(DataTable dt, int columnCount)
        {
            ArrayList arrHeader = new ArrayList();
            // Double-quotes each of the first columnCount column names and joins them with commas.
            for (int col = 0; col < columnCount; col++) arrHeader.Add("\"" + dt.Columns[col].ColumnName + "\"");
            return string.Join(",", arrHeader.ToArray());
        }
        /// <summary>
        /// Each row becomes one line of double-quoted fields joined by commas. DateTime values are
        /// written as yyyy-MM-dd; other values are trimmed and have inner quotes doubled. The last
        /// 1 + ind columns are skipped, so with ind 0 and 5 columns only the first 4 are written.
        /// No header line is produced.
        /// </summary>
        public static List<string> CriaCSV(DataTable dt, int ind = 0)
        {
            List<string> retorno = new List<string>();
            // Returns early without disposing the table.
            if (dt.Rows.Count == 0) return new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                ArrayList lin = new ArrayList();
                object[] values = row.ItemArray;
                for (int i = 0; i < values.Length - (1 + ind); i++)
                {
                    if (values[i].GetType().Name == "DateTime")
                    {
                        lin.Add($"\"{((DateTime)values[i]).ToString("yyyy-MM-dd")}\"");
                    }
                    else
                    {
                        lin.Add($"\"{values[i].ToString().Trim().Replace("\"", "\"\"")}\"");
                    }
                }
                // A row produces no line only when ind leaves no columns to write.
                if (lin.Count > 0) retorno.Add(string.Join(",", lin.ToArray()));
            }
            // Disposes the caller's table, so it should not be used after this call.
            dt.Dispose();
            return retorno;
        }



        /// <summary>
        /// Formats ints as a SQL IN list, for example [3, 7] gives "(3,7)". Null or empty input
        /// gives "(-1)" rather than "()", which would not be valid SQL.
        /// </summary>
        public static string BuildIn(IEnumerable<int> lst)
        {
            if (lst == null || lst.Count() == 0) return "(-1)";
            return "(" + string.Join(",", lst.ToArray()) + ")";
        }



        /// <summary>
        /// Applies the single-table overload to each table. Tables without the column are left
        /// unchanged.
        /// </summary>
        public static void RemoveColumn(string columnName, List<DataTable> dts)
        {
            foreach (var dt in dts)
            {
                RemoveColumn(columnName, dt);
            }
        }
        public static void RemoveColumn(string columnName, DataTable dt)
        {
            if (dt.Columns.Contains(columnName))
            {
                dt.Columns.Remove(columnName);
            }
        }
        public static void RemoveColumns(DataTable dt, params string[] columnsNames)
        {
            foreach (var columnName in columnsNames)
            {
                Utils.RemoveColumn(columnName, dt);
            }
        }

        /// <summary>
        /// Walks the columns from last to first so that RemoveAt does not shift indexes still to be
        /// visited. Names are compared case-insensitively. Changes and returns the same table.
        /// </summary>
        public static DataTable RemoveColumnsExcept(DataTable dt, List<string> columnsNamesToKeep)
        {


            for (int i = dt.Columns.Count - 1; i >= 0; i--)
            {
                if (!columnsNamesToKeep.Any(x => x.Equals(dt.Columns[i].ColumnName, StringComparison.OrdinalIgnoreCase)))
                {
                    dt.Columns.RemoveAt(i);
                }
            }
            return dt;
        }
        /// <summary>
        /// Collects the names first and removes them afterwards, because removing columns while
        /// enumerating Columns would break the enumeration. Matching is a case-sensitive substring
        /// test; for example "MORADA_" removes MORADA_PROF and MORADA_CPOSTAL_PROF. A column
        /// matched by two fragments is listed twice, and RemoveColumn's Contains check skips the
        /// second removal.
        /// </summary>
        public static DataTable RemoveColumnsThatContains(DataTable dt, params string[] columnsNames)
        {
            List<string> lstColumnsNamesToRemove = new List<string>();
            foreach (var columnName in columnsNames)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    if (dc.ColumnName.IndexOf(columnName) >= 0)
                    {
                        lstColumnsNamesToRemove.Add(dc.ColumnName);
                    }
                }
            }
            Utils.RemoveColumns(dt, lstColumnsNamesToRemove.ToArray());
            return dt;
        }
        /// <summary>
        /// Uses the same substring matching without changing the table. A column matched by several
        /// fragments appears once per match.
        /// </summary>
        public static List<string> GetColumnsNamesThatContains(DataTable dt, params string[] columnsNames)
        {
            List<string> lstColumnsNamesThatContains = new List<string>();
            foreach (var columnName in columnsNames)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    if (dc.ColumnName.IndexOf(columnName) >= 0)
                    {
                        lstColumnsNamesThatContains.Add(dc.ColumnName);
                    }
                }
            }
            return lstColumnsNamesThatContains;
        }
        /// <summary>
        /// Any query error returns an empty list, which looks the same as a query that returned no
        /// rows.
        /// </summary>
        public static List<string> GetCSV(BdItem bd, string _sql)
        {
            try
            {

                DataTable dt = SQL.Q(bd, _sql, SQL.EmptyParam);
                if (dt.Rows.Count == 0) return new List<string>();
                return CriaCSV(dt);
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Uses local time. Every part after the year is zero-padded to two digits, giving a
        /// yyyyMMddHHmmss string with no separators.
        /// </summary>
        public static string DaDataParaFicheiro()
        {
            DateTime dt_agora = DateTime.Now;
            return dt_agora.Year +
                DoisDigitos(dt_agora.Month) +
                DoisDigitos(dt_agora.Day) +
                DoisDigitos(dt_agora.Hour) +
                DoisDigitos(dt_agora.Minute) +
                DoisDigitos(dt_agora.Second);
        }

        static string DoisDigitos(int num)
        {
            // Pads 0–9 with a leading zero, for example 7 gives "07". Larger values are returned
            // as they are.
            if (num < 10) return "0" + num;
            return num.ToString();
        }


        /// <summary>
        /// Calcula a Situação de acordo com a Tabela 8 do GIAE
        /// </summary>
        public static Situacao CalculaSituacao(string situacaoMatricula, int nivel)
        {
            // ToTitleCase uses the current culture. It capitalises the first letter of each word
            // and lowers the rest, but leaves all-capital words unchanged. The result must then
            // match a ResultadoMatricula name or Description exactly.
            string situacaoMatriculaNormalizado = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(situacaoMatricula);

            // PreEscolar, PrimeiroCEB and SegundoCEB map to cycle results, Secundario maps to
            // completion results, and every other level maps to transition results.
            if (nivel == (int)NivelEnsino.PreEscolar || nivel == (int)NivelEnsino.PrimeiroCEB ||
                nivel == (int)NivelEnsino.SegundoCEB)
            {
                return CalculaSituacaoFinalCiclo(situacaoMatriculaNormalizado);
            }
            if (nivel == (int)NivelEnsino.Secundario)
            {
                return CalculaSituacaoFinal12Ano(situacaoMatriculaNormalizado);
            }
            return CalculaSituacaoFinalRestantes(situacaoMatriculaNormalizado);
        }



        /// <summary>
        /// Aprovado or Sem map to ResultadoCiclo.Aprovado, and NaoAprovado or Suspenso map to
        /// ResultadoCiclo.NaoAprovado, with descriptions taken from the ResultadoMatricula members.
        /// Any other result keeps its own code and the normalised input text.
        /// </summary>
        public static Situacao CalculaSituacaoFinalCiclo(string situacaoMatricula)
        {
            Situacao s = new Situacao();

            var res = (int)GetCodigoEnum<ResultadoMatricula>(situacaoMatricula);
            if (res == (int)ResultadoMatricula.Aprovado || res == (int)ResultadoMatricula.Sem)
            {
                s.Codigo = (int)ResultadoCiclo.Aprovado;
                s.Descricao = GetEnumDescription(ResultadoMatricula.Aprovado);

            }
            else if (res == ((int)ResultadoMatricula.NaoAprovado) || (res == (int)ResultadoMatricula.Suspenso))
            {
                s.Codigo = (int)ResultadoCiclo.NaoAprovado;
                s.Descricao = GetEnumDescription(ResultadoMatricula.NaoAprovado);
            }
            else
            {
                s.Codigo = res;
                s.Descricao = situacaoMatricula;
            }
            return s;
        }

        /// <summary>
        /// Same pattern as CalculaSituacaoFinalCiclo, but the codes are ResultadoCiclo.ConcluiuAt
        /// or NaoConcluiAt and the descriptions come from Concluiu or NaoConcluiu.
        /// </summary>
        public static Situacao CalculaSituacaoFinal12Ano(string situacaoMatricula)
        {
            Situacao s = new Situacao();

            var res = (int)GetCodigoEnum<ResultadoMatricula>(situacaoMatricula);
            if (res == (int)ResultadoMatricula.Aprovado || res == (int)ResultadoMatricula.Sem)
            {
                s.Codigo = (int)ResultadoCiclo.ConcluiuAt;
                s.Descricao = GetEnumDescription(ResultadoMatricula.Concluiu);
            }
            else if (res == ((int)ResultadoMatricula.NaoAprovado) || (res == (int)ResultadoMatricula.Suspenso))
            {
                s.Codigo = (int)ResultadoCiclo.NaoConcluiAt;
                s.Descricao = GetEnumDescription(ResultadoMatricula.NaoConcluiu);
            }
            else
            {
                s.Codigo = res;
                s.Descricao = situacaoMatricula;
            }
            return s;
        }
        /// <summary>
        /// Here both the code and the description come from ResultadoMatricula.Transita or
        /// NaoTransita, not from ResultadoCiclo.
        /// </summary>
        public static Situacao CalculaSituacaoFinalRestantes(string situacaoMatricula)
        {
            Situacao s = new Situacao();

            var res = (int)GetCodigoEnum<ResultadoMatricula>(situacaoMatricula);
            if (res == (int)ResultadoMatricula.Aprovado || res == (int)ResultadoMatricula.Sem)
            {
                s.Codigo = (int)ResultadoMatricula.Transita;
                s.Descricao = GetEnumDescription(ResultadoMatricula.Transita);
            }
            else if (res == ((int)ResultadoMatricula.NaoAprovado) || (res == (int)ResultadoMatricula.Suspenso))
            {
                s.Codigo = (int)ResultadoMatricula.NaoTransita;
                s.Descricao = GetEnumDescription(ResultadoMatricula.NaoTransita);
            }
            else
            {
                s.Codigo = res;
                s.Descricao = situacaoMatricula;
            }
            return s;
        }
    }

    /// <summary>
    /// Code and description pair returned by the CalculaSituacao methods.
    /// </summary>
    public class Situacao
    {
        public int Codigo { get; set; }
        public string Descricao { get; set; }
    }
}
