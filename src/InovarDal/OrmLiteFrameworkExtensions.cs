using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using ServiceStack.OrmLite;

namespace InovarDal
{
    /// <summary>The framework's writes on an OrmLite connection: the user ("user (ip)") goes to the audit fields
    /// CreatedBy/CreatedOn, ModifiedBy/ModifiedOn and DeletedBy/DeletedOn of the classes that have them.</summary>
    public static class OrmLiteFrameworkExtensions
    {
        /// <summary>Inserts the object when its primary key has no row (an [AutoIncrement] key gets its new value), otherwise updates it.</summary>
        public static void Save<T>(this IDbConnection db, T obj, string by)
        {
            var pk = ModelDefinition<T>.Definition.PrimaryKey;
            var id = pk.GetValue(obj);
            var existing = pk.AutoIncrement && IsDefault(id) ? default(T) : db.GetByIdParam<T>(id);
            var now = DateTime.Now;
            if (existing == null)
            {
                Insert(db, obj, by);
                return;
            }
            // CreatedBy/On stay those of the row unless the object has its own.
            if (IsDefault(Get(obj, "CreatedBy")))
            {
                Set(obj, "CreatedBy", Get(existing, "CreatedBy"));
            }
            if (IsDefault(Get(obj, "CreatedOn")))
            {
                Set(obj, "CreatedOn", Get(existing, "CreatedOn"));
            }
            Set(obj, "ModifiedBy", by);
            Set(obj, "ModifiedOn", now);
            db.Update(obj);
        }

        /// <summary>Inserts the object with CreatedBy/On (and ModifiedBy/On) filled; an [AutoIncrement] key gets its new value.</summary>
        public static void Insert<T>(this IDbConnection db, T obj, string by)
        {
            var now = DateTime.Now;
            Set(obj, "CreatedBy", by);
            Set(obj, "CreatedOn", now);
            Set(obj, "ModifiedBy", by);
            Set(obj, "ModifiedOn", now);
            db.Insert(obj);
        }

        /// <summary>Marks the row deleted: DeletedBy/DeletedOn, then saves it.</summary>
        public static void SoftDelete<T>(this IDbConnection db, T obj, string by)
        {
            Set(obj, "DeletedBy", by);
            Set(obj, "DeletedOn", DateTime.Now);
            Save(db, obj, by);
        }

        /// <summary>Bulk insert of the objects as they are (many rows to a statement).</summary>
        public static void InserirEmBloco<T>(this IDbConnection db, IEnumerable<T> objs)
        {
            db.InsertAll(objs);
        }

        private static bool IsDefault(object value)
        {
            return value == null || (value.GetType().IsValueType && value.Equals(Activator.CreateInstance(value.GetType())));
        }

        private static object Get(object obj, string name)
        {
            var p = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            return p == null || !p.CanRead ? null : p.GetValue(obj, null);
        }

        private static void Set(object obj, string name, object value)
        {
            var p = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanWrite && (value == null || (Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType).IsInstanceOfType(value)))
            {
                p.SetValue(obj, value, null);
            }
        }
    }
}
