// Stand-in for ServiceStack.OrmLite (old v3 API): the table and columns of a class, read from its properties and attributes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ServiceStack.DataAnnotations;

namespace ServiceStack.OrmLite
{
    /// <summary>A column: a public read/write property of a simple type without [Ignore].</summary>
    public class FieldDefinition
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public Type FieldType { get; set; }
        public PropertyInfo PropertyInfo { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool AutoIncrement { get; set; }

        /// <summary>The column name: [Alias] or the property name.</summary>
        public string FieldName
        {
            get { return Alias ?? Name; }
        }

        public object GetValue(object obj)
        {
            return PropertyInfo.GetValue(obj, null);
        }

        /// <summary>Sets the property from a database value, converted to its type.</summary>
        public void SetValue(object obj, object value)
        {
            PropertyInfo.SetValue(obj, OrmLiteUtils.ConvertValue(value, FieldType), null);
        }
    }

    /// <summary>The table of a class: [Alias] or the class name.</summary>
    public class ModelDefinition
    {
        private static readonly ConcurrentDictionary<Type, ModelDefinition> Cache = new ConcurrentDictionary<Type, ModelDefinition>();

        public string Name { get; set; }
        public string Alias { get; set; }
        public List<FieldDefinition> FieldDefinitions { get; set; }
        public FieldDefinition PrimaryKey { get; set; }

        public string ModelName
        {
            get { return Alias ?? Name; }
        }

        public FieldDefinition GetFieldDefinition(string propertyName)
        {
            return FieldDefinitions.FirstOrDefault(f => f.Name == propertyName);
        }

        public static ModelDefinition For(Type type)
        {
            return Cache.GetOrAdd(type, Build);
        }

        private static ModelDefinition Build(Type type)
        {
            var alias = type.GetCustomAttribute<AliasAttribute>(true);
            var fields = new List<FieldDefinition>();
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Properties of complex types are left out of the columns here, whereas OrmLite
                // keeps them and stores their value as serialized text in a column.
                if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0 || p.GetSetMethod() == null
                    || p.IsDefined(typeof(IgnoreAttribute), true) || !OrmLiteUtils.IsSimpleType(p.PropertyType))
                {
                    continue;
                }
                var columnAlias = p.GetCustomAttribute<AliasAttribute>(true);
                fields.Add(new FieldDefinition
                {
                    Name = p.Name,
                    Alias = columnAlias == null ? null : columnAlias.Name,
                    FieldType = p.PropertyType,
                    PropertyInfo = p,
                    IsPrimaryKey = p.IsDefined(typeof(PrimaryKeyAttribute), true),
                    AutoIncrement = p.IsDefined(typeof(AutoIncrementAttribute), true)
                });
            }
            var pk = fields.FirstOrDefault(f => f.IsPrimaryKey)
                ?? fields.FirstOrDefault(f => string.Equals(f.Name, "Id", StringComparison.OrdinalIgnoreCase))
                ?? fields.FirstOrDefault();
            if (pk != null)
            {
                pk.IsPrimaryKey = true;
            }
            return new ModelDefinition
            {
                Name = type.Name,
                Alias = alias == null ? null : alias.Name,
                FieldDefinitions = fields,
                PrimaryKey = pk
            };
        }
    }

    public static class ModelDefinition<T>
    {
        public static ModelDefinition Definition
        {
            get { return ModelDefinition.For(typeof(T)); }
        }
    }
}
