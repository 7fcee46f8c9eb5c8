using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarMais.Core.Extensions.Data
{
    public static partial class DataExtensions
    {
        /// <summary>The first row's first column converted to T, or the default when there is none.</summary>
        public static T FirstCell<T>(this DataTable dt, T defaultValue)
        {
            // With no rows or no columns the default comes back instead of an exception. A failed
            // conversion also falls back through Try.
            if (dt.Rows.Count == 0 || dt.Columns.Count == 0) return defaultValue;
            return dt.Rows[0].Try(dt.Columns[0].ColumnName, defaultValue);
        }
    }
}
