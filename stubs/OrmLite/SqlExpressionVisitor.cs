// Stand-in for ServiceStack.OrmLite (old v3 API): the SELECT builder of CreateExpression<T>() and the translation of
// predicates (Expression<Func<T,bool>>) into SQL Server WHERE clauses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace ServiceStack.OrmLite
{
    /// <summary>SELECT builder; ToSelectStatement() gives the SQL with the values written in it.</summary>
    public class SqlExpressionVisitor<T>
    {
        private readonly ModelDefinition def = ModelDefinition<T>.Definition;
        private List<string> selectFields;
        private Expression<Func<T, bool>> where;
        private readonly List<Expression<Func<T, bool>>> ands = new List<Expression<Func<T, bool>>>();

        /// <summary>All the columns.</summary>
        public SqlExpressionVisitor<T> Select()
        {
            selectFields = null;
            return this;
        }

        /// <summary>The columns of x => x.A or x => new { x.A, x.B }.</summary>
        public SqlExpressionVisitor<T> Select<TKey>(Expression<Func<T, TKey>> fields)
        {
            selectFields = SqlPredicateWriter.MemberNames(fields).Select(n => OrmLiteUtils.Quote(ColumnOf(n))).ToList();
            return this;
        }

        /// <summary>Replaces the condition.</summary>
        public SqlExpressionVisitor<T> Where(Expression<Func<T, bool>> predicate)
        {
            where = predicate;
            ands.Clear();
            return this;
        }

        /// <summary>Adds a condition with AND.</summary>
        public SqlExpressionVisitor<T> And(Expression<Func<T, bool>> predicate)
        {
            if (where == null)
            {
                return Where(predicate);
            }
            ands.Add(predicate);
            return this;
        }

        public string ToSelectStatement()
        {
            var writer = new SqlPredicateWriter(def, null);
            var sql = "SELECT " + string.Join(", ", selectFields ?? def.FieldDefinitions.Select(f => OrmLiteUtils.Quote(f.FieldName)))
                + " FROM " + OrmLiteUtils.Table(def);
            if (where != null)
            {
                var parts = new List<string> { writer.Write(where) };
                parts.AddRange(ands.Select(a => writer.Write(a)));
                sql += " WHERE " + (parts.Count == 1 ? parts[0] : "(" + string.Join(") AND (", parts) + ")");
            }
            return sql;
        }

        private string ColumnOf(string propertyName)
        {
            var f = def.GetFieldDefinition(propertyName);
            return f == null ? propertyName : f.FieldName;
        }
    }

    /// <summary>Writes a predicate as SQL. With a command, values become its parameters @pN; without one, literals.</summary>
    internal class SqlPredicateWriter
    {
        private readonly ModelDefinition def;
        private readonly IDbCommand cmd;
        private ParameterExpression parameter;

        public SqlPredicateWriter(ModelDefinition def, IDbCommand cmd)
        {
            this.def = def;
            this.cmd = cmd;
        }

        public string Write(LambdaExpression predicate)
        {
            parameter = predicate.Parameters[0];
            return Predicate(predicate.Body);
        }

        /// <summary>The property names of x => x.A, x => (object)x.A or x => new { x.A, x.B }.</summary>
        public static List<string> MemberNames(LambdaExpression fields)
        {
            var body = StripConvert(fields.Body);
            var members = body is NewExpression ? ((NewExpression)body).Arguments.Select(StripConvert) : new[] { body };
            return members.Select(m =>
            {
                var member = m as MemberExpression;
                if (member == null)
                {
                    throw new NotSupportedException("OrmLite stand-in: field list not supported: " + fields);
                }
                return member.Member.Name;
            }).ToList();
        }

        private static Expression StripConvert(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked)
            {
                e = ((UnaryExpression)e).Operand;
            }
            return e;
        }

        private string Predicate(Expression e)
        {
            if (!UsesParameter(e))
            {
                return Equals(Evaluate(e), true) ? "1=1" : "1=0";
            }
            switch (e.NodeType)
            {
                case ExpressionType.AndAlso:
                case ExpressionType.OrElse:
                    var b = (BinaryExpression)e;
                    return "(" + Predicate(b.Left) + (e.NodeType == ExpressionType.AndAlso ? " AND " : " OR ") + Predicate(b.Right) + ")";
                case ExpressionType.Not:
                    return "NOT (" + Predicate(((UnaryExpression)e).Operand) + ")";
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                    return Predicate(((UnaryExpression)e).Operand);
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                    return Comparison((BinaryExpression)e);
                case ExpressionType.MemberAccess:
                    var m = (MemberExpression)e;
                    if (m.Member.Name == "HasValue" && m.Expression != null && Nullable.GetUnderlyingType(m.Expression.Type) != null)
                    {
                        return Operand(m.Expression) + " IS NOT NULL";
                    }
                    return Operand(e) + " = 1";
                case ExpressionType.Call:
                    return Call((MethodCallExpression)e);
            }
            throw new NotSupportedException("OrmLite stand-in: predicate not supported: " + e);
        }

        private string Comparison(BinaryExpression b)
        {
            var left = b.Left;
            var right = b.Right;
            var op = b.NodeType;
            if (!UsesParameter(left) && UsesParameter(right))
            {
                left = b.Right;
                right = b.Left;
                op = Mirror(op);
            }
            if (!UsesParameter(right) && (op == ExpressionType.Equal || op == ExpressionType.NotEqual))
            {
                var value = Evaluate(right);
                if (value == null)
                {
                    return Operand(left) + (op == ExpressionType.Equal ? " IS NULL" : " IS NOT NULL");
                }
                return Operand(left) + " " + Operator(op) + " " + Value(value);
            }
            return Operand(left) + " " + Operator(op) + " " + Operand(right);
        }

        private static ExpressionType Mirror(ExpressionType type)
        {
            switch (type)
            {
                case ExpressionType.LessThan: return ExpressionType.GreaterThan;
                case ExpressionType.LessThanOrEqual: return ExpressionType.GreaterThanOrEqual;
                case ExpressionType.GreaterThan: return ExpressionType.LessThan;
                case ExpressionType.GreaterThanOrEqual: return ExpressionType.LessThanOrEqual;
                default: return type;
            }
        }

        private static string Operator(ExpressionType type)
        {
            switch (type)
            {
                case ExpressionType.Equal: return "=";
                case ExpressionType.NotEqual: return "<>";
                case ExpressionType.LessThan: return "<";
                case ExpressionType.LessThanOrEqual: return "<=";
                case ExpressionType.GreaterThan: return ">";
                default: return ">=";
            }
        }

        // list.Contains(x.Member) / Enumerable.Contains(list, x.Member) -> IN
        private string Call(MethodCallExpression call)
        {
            if (call.Method.Name == "Contains")
            {
                Expression list = null;
                Expression item = null;
                if (call.Object != null && call.Arguments.Count == 1)
                {
                    list = call.Object;
                    item = call.Arguments[0];
                }
                else if (call.Object == null && call.Arguments.Count == 2)
                {
                    list = call.Arguments[0];
                    item = call.Arguments[1];
                }
                if (list != null && !UsesParameter(list) && list.Type != typeof(string))
                {
                    var values = ((IEnumerable)Evaluate(list) ?? new object[0]).Cast<object>().ToList();
                    if (values.Count == 0)
                    {
                        return "1=0";
                    }
                    return Operand(item) + " IN (" + string.Join(", ", values.Select(Value)) + ")";
                }
            }
            // String methods such as StartsWith, EndsWith and Contains on a text column end here
            // with an exception, whereas OrmLite writes them as LIKE conditions.
            throw new NotSupportedException("OrmLite stand-in: method not supported in a predicate: " + call);
        }

        private string Operand(Expression e)
        {
            if (!UsesParameter(e))
            {
                return Value(Evaluate(e));
            }
            if (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked)
            {
                return Operand(((UnaryExpression)e).Operand);
            }
            var m = e as MemberExpression;
            if (m != null)
            {
                if (m.Expression == parameter)
                {
                    var f = def.GetFieldDefinition(m.Member.Name);
                    return OrmLiteUtils.Quote(f == null ? m.Member.Name : f.FieldName);
                }
                if (m.Member.Name == "Value" && m.Expression != null && Nullable.GetUnderlyingType(m.Expression.Type) != null)
                {
                    return Operand(m.Expression);
                }
            }
            throw new NotSupportedException("OrmLite stand-in: expression not supported: " + e);
        }

        private string Value(object value)
        {
            if (cmd != null)
            {
                return value == null ? "NULL" : OrmLiteUtils.AddParam(cmd, value);
            }
            return Literal(value);
        }

        private static string Literal(object value)
        {
            value = OrmLiteUtils.ToDbValue(value);
            if (value is DBNull)
            {
                return "NULL";
            }
            if (value is string)
            {
                return "N'" + ((string)value).Replace("'", "''") + "'";
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            if (value is DateTime)
            {
                var d = (DateTime)value;
                return "'" + d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyyMMdd" : "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            }
            if (value is Guid)
            {
                return "'" + value + "'";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private bool UsesParameter(Expression e)
        {
            var finder = new ParameterFinder(parameter);
            finder.Visit(e);
            return finder.Found;
        }

        // Captured locals, fields, properties, constants and whatever else does not read the row.
        private static object Evaluate(Expression e)
        {
            var c = e as ConstantExpression;
            if (c != null)
            {
                return c.Value;
            }
            var m = e as MemberExpression;
            if (m != null && (m.Expression == null || m.Expression is ConstantExpression || m.Expression is MemberExpression))
            {
                var target = m.Expression == null ? null : Evaluate(m.Expression);
                if (m.Expression != null && Nullable.GetUnderlyingType(m.Expression.Type) != null)
                {
                    if (m.Member.Name == "HasValue")
                    {
                        return target != null;
                    }
                    if (target == null)
                    {
                        throw new InvalidOperationException("Nullable object must have a value.");
                    }
                    return target;
                }
                var field = m.Member as FieldInfo;
                if (field != null)
                {
                    return field.GetValue(target);
                }
                var property = m.Member as PropertyInfo;
                if (property != null && (target != null || property.GetGetMethod(true).IsStatic))
                {
                    return property.GetValue(target, null);
                }
            }
            return Expression.Lambda<Func<object>>(Expression.Convert(e, typeof(object))).Compile()();
        }

        private class ParameterFinder : ExpressionVisitor
        {
            private readonly ParameterExpression parameter;

            public ParameterFinder(ParameterExpression parameter)
            {
                this.parameter = parameter;
            }

            public bool Found { get; private set; }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                if (node == parameter)
                {
                    Found = true;
                }
                return node;
            }
        }
    }
}
