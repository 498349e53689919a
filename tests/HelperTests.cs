using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using AssemblyLoading;
using Xunit;

namespace Backend.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ParseConnectionStringGivesItsPartsAndEmptyTextForAbsentKeys()
        {
            // The same variables are reused for the second parse. This checks that absent keys
            // overwrite earlier values with empty text rather than leaving them as they were.
            string dataSource = null, catalog = null, user = null, password = null;
            // This changes the static ConnectionString. DatabaseTests sets it back in its
            // constructor.
            DatabaseHelper.ConnectionString = "Data Source=db,1433;Initial Catalog=shop;User ID=clerk;Password=secret";
            new DatabaseHelper().ParseConnectionString(ref dataSource, ref catalog, ref user, ref password);
            Assert.Equal(new[] { "db,1433", "shop", "clerk", "secret" }, new[] { dataSource, catalog, user, password });

            DatabaseHelper.ConnectionString = "Data Source=db";
            new DatabaseHelper().ParseConnectionString(ref dataSource, ref catalog, ref user, ref password);
            Assert.Equal(new[] { "db", "", "", "" }, new[] { dataSource, catalog, user, password });
        }

        [Fact]
        public void ConversionsGiveTheValueOrFallBackToTheDefault()
        {
            // The invariant culture makes "2.5" parse with a dot whatever the machine's culture
            // is.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(42, DatabaseHelper.ParseIntOrDefault("42", -1));
            // 3000000000 is above int.MaxValue (2147483647), so the default is returned.
            Assert.Equal(-1, DatabaseHelper.ParseIntOrDefault("3000000000", -1));
            Assert.Equal(2.5f, DatabaseHelper.ParseFloatOrDefault("2.5", -1f));
            Assert.Equal(-1f, DatabaseHelper.ParseFloatOrDefault("2.5.1", -1f));
            Assert.Equal(12L, DatabaseHelper.ToLongOrDefault(12.0, -1));
            // 12.0 is a whole number and converts to 12, but 12.5 is not whole and gives the
            // default.
            Assert.Equal(-1L, DatabaseHelper.ToLongOrDefault(12.5, -1));
            Assert.Equal(-1L, DatabaseHelper.ToLongOrDefault(DBNull.Value, -1));
            Assert.Equal(7, DatabaseHelper.ToIntOrDefault("7", -1));
            Assert.Equal(-1, DatabaseHelper.ToIntOrDefault(3000000000L, -1));
            Assert.Equal(-1, DatabaseHelper.ToIntOrDefault(DBNull.Value, -1));
            Assert.Equal("5", DatabaseHelper.ToStringOrDefault(5, "none"));
            Assert.Equal("none", DatabaseHelper.ToStringOrDefault(DBNull.Value, "none"));
        }

        [Fact]
        public void ParametersCarryNameTypeSizeDirectionAndValue()
        {
            DatabaseHelper helper = new DatabaseHelper();
            SqlParameter input = helper.CreateInParameter("@name", SqlDbType.NVarChar, 50, "Ann");
            Assert.Equal(new object[] { "@name", SqlDbType.NVarChar, 50, ParameterDirection.Input, "Ann" },
                new object[] { input.ParameterName, input.SqlDbType, input.Size, input.Direction, input.Value });

            SqlParameter output = helper.CreateOutParameter("@id", SqlDbType.Int, 0);
            Assert.Equal(new object[] { "@id", SqlDbType.Int, 0, ParameterDirection.Output, null },
                new object[] { output.ParameterName, output.SqlDbType, output.Size, output.Direction, output.Value });

            // A size of -1 is expected to read back as 0 from Size.
            SqlParameter both = helper.CreateParameter("@count", SqlDbType.BigInt, -1, ParameterDirection.InputOutput, 3L);
            Assert.Equal(new object[] { 0, ParameterDirection.InputOutput, 3L }, new object[] { both.Size, both.Direction, both.Value });
        }

        [Fact]
        public void ResourceTheLibraryDoesNotHoldIsDeclined()
        {
            EmbeddedAssemblyLoader.RegisterResourceResolver();
            string askedNext = null;
            // This handler is added after the library's handler. It being asked shows that the
            // library declined the name and did not end the lookup.
            ResolveEventHandler next = (sender, args) => { askedNext = args.Name; return null; };
            AppDomain.CurrentDomain.ResourceResolve += next;
            try
            {
                Assert.Null(typeof(DatabaseHelper).Assembly.GetManifestResourceStream("Missing.resources"));
                Assert.Equal("Missing.resources", askedNext);
            }
            finally
            {
                AppDomain.CurrentDomain.ResourceResolve -= next;
            }
        }
    }
}
