// Stand-in for SQL Server: runs the files' T-SQL on PostgreSQL over one Npgsql connection (session temp tables live
// as long as the runner). The text is parsed with ScriptDom; control flow and variables (DECLARE, SET, SELECT @v=...,
// IF, WHILE, BEGIN...END, SET ROWCOUNT, EXEC(@sql)) are interpreted here, with conditions and expressions evaluated
// by PostgreSQL; every other statement is rewritten (PgRewriter) and sent, with parameters and variables written as
// literals whose type PostgreSQL infers. The result is the rows of the last statement that returns rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;

namespace Cloud.Public.DataAccess
{
    public class TSqlRunner : IDisposable
    {
        private class Variable
        {
            public DataTypeReference Type;
            public object Value;
        }

        /// <summary>One batch, or one EXEC(@sql) inside it: its variables and the temp tables it made.</summary>
        private class Scope
        {
            public readonly Dictionary<string, Variable> Variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> TempTables = new List<string>();
            public bool Nested;
        }

        private readonly NpgsqlConnection connection;
        private NpgsqlTransaction transaction;
        private int rowCount;
        private DbArray lastRows;
        private int affected;

        public TSqlRunner(string connectionString)
        {
            connection = new NpgsqlConnection(connectionString);
            connection.Open();
        }

        public void BeginTransaction()
        {
            transaction = connection.BeginTransaction();
        }

        public void Commit()
        {
            transaction.Commit();
            transaction = null;
        }

        public void Rollback()
        {
            if (transaction != null) transaction.Rollback();
            transaction = null;
        }

        public void Dispose()
        {
            if (transaction != null) transaction.Dispose();
            connection.Dispose();
        }

        /// <summary>Runs a T-SQL batch; gives the rows of its last statement that returns rows (null if none).</summary>
        public DbArray Run(string sql, IDictionary<string, object> parameters, out int rowsAffected)
        {
            var scope = new Scope();
            foreach (var p in parameters)
            {
                scope.Variables["@" + p.Key] = new Variable { Value = p.Value };
            }
            lastRows = null;
            affected = 0;
            rowCount = 0;
            RunBatch(sql, scope);
            rowsAffected = affected;
            return lastRows;
        }

        private void RunBatch(string sql, Scope scope)
        {
            IList<ParseError> errors;
            var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out errors);
            if (errors.Count > 0)
            {
                // Parse errors surface as a plain Exception listing each error's line, not as the
                // SqlException that SQL Server's client raises.
                throw new Exception("SQL 语法错误：" + string.Join("; ", errors.Select(e => "line " + e.Line + ": " + e.Message)));
            }
            foreach (TSqlBatch batch in script.Batches)
            {
                foreach (TSqlStatement statement in batch.Statements) Run(statement, scope);
            }
        }

        private void Run(TSqlStatement statement, Scope scope)
        {
            if (statement is BeginEndBlockStatement)
            {
                foreach (TSqlStatement s in ((BeginEndBlockStatement)statement).StatementList.Statements) Run(s, scope);
            }
            else if (statement is IfStatement)
            {
                var s = (IfStatement)statement;
                if (Condition(s.Predicate, statement, scope)) Run(s.ThenStatement, scope);
                else if (s.ElseStatement != null) Run(s.ElseStatement, scope);
            }
            else if (statement is WhileStatement)
            {
                var s = (WhileStatement)statement;
                while (Condition(s.Predicate, statement, scope)) Run(s.Statement, scope);
            }
            else if (statement is DeclareVariableStatement)
            {
                foreach (DeclareVariableElement d in ((DeclareVariableStatement)statement).Declarations)
                {
                    Variable v;
                    // Declaring a name that already exists reuses that variable and keeps its
                    // value unless the declaration sets one, whereas SQL Server rejects a second
                    // declaration of the same variable.
                    if (!scope.Variables.TryGetValue(d.VariableName.Value, out v)) scope.Variables[d.VariableName.Value] = v = new Variable();
                    v.Type = d.DataType;
                    if (d.Value != null) Assign(v, Scalar(d.Value, statement, scope));
                }
            }
            else if (statement is SetVariableStatement)
            {
                var s = (SetVariableStatement)statement;
                Variable v = Find(s.Variable.Name, scope);
                object value = Scalar(s.Expression, statement, scope);
                // Only = and += are taken; SQL Server's other compound assignments throw here.
                if (s.AssignmentKind == AssignmentKind.AddEquals) value = Add(v.Value, value);
                else if (s.AssignmentKind != AssignmentKind.Equals) throw new NotSupportedException("SET " + s.AssignmentKind);
                Assign(v, value);
            }
            else if (statement is SetRowCountStatement)
            {
                // SET ROWCOUNT here only trims a SELECT's rows after they are fetched. UPDATE and
                // DELETE throw, and INSERT and SELECT INTO are not limited, while SQL Server
                // limits all of them.
                rowCount = Convert.ToInt32(Scalar(((SetRowCountStatement)statement).NumberRows, statement, scope));
            }
            else if (statement is PredicateSetStatement || statement is SetOnOffStatement)
            {
                // SET NOCOUNT ON and the like change nothing here
            }
            else if (statement is ExecuteStatement)
            {
                Execute((ExecuteStatement)statement, scope);
            }
            else if (statement is SelectStatement && ((SelectStatement)statement).QueryExpression is QuerySpecification
                && ((QuerySpecification)((SelectStatement)statement).QueryExpression).SelectElements.Any(e => e is SelectSetVariable))
            {
                AssignSelect((SelectStatement)statement, scope);
            }
            else if (statement is SelectStatement && ((SelectStatement)statement).Into == null)
            {
                DbArray rows = Query(Rewrite(statement, scope).Render(statement));
                if (rowCount > 0 && rows.Count > rowCount) rows.RemoveRange(rowCount, rows.Count - rowCount);
                lastRows = rows;
            }
            else
            {
                if (rowCount > 0 && (statement is UpdateStatement || statement is DeleteStatement))
                    throw new NotSupportedException("SET ROWCOUNT with UPDATE/DELETE");
                // Counts add up for every statement, also after SET NOCOUNT ON, where SQL Server's
                // client would report -1.
                affected += NonQuery(Rewrite(statement, scope).Render(statement));
                string temp = statement is CreateTableStatement ? ((CreateTableStatement)statement).SchemaObjectName.BaseIdentifier.Value
                    : statement is SelectStatement ? ((SelectStatement)statement).Into.BaseIdentifier.Value : null;
                if (scope.Nested && temp != null && temp.StartsWith("#")) scope.TempTables.Add(temp);
            }
        }

        /// <summary>EXEC(@sql): the string runs as a batch of its own; temp tables it made end with it.</summary>
        private void Execute(ExecuteStatement statement, Scope scope)
        {
            var list = statement.ExecuteSpecification.ExecutableEntity as ExecutableStringList;
            // Only EXEC of a string list is run; EXEC of a procedure throws.
            if (list == null) throw new NotSupportedException("EXEC of a procedure");
            string sql = "";
            foreach (ValueExpression part in list.Strings)
            {
                object value = part is StringLiteral ? ((StringLiteral)part).Value : Find(((VariableReference)part).Name, scope).Value;
                if (value != null) sql += Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (sql.Trim().Length == 0) return;
            var inner = new Scope { Nested = true };
            try
            {
                RunBatch(sql, inner);
            }
            finally
            {
                foreach (string table in inner.TempTables) NonQuery("DROP TABLE IF EXISTS " + PgRewriter.Quote(table.ToLowerInvariant()));
            }
        }

        /// <summary>
        /// SELECT @a = ..., @b = ... [FROM ...]: the parts of each expression that do not use the variables assigned
        /// here are computed by PostgreSQL per row; the rest (+, ISNULL, the variables) row by row here, in order.
        /// </summary>
        private void AssignSelect(SelectStatement statement, Scope scope)
        {
            var query = (QuerySpecification)statement.QueryExpression;
            var assignments = query.SelectElements.Cast<SelectSetVariable>().ToList();
            var assigned = new HashSet<string>(assignments.Select(a => a.Variable.Name), StringComparer.OrdinalIgnoreCase);
            var leaves = new List<ScalarExpression>();
            foreach (SelectSetVariable a in assignments) CollectLeaves(a.Expression, assigned, leaves);

            PgRewriter rewriter = Rewrite(statement, scope);
            rewriter.Replace(query.SelectElements.First(), query.SelectElements.Last(), () =>
                leaves.Count == 0 ? "1" : string.Join(", ", leaves.Select((l, i) => "(" + rewriter.Render(l) + ") AS c" + i)));
            DbArray rows = query.FromClause == null && leaves.Count == 0 ? new DbArray { new DbObject() } : Query(rewriter.Render(statement));
            if (rowCount > 0 && rows.Count > rowCount) rows.RemoveRange(rowCount, rows.Count - rowCount);
            foreach (DbObject row in rows)
            {
                foreach (SelectSetVariable a in assignments)
                {
                    Variable v = Find(a.Variable.Name, scope);
                    object value = Evaluate(a.Expression, row, leaves, scope);
                    if (a.AssignmentKind == AssignmentKind.AddEquals) value = Add(v.Value, value);
                    Assign(v, value);
                }
            }
        }

        private static bool UsesAny(TSqlFragment fragment, HashSet<string> names)
        {
            var finder = new VariableFinder();
            fragment.Accept(finder);
            return finder.Names.Any(names.Contains);
        }

        private static void CollectLeaves(ScalarExpression e, HashSet<string> assigned, List<ScalarExpression> leaves)
        {
            if (!UsesAny(e, assigned))
            {
                leaves.Add(e);
            }
            else if (e is BinaryExpression)
            {
                CollectLeaves(((BinaryExpression)e).FirstExpression, assigned, leaves);
                CollectLeaves(((BinaryExpression)e).SecondExpression, assigned, leaves);
            }
            else if (e is ParenthesisExpression)
            {
                CollectLeaves(((ParenthesisExpression)e).Expression, assigned, leaves);
            }
            else if (e is FunctionCall && IsNullFunction((FunctionCall)e))
            {
                foreach (ScalarExpression p in ((FunctionCall)e).Parameters) CollectLeaves(p, assigned, leaves);
            }
            else if (!(e is VariableReference))
            {
                throw new NotSupportedException("SELECT @variable = " + e.GetType().Name + " that uses the variables it assigns");
            }
        }

        private static bool IsNullFunction(FunctionCall call)
        {
            string name = call.FunctionName.Value.ToUpperInvariant();
            return call.CallTarget == null && (name == "ISNULL" || name == "COALESCE");
        }

        private object Evaluate(ScalarExpression e, DbObject row, List<ScalarExpression> leaves, Scope scope)
        {
            int leaf = leaves.IndexOf(e);
            if (leaf >= 0) return row.Get("c" + leaf);
            if (e is VariableReference) return Find(((VariableReference)e).Name, scope).Value;
            if (e is ParenthesisExpression) return Evaluate(((ParenthesisExpression)e).Expression, row, leaves, scope);
            if (e is FunctionCall)
            {
                // ISNULL and COALESCE both give the first non-null argument as it is. SQL Server's
                // ISNULL also converts the result to the first argument's type, which does not
                // happen here.
                foreach (ScalarExpression p in ((FunctionCall)e).Parameters)
                {
                    object value = Evaluate(p, row, leaves, scope);
                    if (value != null) return value;
                }
                return null;
            }
            var b = (BinaryExpression)e;
            object left = Evaluate(b.FirstExpression, row, leaves, scope);
            object right = Evaluate(b.SecondExpression, row, leaves, scope);
            if (left == null || right == null) return null;
            switch (b.BinaryExpressionType)
            {
                case BinaryExpressionType.Add: return Add(left, right);
                case BinaryExpressionType.Subtract: return Convert.ToDecimal(left) - Convert.ToDecimal(right);
                case BinaryExpressionType.Multiply: return Convert.ToDecimal(left) * Convert.ToDecimal(right);
                default: throw new NotSupportedException("SELECT @variable with " + b.BinaryExpressionType);
            }
        }

        private static object Add(object left, object right)
        {
            if (left == null || right == null) return null;
            // Any string operand makes + a concatenation, so 1 + '2' gives '12' here. SQL Server
            // converts the string to a number by type precedence and gives 3.
            if (left is string || right is string) return Text(left) + Text(right);
            return Convert.ToDecimal(left) + Convert.ToDecimal(right);
        }

        private static string Text(object value)
        {
            // Dates become yyyy-MM-dd HH:mm:ss.fff text, unlike SQL Server's default
            // date-to-string conversion, which puts the month name first.
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static Variable Find(string name, Scope scope)
        {
            Variable v;
            if (!scope.Variables.TryGetValue(name, out v)) throw new Exception("必须声明标量变量 \"" + name + "\"。");
            return v;
        }

        /// <summary>A value kept in the variable as its declared type makes it.</summary>
        private static void Assign(Variable v, object value)
        {
            if (value == null || v.Type == null)
            {
                v.Value = value;
                return;
            }
            // Numbers are kept as decimal whatever the declared type, so assigning 2.7 to an int
            // variable keeps 2.7, where SQL Server truncates it to 2. String lengths such as
            // varchar(5) are not enforced either, where SQL Server truncates on assignment.
            switch (Kind(v.Type))
            {
                case 'n':
                    v.Value = value is bool ? ((bool)value ? 1m : 0m) : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    break;
                case 'd':
                    v.Value = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    break;
                case 's':
                    v.Value = Text(value);
                    break;
                default:
                    v.Value = value;
                    break;
            }
        }

        /// <summary>n: number, d: date and time, s: string, other: '?'</summary>
        private static char Kind(DataTypeReference type)
        {
            var sql = type as SqlDataTypeReference;
            if (sql == null) return '?';
            switch (sql.SqlDataTypeOption)
            {
                case SqlDataTypeOption.BigInt:
                case SqlDataTypeOption.Int:
                case SqlDataTypeOption.SmallInt:
                case SqlDataTypeOption.TinyInt:
                case SqlDataTypeOption.Bit:
                case SqlDataTypeOption.Decimal:
                case SqlDataTypeOption.Numeric:
                case SqlDataTypeOption.Money:
                case SqlDataTypeOption.SmallMoney:
                case SqlDataTypeOption.Float:
                case SqlDataTypeOption.Real:
                    return 'n';
                case SqlDataTypeOption.DateTime:
                case SqlDataTypeOption.SmallDateTime:
                case SqlDataTypeOption.DateTime2:
                case SqlDataTypeOption.Date:
                    return 'd';
                case SqlDataTypeOption.Char:
                case SqlDataTypeOption.NChar:
                case SqlDataTypeOption.VarChar:
                case SqlDataTypeOption.NVarChar:
                case SqlDataTypeOption.Text:
                case SqlDataTypeOption.NText:
                    return 's';
                default:
                    return '?';
            }
        }

        /// <summary>The literal that stands for a variable's or parameter's value in the SQL sent.</summary>
        private static string Literal(Variable v)
        {
            object value = v.Value;
            if (value == null || value == DBNull.Value) return "NULL";
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            if (value is Enum) value = Convert.ToInt64(value);
            bool number = value is int || value is long || value is short || value is byte || value is decimal || value is double || value is float;
            if (number && (v.Type == null || Kind(v.Type) == 'n'))
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                return text.StartsWith("-") ? "(" + text + ")" : text;
            }
            string literal = Text(value);
            // an empty string is text (which becomes 0 where a number is needed, as in T-SQL), not an untyped literal
            return literal.Length == 0 ? "CAST('' AS text)" : "'" + literal.Replace("'", "''") + "'";
        }

        private PgRewriter Rewrite(TSqlFragment statement, Scope scope)
        {
            return new PgRewriter(statement, name => Literal(Find(name, scope)));
        }

        private bool Condition(BooleanExpression predicate, TSqlStatement statement, Scope scope)
        {
            // from the word after IF / WHILE: ScriptDom may leave a leading EXISTS out of the predicate's tokens
            DbArray rows = Query("SELECT CASE WHEN " + Rewrite(statement, scope).Render(statement.FirstTokenIndex + 1, predicate.LastTokenIndex) + " THEN 1 ELSE 0 END");
            return Convert.ToInt32(rows[0].Get("case")) == 1;
        }

        private object Scalar(ScalarExpression expression, TSqlStatement statement, Scope scope)
        {
            if (expression is Literal && !(expression is NullLiteral) && !(expression is StringLiteral))
                return decimal.Parse(((Literal)expression).Value, NumberStyles.Any, CultureInfo.InvariantCulture);
            DbArray rows = Query("SELECT " + Rewrite(statement, scope).Render(expression) + " AS v");
            return rows.Count == 0 ? null : rows[0].Get("v");
        }

        private DbArray Query(string sql)
        {
            var rows = new DbArray();
            using (var command = new NpgsqlCommand(sql, connection, transaction))
            using (var reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0) continue;
                    rows = new DbArray();
                    while (reader.Read())
                    {
                        var row = new DbObject();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            // a whole numeric (SUM of integers) comes back as an integer, as in T-SQL
                            if (value is decimal && (decimal.GetBits((decimal)value)[3] & 0xFF0000) == 0
                                && (decimal)value >= long.MinValue && (decimal)value <= long.MaxValue) value = (long)(decimal)value;
                            row.Set(reader.GetName(i), value);
                        }
                        rows.Add(row);
                    }
                }
                while (reader.NextResult());
            }
            return rows;
        }

        private int NonQuery(string sql)
        {
            if (sql.Trim().Length == 0) return 0;
            using (var command = new NpgsqlCommand(sql, connection, transaction))
            {
                return Math.Max(command.ExecuteNonQuery(), 0);
            }
        }

        private class VariableFinder : TSqlFragmentVisitor
        {
            public readonly List<string> Names = new List<string>();

            public override void Visit(VariableReference node)
            {
                Names.Add(node.Name);
            }
        }
    }
}
