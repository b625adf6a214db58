/*
 * Translates Where and ordering lambdas into T-SQL text and collects parameter values as it goes.
 * Translate is the recursive entry point. A subtree that does not touch the lambda parameter is
 * evaluated in process and bound as a parameter. A subtree that does touch it must be one of the
 * handled node kinds; anything else throws NotSupportedException. One instance accumulates
 * Parameters across every fragment it translates, so callers read them only after all translation
 * is done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace EVMETOR.Core.Data.Flying
{
    /// <summary>
    /// 把查询条件、排序的表达式转成带参数的 T-SQL 片段。
    /// 实体属性 -> [列]；比较、&amp;&amp;；可空的 .Value；
    /// 列上的 AddMinutes/AddHours -> DATEADD；DateTime.Now -> GETDATE()；
    /// 其余不含实体参数的部分（常量、捕获的变量、运算）先求值，作为参数传入（null 转成 IS NULL）
    /// </summary>
    internal class SqlTranslator
    {
        private readonly EntityDescriptor _entity;

        /// <summary>
        /// Grows with each bound value, and its count gives the next number, so names are unique
        /// within one translator.
        /// </summary>
        public List<FakeParameter> Parameters { get; private set; }

        public SqlTranslator(EntityDescriptor entity)
        {
            _entity = entity;
            Parameters = new List<FakeParameter>();
        }

        public string Translate(Expression e)
        {
            // Checked first, so a whole parameter-free subtree such as minAge + 1 or a captured
            // date is sent as one value rather than translated piece by piece.
            if (!ParameterFinder.Uses(e))
            {
                if (IsDateTimeNow(e))
                {
                    return "GETDATE()";
                }
                return AddParameter(Evaluate(e));
            }
            switch (e.NodeType)
            {
                // Casts are dropped. Comparing a nullable column with a plain value makes the
                // compiler wrap one side in Convert, and the SQL needs only the operand.
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.Quote:
                    return Translate(((UnaryExpression)e).Operand);
                // Only AndAlso is handled; || and ! over entity members fall through to the
                // NotSupportedException below.
                case ExpressionType.AndAlso:
                    return Binary((BinaryExpression)e, "AND");
                case ExpressionType.Equal:
                    return Compare((BinaryExpression)e, "=", "IS NULL");
                case ExpressionType.NotEqual:
                    return Compare((BinaryExpression)e, "<>", "IS NOT NULL");
                case ExpressionType.LessThan:
                    return Binary((BinaryExpression)e, "<");
                case ExpressionType.LessThanOrEqual:
                    return Binary((BinaryExpression)e, "<=");
                case ExpressionType.GreaterThan:
                    return Binary((BinaryExpression)e, ">");
                case ExpressionType.GreaterThanOrEqual:
                    return Binary((BinaryExpression)e, ">=");
                case ExpressionType.MemberAccess:
                    return Member((MemberExpression)e);
                case ExpressionType.Call:
                    return Call((MethodCallExpression)e);
            }
            throw new NotSupportedException("不支持的查询表达式：" + e);
        }

        private string Binary(BinaryExpression b, string op)
        {
            return "(" + Translate(b.Left) + " " + op + " " + Translate(b.Right) + ")";
        }

        private string Compare(BinaryExpression b, string op, string nullOp)
        {
            // A comparison with a null value becomes IS NULL or IS NOT NULL, because = NULL
            // matches nothing under standard SQL null handling. The null may be on either side:
            // x.Deleted == null gives ([Deleted] IS NULL).
            if (IsNullValue(b.Right))
            {
                return "(" + Translate(b.Left) + " " + nullOp + ")";
            }
            if (IsNullValue(b.Left))
            {
                return "(" + Translate(b.Right) + " " + nullOp + ")";
            }
            return Binary(b, op);
        }

        private bool IsNullValue(Expression e)
        {
            // A side is evaluated only when it is parameter-free. DateTime.Now is excluded, so it
            // is never evaluated here and stays GETDATE().
            return !ParameterFinder.Uses(e) && !IsDateTimeNow(e) && Evaluate(e) == null;
        }

        private string Member(MemberExpression m)
        {
            // Only a direct property of the lambda parameter becomes a column. Deeper chains such
            // as x.Owner.Name reach the throw below.
            if (m.Expression != null && m.Expression.NodeType == ExpressionType.Parameter)
            {
                var column = _entity.FindColumn(m.Member);
                if (column == null)
                {
                    throw new NotSupportedException("属性没有映射到数据列：" + m.Member.Name);
                }
                return Quote(column.ColumnName);
            }
            // x.Due.Value on a nullable column translates to the column itself.
            if (m.Member.Name == "Value" && m.Expression != null && Nullable.GetUnderlyingType(m.Expression.Type) != null)
            {
                return Translate(m.Expression);
            }
            throw new NotSupportedException("不支持的成员访问：" + m);
        }

        private string Call(MethodCallExpression c)
        {
            // Reached only when the instance side uses the entity, since a fully parameter-free
            // call was already evaluated in Translate. The argument must be parameter-free.
            // Example: x.Created.AddMinutes(-30) gives DATEADD(minute, -30, [Created]).
            if (c.Object != null && c.Object.Type == typeof(DateTime) && c.Arguments.Count == 1 && !ParameterFinder.Uses(c.Arguments[0]))
            {
                string part = null;
                switch (c.Method.Name)
                {
                    case "AddMinutes": part = "minute"; break;
                    case "AddHours": part = "hour"; break;
                }
                if (part != null)
                {
                    var n = Convert.ToDouble(Evaluate(c.Arguments[0]), CultureInfo.InvariantCulture);
                    // DATEADD takes whole numbers, so a value like 1.5 is rejected rather than
                    // truncated.
                    if (n != Math.Floor(n))
                    {
                        throw new NotSupportedException("DATEADD 只支持整数：" + c);
                    }
                    return "DATEADD(" + part + ", " + ((long)n).ToString(CultureInfo.InvariantCulture) + ", " + Translate(c.Object) + ")";
                }
            }
            throw new NotSupportedException("不支持的方法调用：" + c);
        }

        private string AddParameter(object value)
        {
            // Null is written as the literal NULL, and no parameter is added.
            if (value == null)
            {
                return "NULL";
            }
            var name = "@P_" + Parameters.Count.ToString(CultureInfo.InvariantCulture);
            Parameters.Add(new FakeParameter(name, value));
            return name;
        }

        public static string Quote(string name)
        {
            // Closing brackets are doubled so the name stays one identifier: a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }

        private static bool IsDateTimeNow(Expression e)
        {
            var m = e as MemberExpression;
            // Matches only the static DateTime.Now. UtcNow and Today are evaluated in process and
            // sent as parameters.
            return m != null && m.Expression == null && m.Member.DeclaringType == typeof(DateTime) && m.Member.Name == "Now";
        }

        private static object Evaluate(Expression e)
        {
            // Shortcuts avoid compiling: constants return their value, and static members or
            // members of a constant object (the way C# closures hold captured locals) are read by
            // reflection.
            var constant = e as ConstantExpression;
            if (constant != null)
            {
                return constant.Value;
            }
            var member = e as MemberExpression;
            if (member != null && (member.Expression == null || member.Expression is ConstantExpression))
            {
                var target = member.Expression == null ? null : ((ConstantExpression)member.Expression).Value;
                var field = member.Member as FieldInfo;
                if (field != null)
                {
                    return field.GetValue(target);
                }
                var prop = member.Member as PropertyInfo;
                if (prop != null)
                {
                    return prop.GetValue(target, null);
                }
            }
            // Anything else, such as arithmetic or method calls on captured values, is compiled
            // into a delegate and invoked on every evaluation.
            return Expression.Lambda<Func<object>>(Expression.Convert(e, typeof(object))).Compile()();
        }

        /// <summary>
        /// 表达式是否用到了 lambda 的参数（实体）
        /// </summary>
        private class ParameterFinder : ExpressionVisitor
        {
            /// <summary>
            /// Set as soon as any parameter node is seen, including parameters of nested lambdas.
            /// </summary>
            private bool _found;

            public static bool Uses(Expression e)
            {
                var finder = new ParameterFinder();
                finder.Visit(e);
                return finder._found;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                _found = true;
                return node;
            }
        }
    }
}
