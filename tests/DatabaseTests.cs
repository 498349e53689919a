using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using AssemblyLoading;
using Xunit;

// DatabaseHelper.ConnectionString is static, so the test classes must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    // Runs against the stand-in SQL Server that stubs/SqlServer/start brings up on MariaDB.
    public class DatabaseTests
    {
        const string ConnectionString = "Data Source=127.0.0.1,1433;Initial Catalog=backend;User ID=backend;Password=backend;MultipleActiveResultSets=True";
        const string Insert = "INSERT INTO people (name, tag) VALUES (@name, @tag); SET @id = LAST_INSERT_ID()";
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own tag. people_list
        /// and people_count filter on it, so exact counts hold even though rows from earlier tests
        /// and runs stay in the table.
        /// </summary>
        readonly string tag = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Runs once per test run. IF NOT EXISTS keeps the table and its old rows. CREATE OR
        /// REPLACE applies any change to the procedures on the next run.
        /// </summary>
        static DatabaseTests()
        {
            DatabaseHelper.ConnectionString = ConnectionString;
            new DatabaseHelper().ExecuteQueryScalar(
                "CREATE TABLE IF NOT EXISTS people (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50) NOT NULL, tag VARCHAR(32));" +
                "CREATE OR REPLACE PROCEDURE people_add(IN p_name VARCHAR(50), IN p_tag VARCHAR(32), OUT p_id INT) " +
                "BEGIN INSERT INTO people (name, tag) VALUES (p_name, p_tag); SET p_id = LAST_INSERT_ID(); SELECT p_id AS id; END;" +
                "CREATE OR REPLACE PROCEDURE people_list(IN p_tag VARCHAR(32)) SELECT id, name FROM people WHERE tag = p_tag ORDER BY id;" +
                "CREATE OR REPLACE PROCEDURE people_count(IN p_tag VARCHAR(32)) SELECT COUNT(*) FROM people WHERE tag = p_tag", null);
        }

        /// <summary>
        /// Set again for every test because HelperTests points the static string at other servers.
        /// </summary>
        public DatabaseTests()
        {
            DatabaseHelper.ConnectionString = ConnectionString;
        }

        SqlParameter[] Person(DatabaseHelper helper, string name)
        {
            return new[] { helper.CreateInParameter("@name", SqlDbType.NVarChar, 50, name),
                helper.CreateInParameter("@tag", SqlDbType.NVarChar, 32, tag), helper.CreateOutParameter("@id", SqlDbType.Int, 0) };
        }

        SqlParameter[] Tag(DatabaseHelper helper)
        {
            return new[] { helper.CreateInParameter("@tag", SqlDbType.NVarChar, 32, tag) };
        }

        void Add(params string[] names)
        {
            DatabaseHelper helper = new DatabaseHelper();
            foreach (string name in names)
                helper.ExecuteProcedureWithOutput("people_add", Person(helper, name), 2);
        }

        long Count()
        {
            DatabaseHelper helper = new DatabaseHelper();
            // COUNT(*) comes back as a bigint, so it can only be unboxed as long.
            return (long)helper.ExecuteProcedureScalar("people_count", Tag(helper));
        }

        static List<string> Names(SqlDataReader reader)
        {
            List<string> names = new List<string>();
            using (reader)
                while (reader.Read())
                    names.Add(reader.GetString(reader.GetOrdinal("name")));
            return names;
        }

        [Fact]
        public void ProcedureReaderGivesTheRowsInOrder()
        {
            Add("Ann", "Bob", "Cy");
            DatabaseHelper helper = new DatabaseHelper();
            helper.ExecuteProcedureReader("people_list", Tag(helper), out SqlDataReader reader);
            Assert.Equal(new[] { "Ann", "Bob", "Cy" }, Names(reader));
        }

        [Fact]
        public void ProcedureScalarGivesTheFirstValue()
        {
            Add("Ann", "Bob");
            Assert.Equal(2L, Count());
        }

        [Fact]
        public void ProcedureWithOutputGivesTheOutputAndTheReturnValue()
        {
            DatabaseHelper helper = new DatabaseHelper();
            // The output keeps the Int type of its SqlParameter, so it unboxes as int.
            int first = (int)helper.ExecuteProcedureWithOutput("people_add", Person(helper, "Ann"), 2);
            SqlParameter[] parameters = Person(helper, "Bob");
            // Passing parameters.Length instead of an index gives the return value, 0 here, while
            // parameters[2] still receives the new id.
            Assert.Equal(0, helper.ExecuteProcedureWithOutput("people_add", parameters, parameters.Length));
            // Ids follow one another only because no other test inserts rows at the same time.
            Assert.Equal(first + 1, parameters[2].Value);
        }

        [Fact]
        public void QueryTableFillsADataTable()
        {
            Add("Ann", "Bob");
            DatabaseHelper helper = new DatabaseHelper();
            DataTable table = helper.ExecuteQueryTable("people_list", Tag(helper));
            helper.CloseConnection();
            Assert.Equal(new object[] { "Ann", "Bob" }, new[] { table.Rows[0]["name"], table.Rows[1]["name"] });
        }

        [Fact]
        public void TextCommandsTakeParametersAndGiveRowsScalarsAndOutputs()
        {
            DatabaseHelper helper = new DatabaseHelper();
            int id = (int)helper.ExecuteQueryWithOutput(Insert, Person(helper, "Ann"), 2);
            // 5L rather than 5: integer results arrive as bigint.
            Assert.Equal(5L, helper.ExecuteQueryScalar("SELECT @a + @b", new[] {
                helper.CreateInParameter("@a", SqlDbType.Int, 0, 2), helper.CreateInParameter("@b", SqlDbType.Int, 0, 3) }));
            helper.ExecuteQueryReader("SELECT name FROM people WHERE id = @id", new[] { helper.CreateInParameter("@id", SqlDbType.Int, 0, id) }, out SqlDataReader reader);
            Assert.Equal(new[] { "Ann" }, Names(reader));
        }

        [Fact]
        public void OwnTransactionsCommitTheirWork()
        {
            DatabaseHelper helper = new DatabaseHelper();
            string insertAndSelect = "INSERT INTO people (name, tag) VALUES (@name, @tag); SELECT LAST_INSERT_ID()";
            Assert.NotNull(helper.ExecuteQueryScalarInTransaction(insertAndSelect, Person(helper, "a")));
            Assert.IsType<int>(helper.ExecuteQueryWithOutputInTransaction(Insert, Person(helper, "b"), 2));
            Assert.NotNull(helper.ExecuteProcedureScalarInTransaction("people_add", Person(helper, "c")));
            Assert.IsType<int>(helper.ExecuteProcedureWithOutputInTransaction("people_add", Person(helper, "d"), 2));
            helper.ExecuteProcedureReaderInTransaction("people_add", Person(helper, "e"), out SqlDataReader reader);
            Assert.True(reader.Read());
            reader.Close();
            helper.ExecuteQueryReaderInTransaction(insertAndSelect, Person(helper, "f"), out reader);
            Assert.True(reader.Read());
            reader.Close();
            // Each of the six calls above (a to f) adds one row with this test's tag.
            Assert.Equal(6L, Count());
        }

        [Fact]
        public void OwnTransactionThatFailsMidwayRollsBack()
        {
            DatabaseHelper helper = new DatabaseHelper();
            // The first insert succeeds and the second fails. The count of 0 below shows that the
            // first insert was undone.
            Assert.Throws<SqlException>(() => helper.ExecuteQueryWithOutputInTransaction(
                "INSERT INTO people (name, tag) VALUES (@name, @tag); INSERT INTO no_such_table VALUES (1)", Person(helper, "Ann"), 2));
            Assert.Equal(0L, Count());
        }

        [Fact]
        public void CallersTransactionRollsBackOrCommitsBothCalls()
        {
            // Rollback runs before commit. In the other order, the committed rows would still be
            // there when the rollback pass expects 0.
            foreach (bool commit in new[] { false, true })
            {
                DatabaseHelper helper = new DatabaseHelper();
                SqlTransaction transaction = helper.OpenTransaction();
                helper.ExecuteQueryWithOutputOnTransaction("people_add", Person(helper, "Ann"), 2, transaction);
                helper.ExecuteQueryWithOutputOnTransaction("people_add", Person(helper, "Bob"), 2, transaction);
                if (commit)
                    transaction.Commit();
                else
                    transaction.Rollback();
                helper.CloseConnection();
                Assert.Equal(commit ? 2L : 0L, Count());
            }
        }

        [Fact]
        public void FailuresReachTheCallerAsSqlException()
        {
            DatabaseHelper helper = new DatabaseHelper();
            Assert.Throws<SqlException>(() => helper.ExecuteProcedureScalar("no_such_procedure", null));
            // Both a missing procedure and a syntax error must surface as SqlException, not as
            // some other type.
            Assert.Throws<SqlException>(() => helper.ExecuteQueryScalar("SELEC 1", null));
        }
    }
}
