/*
 * Runs T-SQL batches through DbBase on PostgreSQL and checks that they give T-SQL results. The
 * batches cover temp-table lifetime, UPDATE and DELETE through a FROM alias, variable
 * concatenation feeding EXEC, WHILE with SET ROWCOUNT, TOP and hints, MERGE, built-ins, and a
 * builder's temp table. Each test works on rows it creates itself, so every expected value can be
 * traced by hand.
 */
using System.Linq;
using Cloud.Public;
using Xunit;

namespace GALROLIA.Hr.Tests
{
    /// <summary>The T-SQL the files use, run on PostgreSQL.</summary>
    public class TSqlRunnerTests
    {
        private static DbBase Db()
        {
            // Each call opens a new DbBase from the DbBase setting. The first test relies on temp
            // tables not crossing from one to the next.
            return new DbBase(ConfigHelper.GetValue("DbBase"));
        }

        [Fact]
        public void TempTablesLiveAsLongAsTheConnection()
        {
            using (var db = Db())
            {
                // The batch uses both OBJECT_ID spellings for temp tables and a trailing comma in
                // the column list. It makes #copy by SELECT INTO with a CAST column.
                db.Execute(@"
IF OBJECT_ID('tempdb..#t')<>0 DROP TABLE #t;
CREATE TABLE #t (id BIGINT, name VARCHAR(20), nums INT,);
INSERT INTO #t (id, name, nums) VALUES (1, 'a', 2), (2, 'b', 3);
IF OBJECT_ID(N'tempdb.dbo.#copy') IS NOT NULL DROP TABLE #copy;
SELECT id, name, CAST(0 AS INT) AS total INTO #copy FROM #t;");
                // The drop runs as a separate batch on the same connection, so it must see #t from
                // the earlier Execute.
                db.Execute("IF OBJECT_ID('tempdb..#t')<>0 DROP TABLE #t");

                Assert.Equal(0, db.Single("SELECT CASE WHEN OBJECT_ID('tempdb..#t') IS NULL THEN 0 ELSE 1 END AS found").GetInt32("found"));
                Assert.Equal(new[] { "a", "b" }, db.Query("SELECT name FROM #copy ORDER BY id").Select(r => r.GetString("name")));
            }
            using (var db = Db())
            {
                // On a fresh connection #copy is gone, so a temp table lasts only as long as the
                // connection that made it.
                Assert.Null(db.Single("SELECT OBJECT_ID('tempdb..#copy') AS id").Get("id"));
            }
        }

        [Fact]
        public void UpdateAndDeleteThroughAnAliasInFrom()
        {
            using (var db = Db())
            {
                // The first UPDATE, limited by id > 1, only adds 7 to id 3 (30 → 37), so id 1
                // stays 10. The second adds 1 to ids with no #b row (2 → 21, 4 → 51). The DELETE
                // then drops id 4 because 51 > 50.
                var rows = db.Query(@"
SELECT 1 AS id, 10 AS nums INTO #a UNION ALL SELECT 2, 20 UNION ALL SELECT 3, 30 UNION ALL SELECT 4, 50;
SELECT 1 AS id, 5 AS add_nums INTO #b UNION ALL SELECT 3, 7;
UPDATE a SET a.nums = a.nums + b.add_nums FROM #a a INNER JOIN #b b ON a.id = b.id WHERE a.id > @from;
UPDATE a SET a.nums = isnull(a.nums, 0) + 1 FROM #a a LEFT JOIN #b b ON a.id = b.id WHERE b.id IS NULL;
DELETE a FROM #a a WHERE NOT EXISTS (SELECT 1 FROM #b b WHERE b.id = a.id) AND a.nums > 50;
SELECT id, nums FROM #a ORDER BY id;", new { from = 1 });
                Assert.Equal(new[] { "1:10", "2:21", "3:37" }, rows.Select(r => r.GetString("id") + ":" + r.GetString("nums")));
            }
        }

        [Fact]
        public void AccumulatedSelectBuildsDynamicSqlThatExecSees()
        {
            using (var db = Db())
            {
                // Grouped and ordered by showorder, the sizes come as S then M. @sql becomes two
                // sum(case …) columns named bc_S and bc_M, joined by a comma and CHAR(13). EXEC
                // returns one row with bc_S = 1 and bc_M = 2 + 3 = 5.
                var rows = db.Query(@"
SELECT 'M' AS size, 2 AS nums, 2 AS showorder INTO #s UNION ALL SELECT 'S', 1, 1 UNION ALL SELECT 'M', 3, 2;
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+'sum(case when a.size='''+a.size+''' then a.nums end) as '+QUOTENAME('bc_'+a.size)
FROM #s a GROUP BY a.size, a.showorder ORDER BY a.showorder
IF @sql IS NULL BEGIN SELECT @sql='' END
ELSE BEGIN SET @sql = 'SELECT ' + @sql + ' FROM #s a' END
EXEC(@sql)");
                var row = rows.Single();
                // The column order follows showorder, not insertion order.
                Assert.Equal(new[] { "bc_S", "bc_M" }, row.Keys);
                Assert.Equal(5, row.GetInt32("bc_M"));

                // With no rows the concatenation leaves @sql NULL, and it is replaced by an empty
                // string. EXEC of that string runs nothing, and the final SELECT returns it.
                var empty = db.Query(@"
declare @sql varchar(max)
select @sql=isnull(@sql+',','')+a.size FROM #s a WHERE 1=0
IF @sql IS NULL BEGIN SELECT @sql='' END
EXEC(@sql)
SELECT @sql AS v");
                Assert.Equal("", empty.Single().GetString("v"));
            }
        }

        [Fact]
        public void WhileLoopsWithRowcountAndVariables()
        {
            using (var db = Db())
            {
                // SET ROWCOUNT 1 makes the ORDER BY select take only the lowest id, and SET
                // ROWCOUNT 0 lifts the limit for the statements after it. The DECLARE inside the
                // loop sets @step to 10 on each pass, so @n climbs 10, 20, 30 while the ids are
                // taken 1, 2, 3.
                var rows = db.Query(@"
SELECT 3 AS id INTO #todo UNION ALL SELECT 1 UNION ALL SELECT 2;
CREATE TABLE #done (id INT, n INT)
DECLARE @id INT;
DECLARE @n INT = 0;
WHILE EXISTS(SELECT id FROM #todo)
BEGIN
    SET ROWCOUNT 1
    SELECT @id = id FROM #todo ORDER BY id
    SET ROWCOUNT 0
    DECLARE @step INT = 10;
    SET @n = @n + @step
    INSERT INTO #done (id, n) VALUES (@id, @n)
    DELETE FROM #todo WHERE id = @id
END
SELECT id, n FROM #done");
                Assert.Equal(new[] { "1:10", "2:20", "3:30" }, rows.Select(r => r.GetString("id") + ":" + r.GetString("n")));
            }
        }

        [Fact]
        public void TopHintsBracketsAliasesAndThreePartNames()
        {
            using (var db = Db())
            {
                // Builds a three-part name from the PowerDatabase and UserId settings around
                // power_dpt.
                string power = ConfigHelper.GetValue("PowerDatabase") + ".dbo.power_dpt" + ConfigHelper.GetValue("UserId");
                db.Execute("SELECT 1 AS id INTO #p UNION ALL SELECT 2 UNION ALL SELECT 3");
                // TOP 2 after ORDER BY DESC keeps ids 3 and 2. The select mixes a bracketed
                // column, a quoted-string alias and the alias = expression form, with the (nolock)
                // hint after the table alias.
                var rows = db.Query("SELECT TOP 2 [id], id * 2 AS 'double', triple = id * 3 FROM #p a (nolock) ORDER BY a.id DESC");
                Assert.Equal(new[] { "3:6:9", "2:4:6" }, rows.Select(r => r.GetString("id") + ":" + r.GetString("double") + ":" + r.GetString("triple")));
                Assert.Equal(1, db.Single("SELECT COUNT(1) AS n FROM (SELECT TOP 1 1 AS x FROM #p) b").GetInt32("n"));
                // Only checks that the query on the three-part name with WITH (NOLOCK) returns a
                // row; the count itself is not compared.
                Assert.NotNull(db.Single("SELECT COUNT(1) AS n FROM " + power + " b WITH (NOLOCK)"));
            }
        }

        [Fact]
        public void MergeInsertsUpdatesAndDeletesNotMatchedBySource()
        {
            using (var db = Db())
            {
                // Code 2 matches and becomes 20 with note 'new', and code 4, found only in the
                // source, is inserted. Of the target rows missing from the source, only code 3
                // passes t.code > 2 and is deleted, so code 1 stays.
                var rows = db.Query(@"
CREATE TABLE #target (code INT, nums INT, note VARCHAR(10))
INSERT INTO #target VALUES (1, 1, 'keep'), (2, 2, 'old'), (3, 3, 'gone');
MERGE INTO #target AS t
USING (SELECT 2 AS code, 20 AS nums UNION ALL SELECT 4, 40) AS s ON (t.code = s.code)
WHEN MATCHED THEN UPDATE SET t.nums = s.nums, t.note = 'new'
WHEN NOT MATCHED BY TARGET THEN INSERT (code, nums, note) VALUES (s.code, s.nums, 'ins')
WHEN NOT MATCHED BY SOURCE AND t.code > 2 THEN DELETE;
SELECT code, nums, note FROM #target ORDER BY code");
                Assert.Equal(new[] { "1:1:keep", "2:20:new", "4:40:ins" },
                    rows.Select(r => r.GetString("code") + ":" + r.GetString("nums") + ":" + r.GetString("note")));
            }
        }

        [Fact]
        public void BuiltInsAndConversionsBehaveAsInTSql()
        {
            using (var db = Db())
            {
                // @empty is an empty string stored into an INT column, and @id is a string
                // compared with an INT. The expected values follow T-SQL rules: the empty string
                // becomes 0, LEN ignores trailing spaces, CHARINDEX counts from 1, int plus '1'
                // adds (1 + 1 = 2), and STUFF removes the leading comma left by FOR XML PATH('').
                var row = db.Single(@"
CREATE TABLE #c (id INT, nums INT, d DATETIME, name VARCHAR(20));
INSERT INTO #c (id, nums, d, name) VALUES (1, @empty, '2026-03-04 05:06:07', 'ab'), (2, 3, '2026-03-01', 'c');
SELECT
    CONVERT(VARCHAR(10), a.d, 23) AS day, CONVERT(VARCHAR(100), a.d, 120) AS stamp,
    a.nums, a.name + '-' + CAST(a.id AS VARCHAR) AS label, ISNULL(NULL, 'x') AS isn,
    LEN('ab  ') AS len, CHARINDEX('b', a.name) AS pos, DATEDIFF(dd, '2026-03-01', a.d) AS days,
    a.id + '1' AS sum_text, (SELECT STUFF((SELECT ','+b.name FROM #c b ORDER BY b.id FOR XML PATH('')),1,1,'')) AS names
FROM #c a WHERE a.id = @id", new { empty = "", id = "1" });
                // Style 23 gives only the date, while style 120 gives date and time to the second.
                Assert.Equal("2026-03-04", row.GetString("day"));
                Assert.Equal("2026-03-04 05:06:07", row.GetString("stamp"));
                Assert.Equal(0, row.GetInt32("nums"));
                Assert.Equal("ab-1", row.GetString("label"));
                Assert.Equal("x", row.GetString("isn"));
                Assert.Equal(2, row.GetInt32("len"));
                Assert.Equal(2, row.GetInt32("pos"));
                Assert.Equal(3, row.GetInt32("days"));
                Assert.Equal(2, row.GetInt32("sum_text"));
                Assert.Equal("ab,c", row.GetString("names"));
            }
        }

        [Fact]
        public void TempTableOfABuilderOutlivesTheConnectionAndIsNamedInsideDynamicSql()
        {
            string table;
            using (var db = Db())
            {
                // The script writes into @@temptable inside a dynamic-SQL string. The test expects
                // that placeholder to be replaced by the builder's table name, read from TableName
                // after Execute.
                var builder = new SqlBuilderEntity(db);
                builder.AppendLine(@"
CREATE TABLE #src (k VARCHAR(10), n INT)
INSERT INTO #src VALUES ('a', 1), ('a', 2), ('b', 5)
DECLARE @sql VARCHAR(MAX)
SELECT @sql = 'SELECT k, SUM(n) AS n INTO @@temptable FROM #src GROUP BY k'
EXEC(@sql)");
                builder.Execute(new { });
                table = builder.TableName;
            }
            using (var db = Db())
            {
                // A second connection reads the grouped sums (a: 1 + 2 = 3, b: 5). So this table
                // outlasts the connection that made it, unlike #copy in the first test.
                Assert.Equal(new[] { "a:3", "b:5" }, db.Query("SELECT k, n FROM " + table + " ORDER BY k").Select(r => r.GetString("k") + ":" + r.GetString("n")));
            }
        }
    }
}
