// Stand-in for ServiceStack.OrmLite (old v3 API): the reading extension methods on IDbConnection (SQL Server SQL).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace ServiceStack.OrmLite
{
    public static class OrmLiteReadConnectionExtensions
    {
        public static SqlExpressionVisitor<T> CreateExpression<T>(this IDbConnection dbConn)
        {
            return new SqlExpressionVisitor<T>();
        }

        /// <summary>The rows that match, the values sent as parameters.</summary>
        public static List<T> Select<T>(this IDbConnection dbConn, Expression<Func<T, bool>> predicate)
        {
            return SelectWhere(dbConn, predicate, false);
        }

        /// <summary>
        /// This does the same as Select in this stub. OrmLite v3's Select writes the values into
        /// the SQL text, and only SelectParam sends them as parameters.
        /// </summary>
        public static List<T> SelectParam<T>(this IDbConnection dbConn, Expression<Func<T, bool>> predicate)
        {
            return SelectWhere(dbConn, predicate, false);
        }

        /// <summary>The first row that matches, or null.</summary>
        public static T FirstOrDefault<T>(this IDbConnection dbConn, Expression<Func<T, bool>> predicate)
        {
            return SelectWhere(dbConn, predicate, true).FirstOrDefault();
        }

        /// <summary>The field of the first row that matches, or default(TKey) when none does.</summary>
        public static TKey GetScalar<T, TKey>(this IDbConnection dbConn, Expression<Func<T, TKey>> field, Expression<Func<T, bool>> predicate)
        {
            var def = ModelDefinition<T>.Definition;
            var column = SqlPredicateWriter.MemberNames(field).Single();
            var fd = def.GetFieldDefinition(column);
            using (var cmd = OrmLiteUtils.CreateCommand(dbConn, null))
            {
                cmd.CommandText = "SELECT TOP 1 " + OrmLiteUtils.Quote(fd == null ? column : fd.FieldName) + " FROM " + OrmLiteUtils.Table(def)
                    + " WHERE " + new SqlPredicateWriter(def, cmd).Write(predicate);
                return (TKey)OrmLiteUtils.ConvertValue(cmd.ExecuteScalar(), typeof(TKey));
            }
        }

        /// <summary>The rows of a SQL text, mapped to T by column name.</summary>
        public static List<T> SqlList<T>(this IDbConnection dbConn, string sql)
        {
            return SqlList<T>(dbConn, sql, null);
        }

        /// <summary>The rows of a SQL text whose @names are the properties of anonType.</summary>
        public static List<T> SqlList<T>(this IDbConnection dbConn, string sql, object anonType)
        {
            var cmd = OrmLiteUtils.CreateCommand(dbConn, sql);
            OrmLiteUtils.AddAnonParams(cmd, anonType);
            return OrmLiteUtils.ExecList<T>(dbConn, cmd);
        }

        /// <summary>The row of that primary key, or null.</summary>
        public static T GetByIdParam<T>(this IDbConnection dbConn, object idValue)
        {
            var def = ModelDefinition<T>.Definition;
            var cmd = OrmLiteUtils.CreateCommand(dbConn, null);
            cmd.CommandText = SelectSql(def, false) + " WHERE " + OrmLiteUtils.Quote(def.PrimaryKey.FieldName) + " = " + OrmLiteUtils.AddParam(cmd, idValue);
            return OrmLiteUtils.ExecList<T>(dbConn, cmd).FirstOrDefault();
        }

        private static List<T> SelectWhere<T>(IDbConnection dbConn, Expression<Func<T, bool>> predicate, bool first)
        {
            var def = ModelDefinition<T>.Definition;
            var cmd = OrmLiteUtils.CreateCommand(dbConn, null);
            cmd.CommandText = SelectSql(def, first) + (predicate == null ? "" : " WHERE " + new SqlPredicateWriter(def, cmd).Write(predicate));
            return OrmLiteUtils.ExecList<T>(dbConn, cmd);
        }

        internal static string SelectSql(ModelDefinition def, bool first)
        {
            return "SELECT " + (first ? "TOP 1 " : "") + string.Join(", ", def.FieldDefinitions.Select(f => OrmLiteUtils.Quote(f.FieldName)))
                + " FROM " + OrmLiteUtils.Table(def);
        }
    }
}
