// Part of the stand-in for SQL Server (see TSqlRunner): rewrites one parsed T-SQL statement, or a part of it, into
// PostgreSQL text. Works on the statement's tokens: most pass through as they are, bracketed names become quoted
// names, #temp names become quoted "#temp" names, variables become literals, and the constructs PostgreSQL writes
// otherwise (TOP, UPDATE/DELETE ... FROM, MERGE, CREATE TABLE, SELECT INTO, CONVERT, CHAR, DATEDIFF, FOR XML PATH,
// three-part names, table hints, T-SQL type names) are replaced by "edits" that render their parts again.
// #temp names are quoted in lower case ("#tmp"), so that they never meet a real table and keep T-SQL's case rules.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Cloud.Public.DataAccess
{
    internal class PgRewriter
    {
        private class Edit
        {
            public int Start;
            public int End;
            public TSqlFragment Owner;
            public Func<string> Text;
        }

        private readonly IList<TSqlParserToken> tokens;
        private readonly Func<string, string> variable;
        private readonly Dictionary<int, List<Edit>> edits = new Dictionary<int, List<Edit>>();
        private readonly HashSet<TSqlFragment> active = new HashSet<TSqlFragment>();

        /// <param name="root">the statement whose parts are rendered</param>
        /// <param name="variable">gives the literal of a variable or parameter (name with its @)</param>
        public PgRewriter(TSqlFragment root, Func<string, string> variable)
        {
            tokens = root.ScriptTokenStream;
            this.variable = variable;
            root.Accept(new EditFinder(this));
        }

        /// <summary>The fragment as PostgreSQL text.</summary>
        public string Render(TSqlFragment fragment)
        {
            return fragment == null ? "" : Render(fragment.FirstTokenIndex, fragment.LastTokenIndex);
        }

        /// <summary>Replaces the fragment's text by the given text while the rewriter lives.</summary>
        public void Replace(TSqlFragment first, TSqlFragment last, Func<string> text)
        {
            Add(first.FirstTokenIndex, last.LastTokenIndex, first, text, true);
        }

        private void Add(TSqlFragment owner, Func<string> text)
        {
            Add(owner.FirstTokenIndex, owner.LastTokenIndex, owner, text, false);
        }

        private void Add(int start, int end, TSqlFragment owner, Func<string> text, bool first)
        {
            List<Edit> list;
            if (!edits.TryGetValue(start, out list)) edits[start] = list = new List<Edit>();
            var edit = new Edit { Start = start, End = end, Owner = owner, Text = text };
            if (first) list.Insert(0, edit); else list.Add(edit);
        }

        /// <summary>The tokens from start to end as PostgreSQL text.</summary>
        public string Render(int start, int end)
        {
            var sb = new StringBuilder();
            for (int i = start; i <= end; i++)
            {
                Edit edit = null;
                List<Edit> list;
                if (edits.TryGetValue(i, out list))
                {
                    foreach (Edit e in list)
                    {
                        if (e.End <= end && !active.Contains(e.Owner) && (edit == null || e.End > edit.End)) edit = e;
                    }
                }
                if (edit != null)
                {
                    active.Add(edit.Owner);
                    try
                    {
                        sb.Append(edit.Text());
                    }
                    finally
                    {
                        active.Remove(edit.Owner);
                    }
                    i = edit.End;
                    continue;
                }
                sb.Append(Token(tokens[i]));
            }
            return sb.ToString();
        }

        private string Token(TSqlParserToken token)
        {
            string text = token.Text;
            switch (token.TokenType)
            {
                case TSqlTokenType.QuotedIdentifier:
                    return Quote(text.Substring(1, text.Length - 2).Replace(text[0] == '[' ? "]]" : "\"\"", text[0] == '[' ? "]" : "\""));
                case TSqlTokenType.Identifier:
                    // temp table names, like all names in T-SQL here, do not depend on case
                    return text.StartsWith("#") ? Quote(text.ToLowerInvariant()) : text;
                case TSqlTokenType.Variable:
                    return variable(text);
                case TSqlTokenType.UnicodeStringLiteral:
                    return text.Substring(1);
                default:
                    return text;
            }
        }

        public static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private string Name(Identifier identifier)
        {
            return Render(identifier);
        }

        /// <summary>A table name: three-part names become database.table (the other databases are schemas).</summary>
        private string TableName(SchemaObjectName name)
        {
            if (name.DatabaseIdentifier == null) return Render(name);
            if (name.BaseIdentifier.Value.StartsWith("#")) return Name(name.BaseIdentifier);
            return Name(name.DatabaseIdentifier) + "." + Name(name.BaseIdentifier);
        }

        /// <summary>The T-SQL type's PostgreSQL name.</summary>
        public string PgType(DataTypeReference type)
        {
            var sql = type as SqlDataTypeReference;
            if (sql == null) return Render(type);
            string args = sql.Parameters.Count == 0 ? "" : "(" + string.Join(",", sql.Parameters.Select(Render)) + ")";
            bool max = sql.Parameters.Count == 1 && sql.Parameters[0] is MaxLiteral;
            switch (sql.SqlDataTypeOption)
            {
                case SqlDataTypeOption.BigInt: return "bigint";
                case SqlDataTypeOption.Int: return "integer";
                // Bit, TinyInt and SmallInt all become smallint here, so a bit column keeps 2 as 2
                // and a tinyint column accepts negatives. In SQL Server, bit turns any nonzero
                // value into 1 and tinyint holds only 0 to 255.
                case SqlDataTypeOption.SmallInt:
                case SqlDataTypeOption.TinyInt:
                case SqlDataTypeOption.Bit: return "smallint";
                case SqlDataTypeOption.Decimal:
                case SqlDataTypeOption.Numeric: return "numeric" + args;
                case SqlDataTypeOption.Money:
                case SqlDataTypeOption.SmallMoney: return "numeric(19,4)";
                case SqlDataTypeOption.Float: return "double precision";
                case SqlDataTypeOption.Real: return "real";
                case SqlDataTypeOption.DateTime:
                case SqlDataTypeOption.SmallDateTime:
                // timestamp keeps microseconds, unlike SQL Server's datetime, which rounds to
                // steps of about 3 ms.
                case SqlDataTypeOption.DateTime2: return "timestamp";
                case SqlDataTypeOption.Date: return "date";
                case SqlDataTypeOption.Time: return "time";
                // char and nchar become varchar here, so values are not padded with spaces as SQL
                // Server pads them. A type written without a length becomes unlimited varchar,
                // whereas SQL Server gives it length 1 in a declaration or 30 in CAST and CONVERT.
                case SqlDataTypeOption.Char:
                case SqlDataTypeOption.NChar:
                case SqlDataTypeOption.VarChar:
                case SqlDataTypeOption.NVarChar: return max ? "text" : "varchar" + args;
                case SqlDataTypeOption.Text:
                case SqlDataTypeOption.NText: return "text";
                case SqlDataTypeOption.UniqueIdentifier: return "uuid";
                default: return Render(type);
            }
        }

        private static readonly Dictionary<int, string> dateStyles = new Dictionary<int, string>
        {
            { 20, "YYYY-MM-DD HH24:MI:SS" }, { 120, "YYYY-MM-DD HH24:MI:SS" }, { 21, "YYYY-MM-DD HH24:MI:SS.MS" },
            { 121, "YYYY-MM-DD HH24:MI:SS.MS" }, { 23, "YYYY-MM-DD" }, { 112, "YYYYMMDD" }, { 108, "HH24:MI:SS" }
        };

        private string Convert(ConvertCall call)
        {
            string value = Render(call.Parameter);
            string type = PgType(call.DataType);
            // A style is used only for a string target and only for the styles in dateStyles. Any
            // other style throws NotSupportedException, unlike SQL Server, which accepts many more
            // (such as 101).
            if (call.Style == null || !type.StartsWith("varchar") && type != "text") return "CAST(" + value + " AS " + type + ")";
            string format;
            if (!dateStyles.TryGetValue(int.Parse(Render(call.Style).Trim(), CultureInfo.InvariantCulture), out format))
                throw new NotSupportedException("CONVERT style " + Render(call.Style));
            return "CAST(to_char(CAST(" + value + " AS timestamp), '" + format + "') AS " + type + ")";
        }

        private string SetClauses(IList<SetClause> clauses)
        {
            return string.Join(", ", clauses.Cast<AssignmentSetClause>().Select(c =>
            {
                string column = Name(c.Column.MultiPartIdentifier.Identifiers.Last());
                string value = Render(c.NewValue);
                switch (c.AssignmentKind)
                {
                    case AssignmentKind.Equals: return column + " = " + value;
                    // Only =, += and -= are rewritten; *=, /= and the other compound assignments
                    // that SQL Server accepts throw NotSupportedException here.
                    case AssignmentKind.AddEquals: return column + " = " + column + " + " + value;
                    case AssignmentKind.SubtractEquals: return column + " = " + column + " - " + value;
                    default: throw new NotSupportedException("SET " + c.AssignmentKind);
                }
            }));
        }

        /// <summary>The table of FROM that an UPDATE or DELETE names as its target (by alias or by name).</summary>
        private static NamedTableReference FindTarget(TSqlFragment from, string target)
        {
            NamedTableReference found = null;
            from.Accept(new TableFinder(t =>
            {
                string name = t.Alias != null ? t.Alias.Value : t.SchemaObject.BaseIdentifier.Value;
                if (found == null && string.Equals(name, target, StringComparison.OrdinalIgnoreCase)) found = t;
            }));
            return found;
        }

        private string Where(WhereClause where, string join)
        {
            string condition = where == null ? "" : Render(where.SearchCondition);
            if (join == null) return where == null ? "" : " WHERE " + condition;
            return " WHERE " + join + (where == null ? "" : " AND (" + condition + ")");
        }

        private string Update(UpdateSpecification update)
        {
            var target = (NamedTableReference)update.Target;
            string set = SetClauses(update.SetClauses);
            if (update.FromClause == null)
                return "UPDATE " + Render(target) + " SET " + set + Where(update.WhereClause, null);
            string from = string.Join(", ", update.FromClause.TableReferences.Select(Render));
            NamedTableReference source = FindTarget(update.FromClause, target.SchemaObject.BaseIdentifier.Value);
            if (source == null)
                return "UPDATE " + Render(target) + " SET " + set + " FROM " + from + Where(update.WhereClause, null);
            string alias = source.Alias != null ? Name(source.Alias) : TableName(source.SchemaObject);
            return "UPDATE " + TableName(source.SchemaObject) + " AS tsql_target SET " + set + " FROM " + from
                + Where(update.WhereClause, "tsql_target.ctid = " + alias + ".ctid");
        }

        private string Delete(DeleteSpecification delete)
        {
            var target = (NamedTableReference)delete.Target;
            if (delete.FromClause == null)
                return "DELETE FROM " + Render(target) + Where(delete.WhereClause, null);
            string from = string.Join(", ", delete.FromClause.TableReferences.Select(Render));
            NamedTableReference source = FindTarget(delete.FromClause, target.SchemaObject.BaseIdentifier.Value);
            if (source == null)
                return "DELETE FROM " + Render(target) + " USING " + from + Where(delete.WhereClause, null);
            string alias = source.Alias != null ? Name(source.Alias) : TableName(source.SchemaObject);
            return "DELETE FROM " + TableName(source.SchemaObject) + " AS tsql_target USING " + from
                + Where(delete.WhereClause, "tsql_target.ctid = " + alias + ".ctid");
        }

        private string Merge(MergeSpecification merge)
        {
            var target = (NamedTableReference)merge.Target;
            string alias = merge.TableAlias != null ? Name(merge.TableAlias) : target.Alias != null ? Name(target.Alias) : null;
            string table = TableName(target.SchemaObject) + (alias == null ? "" : " AS " + alias);
            string source = Render(merge.TableReference);
            string on = Render(merge.SearchCondition);
            var sb = new StringBuilder();
            var clauses = new StringBuilder();
            foreach (MergeActionClause clause in merge.ActionClauses)
            {
                string condition = clause.SearchCondition == null ? "" : Render(clause.SearchCondition);
                if (clause.Condition == MergeCondition.NotMatchedBySource)
                {
                    // PostgreSQL 15 has no WHEN NOT MATCHED BY SOURCE: the target rows without a source row are
                    // handled first, on the target as it was before the MERGE
                    string where = " WHERE NOT EXISTS (SELECT 1 FROM " + source + " WHERE " + on + ")"
                        + (condition == "" ? "" : " AND (" + condition + ")");
                    if (clause.Action is DeleteMergeAction) sb.Append("DELETE FROM " + table + where + ";\n");
                    else sb.Append("UPDATE " + table + " SET " + SetClauses(((UpdateMergeAction)clause.Action).SetClauses) + where + ";\n");
                    continue;
                }
                clauses.Append(clause.Condition == MergeCondition.Matched ? "\nWHEN MATCHED" : "\nWHEN NOT MATCHED");
                if (condition != "") clauses.Append(" AND " + condition);
                clauses.Append(" THEN ");
                if (clause.Action is DeleteMergeAction) clauses.Append("DELETE");
                else if (clause.Action is UpdateMergeAction) clauses.Append("UPDATE SET " + SetClauses(((UpdateMergeAction)clause.Action).SetClauses));
                else
                {
                    var insert = (InsertMergeAction)clause.Action;
                    clauses.Append("INSERT (" + string.Join(", ", insert.Columns.Select(c => Name(c.MultiPartIdentifier.Identifiers.Last())))
                        + ") " + Render(insert.Source));
                }
            }
            if (clauses.Length > 0) sb.Append("MERGE INTO " + table + " USING " + source + " ON " + on + clauses);
            return sb.ToString();
        }

        private string CreateTable(CreateTableStatement create)
        {
            bool temp = create.SchemaObjectName.BaseIdentifier.Value.StartsWith("#");
            var parts = create.Definition.ColumnDefinitions.Select(c => (TSqlFragment)c)
                .Concat(create.Definition.TableConstraints).Select(Render);
            return "CREATE " + (temp ? "TEMP " : "") + "TABLE " + TableName(create.SchemaObjectName)
                + " (\n" + string.Join(",\n", parts) + "\n)";
        }

        /// <summary>(SELECT sep + x FROM ... FOR XML PATH('')): the rows' values joined into one string</summary>
        private string ForXmlPath(QuerySpecification query)
        {
            // Values are joined as plain text, with &, < and > left as they are and the PATH name
            // ignored. SQL Server escapes them as XML entities and wraps each row in an element
            // when PATH names one.
            var element = (SelectScalarExpression)query.SelectElements.Single();
            string select = Render(element.Expression);
            int from = query.FromClause.FirstTokenIndex;
            int end = (query.OrderByClause ?? (TSqlFragment)query.HavingClause ?? (TSqlFragment)query.GroupByClause
                ?? (TSqlFragment)query.WhereClause ?? query.FromClause).LastTokenIndex;
            return "SELECT string_agg(tsql_xml.v, '') FROM (SELECT CAST(" + select + " AS text) AS v " + Render(from, end) + ") tsql_xml";
        }

        private string Query(QuerySpecification query)
        {
            if (query.ForClause is XmlForClause) return ForXmlPath(query);
            string text = Render(query);
            // TOP n becomes LIMIT n, and PERCENT and WITH TIES are not read, so TOP 10 PERCENT
            // returns 10 rows here, unlike SQL Server.
            if (query.TopRowFilter != null) text += " LIMIT " + Render(query.TopRowFilter.Expression);
            return text;
        }

        private string Function(FunctionCall call)
        {
            if (call.FunctionName.Value.ToUpperInvariant() == "DATEDIFF")
                return "datediff('" + Render(call.Parameters[0]).Trim() + "', " + Render(call.Parameters[1]) + ", " + Render(call.Parameters[2]) + ")";
            // chr is used for CHAR and NCHAR alike. PostgreSQL's chr fails on 0, while SQL
            // Server's CHAR gives NULL outside 0 to 255.
            return "chr(" + Render(call.Parameters[0]) + ")";
        }

        /// <summary>Finds the parts that PostgreSQL writes otherwise and registers their edits, outer parts first.</summary>
        private class EditFinder : TSqlFragmentVisitor
        {
            private readonly PgRewriter r;

            public EditFinder(PgRewriter rewriter)
            {
                r = rewriter;
            }

            public override void Visit(TSqlFragment node)
            {
                if (node is QuerySpecification)
                {
                    var query = (QuerySpecification)node;
                    if (query.TopRowFilter != null) r.Add(query.TopRowFilter, () => "");
                    if (query.TopRowFilter != null || query.ForClause is XmlForClause) r.Add(query, () => r.Query(query));
                }
                else if (node is SelectStatement && ((SelectStatement)node).Into != null)
                {
                    var into = ((SelectStatement)node).Into;
                    r.Add(into, () => (into.BaseIdentifier.Value.StartsWith("#") ? "TEMP " : "") + r.TableName(into));
                }
                else if (node is SelectScalarExpression)
                {
                    var element = (SelectScalarExpression)node;
                    if (element.ColumnName != null && (element.ColumnName.FirstTokenIndex < element.Expression.FirstTokenIndex
                        || element.ColumnName.ValueExpression != null))
                    {
                        r.Add(element, () => r.Render(element.Expression) + " AS " + (element.ColumnName.ValueExpression is StringLiteral
                            ? Quote(((StringLiteral)element.ColumnName.ValueExpression).Value) : r.Render(element.ColumnName)));
                    }
                }
                else if (node is NamedTableReference)
                {
                    var table = (NamedTableReference)node;
                    // Table hints such as NOLOCK are dropped, so the read sees only committed
                    // rows, unlike NOLOCK in SQL Server.
                    if (table.TableHints.Count > 0 || table.SchemaObject.DatabaseIdentifier != null)
                        r.Add(table, () => r.TableName(table.SchemaObject) + (table.Alias == null ? "" : " " + r.Name(table.Alias)));
                }
                else if (node is SchemaObjectName && ((SchemaObjectName)node).DatabaseIdentifier != null)
                {
                    var name = (SchemaObjectName)node;
                    r.Add(name, () => r.TableName(name));
                }
                else if (node is UpdateStatement)
                {
                    var update = ((UpdateStatement)node).UpdateSpecification;
                    r.Add(node, () => r.Update(update));
                }
                else if (node is DeleteStatement)
                {
                    var delete = ((DeleteStatement)node).DeleteSpecification;
                    r.Add(node, () => r.Delete(delete));
                }
                else if (node is MergeStatement)
                {
                    var merge = ((MergeStatement)node).MergeSpecification;
                    r.Add(node, () => r.Merge(merge));
                }
                else if (node is InsertStatement && ((InsertStatement)node).InsertSpecification.InsertOption != InsertOption.Into)
                {
                    var insert = ((InsertStatement)node).InsertSpecification;
                    r.Add(node, () => "INSERT INTO " + r.Render(insert.Target) + " (" + string.Join(", ", insert.Columns.Select(r.Render))
                        + ") " + r.Render(insert.InsertSource));
                }
                else if (node is CreateTableStatement)
                {
                    var create = (CreateTableStatement)node;
                    r.Add(node, () => r.CreateTable(create));
                }
                else if (node is IdentityOptions)
                {
                    // Seed and increment are dropped, so IDENTITY(100,5) counts 1, 2, 3 here. BY
                    // DEFAULT also takes explicit values without SET IDENTITY_INSERT, unlike SQL
                    // Server.
                    r.Add(node, () => "GENERATED BY DEFAULT AS IDENTITY");
                }
                else if (node is SqlDataTypeReference)
                {
                    var type = (SqlDataTypeReference)node;
                    r.Add(node, () => r.PgType(type));
                }
                else if (node is ConvertCall)
                {
                    var call = (ConvertCall)node;
                    r.Add(node, () => r.Convert(call));
                }
                else if (node is FunctionCall)
                {
                    var call = (FunctionCall)node;
                    string name = call.FunctionName.Value.ToUpperInvariant();
                    if (call.CallTarget == null && (name == "CHAR" || name == "NCHAR" || name == "DATEDIFF")) r.Add(node, () => r.Function(call));
                }
            }
        }

        private class TableFinder : TSqlFragmentVisitor
        {
            private readonly Action<NamedTableReference> found;

            public TableFinder(Action<NamedTableReference> found)
            {
                this.found = found;
            }

            public override void ExplicitVisit(QueryDerivedTable node)
            {
                // tables inside a derived table are not the statement's target
            }

            public override void ExplicitVisit(ScalarSubquery node)
            {
            }

            public override void Visit(NamedTableReference node)
            {
                found(node);
            }
        }
    }
}
