/*
 * Turns DataTables into comma-separated text in one shared StringBuilder, wrapping every value in
 * double quotes. AppendTable runs a query and appends its rows, building up until GetString()
 * reads the buffer or Clear empties it. The GetString overloads that take tables clear the buffer
 * before and after writing, discarding anything appended earlier. Tables joined in one output
 * share the first written table's header.
 */
using InovarMais.Core.Shared;
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Text;

namespace galnevex.Integrations.Kstk
{
    public class CsvBuilder
    {
        /// <summary>
        /// Buffer shared by every method, starting with a capacity of 1048576 characters.
        /// </summary>
        StringBuilder _sb = new StringBuilder(1048576);

        public void AppendTable(BdItem bd, string query, bool withHeaders)
        {
            DataTable dt = GetDatatable(bd, query);
            if (dt == null) return;

            AddToStringBuilderCSV(dt, withHeaders);
        }

        public string GetString()
        {
            return _sb.ToString();
        }

        /// <summary>
        /// Returns false without writing when dt is null or has no rows. Without a header, it
        /// writes a line break first only if the buffer already holds text, which joins successive
        /// tables. A table's last row ends without a line break.
        /// </summary>
        bool AddToStringBuilderCSV(DataTable dt, bool withHeaders)
        {
            if (dt == null || dt.Rows.Count == 0) return false;
            if (withHeaders) _sb.AppendLine(BuildHeaderRow(dt, dt.Columns.Count));
            else
                if (_sb.Length > 0)
                _sb.AppendLine();


            for (int i = 0; i < dt.Rows.Count; i++)
            {
                var row = dt.Rows[i];
                var itemArray = row.ItemArray;
                int colCount = itemArray.Length;
                if (colCount == 0) continue;

                for (int j = 0; j < colCount; j++)
                {
                    if (j > 0) _sb.Append(",");
                    _sb.Append('"');

                    if (itemArray[j] is DateTime dateTimeValue)
                    {
                        // Dates are written as yyyy-MM-dd, so any time part is dropped.
                        _sb.Append(dateTimeValue.ToString("yyyy-MM-dd"));
                    }
                    else
                    {
                        // Values are trimmed and inner quotes doubled, so 5"a becomes "5""a". A
                        // null reference or DBNull gives an empty quoted field.
                        _sb.Append(itemArray[j]?.ToString().Trim().Replace("\"", "\"\""));
                    }

                    _sb.Append('"');
                }

                if (colCount > 0 && i < dt.Rows.Count - 1) _sb.AppendLine();

            }
            return true;
        }

        public void Clear()
        {
            _sb.Clear();
        }

        public string GetString(bool withHeaders, DataTable dt)
        {
            _sb.Clear();
            AddToStringBuilderCSV(dt, withHeaders);
            string tmp = GetString();
            _sb.Clear();
            return tmp;
        }

        public string GetString(bool withHeaders, params DataTable[] dts)
        {
            _sb.Clear();
            int contador = 0;
            foreach (DataTable dt in dts)
            {
                if (dt == null) continue;
                // Only the first table that actually wrote rows gets a header; contador counts the
                // tables written.
                if (AddToStringBuilderCSV(dt, withHeaders && contador == 0))
                {
                    contador++;
                }
            }
            string tmp = GetString();
            _sb.Clear();
            return tmp;
        }

        private static string BuildHeaderRow(DataTable dt, int columnCount)
        {
            ArrayList headerValues = new ArrayList();
            for (int k = 0; k < columnCount; k++)
            {
                headerValues.Add("\"" + dt.Columns[k].ColumnName + "\"");
            }
            return String.Join(",", (String[])headerValues.ToArray(typeof(string)));
        }

        /// <summary>
        /// Any exception from the query is caught and returned as null, which AppendTable treats as
        /// nothing to add.
        /// </summary>
        public DataTable GetDatatable(BdItem bd, string query)
        {
            try
            {
                return InovarMais.Core.SQL.Q(bd, query, InovarMais.Core.SQL.EmptyParam);
            }
            catch
            {
                return null;
            }
        }
    }


}
