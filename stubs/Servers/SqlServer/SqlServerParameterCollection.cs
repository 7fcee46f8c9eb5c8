// Part of the SQL Server stand-in: the parameters of a command, of any DbParameter type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace Servers.SqlServer
{
    public sealed class SqlServerParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        public override int Count
        {
            get { return items.Count; }
        }

        public override object SyncRoot
        {
            get { return ((ICollection)items).SyncRoot; }
        }

        /// <summary>
        /// There is no check that the parameter already belongs to another collection, which
        /// SqlParameterCollection rejects with ArgumentException.
        /// </summary>
        public override int Add(object value)
        {
            items.Add(Cast(value));
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
            {
                Add(value);
            }
        }

        public override void Clear()
        {
            items.Clear();
        }

        public override bool Contains(object value)
        {
            return items.Contains(value as DbParameter);
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public override int IndexOf(object value)
        {
            return items.IndexOf(value as DbParameter);
        }

        public override int IndexOf(string parameterName)
        {
            string name = Bare(parameterName);
            return items.FindIndex(p => string.Equals(Bare(p.ParameterName), name, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value)
        {
            items.Insert(index, Cast(value));
        }

        public override void Remove(object value)
        {
            items.Remove(value as DbParameter);
        }

        public override void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            RemoveAt(Found(parameterName));
        }

        protected override DbParameter GetParameter(int index)
        {
            return items[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            return items[Found(parameterName)];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            items[index] = Cast(value);
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            items[Found(parameterName)] = Cast(value);
        }

        private int Found(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
            {
                throw new IndexOutOfRangeException("No parameter named " + parameterName + ".");
            }
            return index;
        }

        private static string Bare(string name)
        {
            return (name ?? "").TrimStart('@');
        }

        /// <summary>
        /// Any DbParameter is accepted, where SqlParameterCollection takes only SqlParameter, and
        /// null gives InvalidCastException here, where SqlClient throws ArgumentNullException.
        /// </summary>
        private static DbParameter Cast(object value)
        {
            DbParameter parameter = value as DbParameter;
            if (parameter == null)
            {
                throw new InvalidCastException("Only DbParameter objects can be added.");
            }
            return parameter;
        }
    }
}
