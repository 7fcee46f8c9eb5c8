// Stand-in for ServiceStack.OrmLite (old v3 API): the writing extension methods on IDbConnection (SQL Server SQL).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace ServiceStack.OrmLite
{
    public static class OrmLiteWriteConnectionExtensions
    {
        // SQL Server takes at most 2100 parameters and 1000 rows of VALUES in a statement.
        private const int MaxParameters = 2000;
        private const int MaxRows = 1000;

        /// <summary>Inserts the row; an [AutoIncrement] key gets its new value.</summary>
        public static void Insert<T>(this IDbConnection dbConn, T obj)
        {
            var def = ModelDefinition<T>.Definition;
            var fields = InsertFields(def);
            var identity = def.FieldDefinitions.FirstOrDefault(f => f.AutoIncrement);
            using (var cmd = OrmLiteUtils.CreateCommand(dbConn, null))
            {
                cmd.CommandText = InsertSql(def, fields) + " VALUES (" + string.Join(", ", fields.Select(f => OrmLiteUtils.AddParam(cmd, f.GetValue(obj)))) + ")";
                if (identity == null)
                {
                    cmd.ExecuteNonQuery();
                    return;
                }
                // This reads the new identity back into the object, which OrmLite's Insert does
                // not do; there the caller asks for it with GetLastInsertId.
                cmd.CommandText += "; SELECT SCOPE_IDENTITY()";
                identity.SetValue(obj, cmd.ExecuteScalar());
            }
        }

        /// <summary>Inserts the rows, many to a statement (keys are not read back).</summary>
        public static void InsertAll<T>(this IDbConnection dbConn, IEnumerable<T> objs)
        {
            var def = ModelDefinition<T>.Definition;
            var fields = InsertFields(def);
            var perStatement = Math.Max(1, Math.Min(MaxRows, MaxParameters / Math.Max(1, fields.Count)));
            var list = objs.ToList();
            // Rows go out in multi-row INSERT statements with no transaction of their own, whereas
            // OrmLite inserts them one row per statement inside a transaction that it opens when
            // none is open.
            for (int start = 0; start < list.Count; start += perStatement)
            {
                using (var cmd = OrmLiteUtils.CreateCommand(dbConn, null))
                {
                    var rows = list.Skip(start).Take(perStatement)
                        .Select(o => "(" + string.Join(", ", fields.Select(f => OrmLiteUtils.AddParam(cmd, f.GetValue(o)))) + ")")
                        .ToList();
                    cmd.CommandText = InsertSql(def, fields) + " VALUES " + string.Join(", ", rows);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Updates every column of the row of the object's primary key.</summary>
        public static int Update<T>(this IDbConnection dbConn, T obj)
        {
            var def = ModelDefinition<T>.Definition;
            using (var cmd = OrmLiteUtils.CreateCommand(dbConn, null))
            {
                var sets = def.FieldDefinitions.Where(f => !f.IsPrimaryKey)
                    .Select(f => OrmLiteUtils.Quote(f.FieldName) + " = " + OrmLiteUtils.AddParam(cmd, f.GetValue(obj))).ToList();
                cmd.CommandText = "UPDATE " + OrmLiteUtils.Table(def) + " SET " + string.Join(", ", sets)
                    + " WHERE " + OrmLiteUtils.Quote(def.PrimaryKey.FieldName) + " = " + OrmLiteUtils.AddParam(cmd, def.PrimaryKey.GetValue(obj));
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Sets the fields of onlyFields (x => new { x.A, x.B }) to the model's values in the rows that match.</summary>
        public static int UpdateOnly<T, TKey>(this IDbConnection dbConn, T model, Expression<Func<T, TKey>> onlyFields, Expression<Func<T, bool>> where)
        {
            var def = ModelDefinition<T>.Definition;
            using (var cmd = OrmLiteUtils.CreateCommand(dbConn, null))
            {
                var sets = SqlPredicateWriter.MemberNames(onlyFields).Select(name =>
                {
                    var f = def.GetFieldDefinition(name);
                    if (f == null)
                    {
                        throw new ArgumentException("OrmLite stand-in: " + name + " is not a column of " + def.Name);
                    }
                    return OrmLiteUtils.Quote(f.FieldName) + " = " + OrmLiteUtils.AddParam(cmd, f.GetValue(model));
                }).ToList();
                cmd.CommandText = "UPDATE " + OrmLiteUtils.Table(def) + " SET " + string.Join(", ", sets)
                    + (where == null ? "" : " WHERE " + new SqlPredicateWriter(def, cmd).Write(where));
                return cmd.ExecuteNonQuery();
            }
        }

        public static int DeleteById<T>(this IDbConnection dbConn, object id)
        {
            return DeleteByIds<T>(dbConn, new[] { id });
        }

        public static int DeleteByIds<T>(this IDbConnection dbConn, IEnumerable idValues)
        {
            var def = ModelDefinition<T>.Definition;
            var ids = idValues.Cast<object>().ToList();
            var count = 0;
            for (int start = 0; start < ids.Count; start += MaxParameters)
            {
                using (var cmd = OrmLiteUtils.CreateCommand(dbConn, null))
                {
                    var names = ids.Skip(start).Take(MaxParameters).Select(id => OrmLiteUtils.AddParam(cmd, id)).ToList();
                    cmd.CommandText = "DELETE FROM " + OrmLiteUtils.Table(def) + " WHERE " + OrmLiteUtils.Quote(def.PrimaryKey.FieldName)
                        + " IN (" + string.Join(", ", names) + ")";
                    count += cmd.ExecuteNonQuery();
                }
            }
            return count;
        }

        /// <summary>Begins a transaction in which the connection's OrmLite commands run.</summary>
        public static IDbTransaction OpenTransaction(this IDbConnection dbConn)
        {
            return dbConn.BeginTransaction();
        }

        private static List<FieldDefinition> InsertFields(ModelDefinition def)
        {
            return def.FieldDefinitions.Where(f => !f.AutoIncrement).ToList();
        }

        private static string InsertSql(ModelDefinition def, List<FieldDefinition> fields)
        {
            return "INSERT INTO " + OrmLiteUtils.Table(def) + " (" + string.Join(", ", fields.Select(f => OrmLiteUtils.Quote(f.FieldName))) + ")";
        }
    }
}
