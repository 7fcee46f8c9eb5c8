// Stand-in for ServiceStack.OrmLite (old v3 API): the mapping attributes of ServiceStack.DataAnnotations that the stand-in honours.
using System;

namespace ServiceStack.DataAnnotations
{
    /// <summary>The table name of a class, or the column name of a property.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field)]
    public class AliasAttribute : Attribute
    {
        public AliasAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    /// <summary>An IDENTITY column: left out of INSERT, its new value is read back into the object.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class AutoIncrementAttribute : Attribute
    {
    }

    /// <summary>The primary key (otherwise the property named Id, otherwise the first property).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>A property that is not a column.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IgnoreAttribute : Attribute
    {
    }
}
