using System;
using System.Data;
using System.Data.SqlClient;

namespace AssemblyLoading
{
    /// <summary>
    /// Uses the library as the program does: adds each name given on the command line (two by
    /// default), prints the new ids, then lists every row through a procedure.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            EmbeddedAssemblyLoader.RegisterResourceResolver();
            DatabaseHelper.ConnectionString = "Data Source=127.0.0.1,1433;Initial Catalog=backend;User ID=backend;Password=backend;MultipleActiveResultSets=True";
            DatabaseHelper helper = new DatabaseHelper();
            helper.ExecuteQueryScalar("CREATE TABLE IF NOT EXISTS example_names (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50) NOT NULL);" +
                "CREATE PROCEDURE IF NOT EXISTS example_list() SELECT id, name FROM example_names ORDER BY id", null);
            foreach (string name in args.Length > 0 ? args : new[] { "Ann", "Bob" })
            {
                SqlParameter[] parameters = { helper.CreateInParameter("@name", SqlDbType.NVarChar, 50, name),
                    helper.CreateOutParameter("@id", SqlDbType.Int, 0) };
                object id = helper.ExecuteQueryWithOutput("INSERT INTO example_names (name) VALUES (@name); SET @id = LAST_INSERT_ID()", parameters, 1);
                Console.WriteLine("added " + name + " with id " + id);
            }
            SqlDataReader reader;
            helper.ExecuteProcedureReader("example_list", null, out reader);
            using (reader)
            {
                while (reader.Read())
                    Console.WriteLine(reader["id"] + "\t" + reader["name"]);
            }
        }
    }
}
