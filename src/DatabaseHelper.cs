/*
 * Keeps one SqlConnection per instance, built from a static connection string, and runs SQL text
 * or stored procedures on it as data readers, scalar values, output-parameter calls or filled
 * tables, with or without a local transaction. Every command is built by one of two private
 * builders, which open the connection on demand, copy the caller's parameters in and append an
 * @ReturnValue parameter. The scalar and output methods that own their transaction, or use none,
 * close the connection in finally. The reader methods hand the connection over to the returned
 * reader, while the table method and the caller-transaction method leave it open. Static helpers
 * turn strings or database values into numbers or text, falling back to a default the caller
 * gives.
 */
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Data.SqlClient;
using System.Windows.Forms;
namespace AssemblyLoading
{
    internal class DatabaseHelper
    {
        #region PrivateMembers
        /// <summary>
        /// Every command from this instance runs on this one connection, so calls on the same
        /// instance share its open or closed state and any transaction begun on it.
        /// </summary>
        private SqlConnection connection;
        /// <summary>
        /// Shared by all instances; it is read only when an instance is constructed and in
        /// ParseConnectionString, so changing it later does not affect connections that already
        /// exist.
        /// </summary>
        public static string ConnectionString = "";
        public DatabaseHelper()
        {
            // The connection is only created here, not opened; OpenConnection opens it lazily when
            // the first command is built.
            connection = new SqlConnection(ConnectionString);
        }
        /// <summary>
        /// Splits the current static ConnectionString, not this instance's connection, into its
        /// parts and overwrites all four ref arguments; keys missing from the string come back as
        /// empty strings.
        /// </summary>
        public void ParseConnectionString(ref String dataSource, ref String initialCatalog, ref String userId, ref String password)
        {
            // A malformed connection string makes the builder constructor throw before any ref
            // argument is written.
            SqlConnectionStringBuilder SqlBuilder = new SqlConnectionStringBuilder(ConnectionString);
            userId = SqlBuilder.UserID;
            password = SqlBuilder.Password;
            dataSource = SqlBuilder.DataSource;
            initialCatalog = SqlBuilder.InitialCatalog;
        }
        #endregion
        /// <summary>
        /// تبدیل نوع متن به عدد صحیح 
        /// متن - مقدار به هنگام بروز خطا
        /// </summary>
        public static int ParseIntOrDefault(String value, int defaultValue)
        {
            int result;
            // TryParse uses the current culture and returns false for null, empty or out-of-range
            // text, so "42" gives 42 while "abc" or "99999999999" give defaultValue.
            if (!int.TryParse(value, 
                out result))
                return defaultValue;
            return result;
        }
        /// <summary>
        /// تبدیل نوع متن به عدد اعشاری
        /// متن - مقدار به هنگام بروز خطا
        /// </summary>
        public static float ParseFloatOrDefault(String value, float defaultValue)
        {
            float result;
            // Parsing follows the current culture's decimal separator, so "1.5" may fall back to
            // defaultValue where a comma is the separator.
            if (!float.TryParse(value,
                out result))
                return defaultValue;
            return result;
        }
        /// <summary>
        /// تبدیل نوع متن به عدد صحیح
        /// متن - مقدار به هنگام بروز خطا
        /// </summary>
        public static long ToLongOrDefault(object value, long defaultValue)
        {
            long result;
            // A database NULL column value arrives as DBNull.Value, not null, so it is checked
            // first and mapped straight to the default.
            if (System.DBNull.Value.Equals(value))
                return defaultValue;
            // The value is turned to text and reparsed, so a decimal 12.5 becomes "12.5", fails
            // the integer parse and yields defaultValue rather than being truncated; a null value
            // becomes an empty string and also yields the default.
            if (!long.TryParse(System.Convert.ToString(value), out result))
                return defaultValue;
            return result;

        }
        /// <summary>
        /// تبدیل نوع متن به عدد صحیح
        /// متن - مقدار به هنگام بروز خطا
        /// </summary>
        public static int ToIntOrDefault(object value, int defaultValue)
        {
            int result;
            // Same path as ToLongOrDefault but for int, so a long such as 3000000000 overflows the
            // parse and returns defaultValue.
            if (System.DBNull.Value.Equals(value))
                return defaultValue;
            if (!int.TryParse(System.Convert.ToString(value), out result))
                return defaultValue;
            return result;
        }
        /// <summary>
        /// تبدیل نوع مقدار به متن
        /// مقدار - مقدار به هنگام بروز خطا
        /// </summary>
        public static string ToStringOrDefault(object value, string defaultValue)
        {
            // Only DBNull gets the default; a plain null falls through to Convert.ToString, which
            // returns an empty string, not defaultValue.
            if (System.DBNull.Value.Equals(value))
                return defaultValue;
            return System.Convert.ToString(value);
        }
        #region Methods
        /// <summary>
        /// Returns true when the connection is already open or opens now; it returns false only
        /// when the field is null, because a failed Open rethrows instead of returning.
        /// </summary>
        private bool OpenConnection()
        {
            bool isOpen = true;
            if (connection == null)
                isOpen = false;
            else
            {
                // Any state other than Open, including Broken, leads to an Open attempt, so an
                // already open connection is reused without reopening.
                if (!connection.State.Equals(ConnectionState.Open))
                {
                    try
                    {
                        connection.Open();
                    }
                    catch (SqlException sqlEx)
                    {
                        isOpen = false;
                        // The caught exception is rethrown to the caller, so setting isOpen just
                        // before it has no effect on what is returned.
                        throw sqlEx;
                    }
                    catch (Exception ex)
                    {
                        isOpen = false;
                        throw ex;
                    }
                }
            }
            return isOpen;
        }
        #endregion
        #region Movaghat
        /// <summary>
        /// Closing an already closed connection is skipped, so calling this more than once does
        /// nothing after the first call.
        /// </summary>
        public void CloseConnection()
        {
            if (connection != null)
            {
                if (connection.State != ConnectionState.Closed)
                    connection.Close();
            }
        }
        /// <summary>
        /// A size of zero or less builds the parameter without a size, for example an Int
        /// parameter, while 50 would fit an NVarChar(50).
        /// </summary>
        public SqlParameter CreateInParameter(string name,System.Data.SqlDbType dbType,
int size,object value)
        {
            return CreateParameter(name, dbType, size, System.Data.ParameterDirection.Input, value);
        }
        /// <summary>
        /// The value is passed as null, so CreateParameter leaves the parameter's Value unset and
        /// the server fills it when the command runs.
        /// </summary>
        public SqlParameter CreateOutParameter(string name,System.Data.SqlDbType dbType,int size)
        {
            return CreateParameter(name, dbType, size,
            System.Data.ParameterDirection.Output, null);
        }
        public SqlParameter CreateParameter(string name,System.Data.SqlDbType dbType,int size,
    System.Data.ParameterDirection direction,object value)
        {
            SqlParameter parameter;
            // The size overload is used only for a positive size, so fixed-size types can be
            // passed with size 0.
            if (size > 0) parameter = new SqlParameter(name, dbType, size);
            else parameter = new SqlParameter(name, dbType);
            parameter.Direction = direction;
            // Value is assigned for every input or input-output parameter, even null, but an
            // output parameter with a null value is left without one.
            if(direction != System.Data.ParameterDirection.Output || value != null)
            parameter.Value = value;
            return parameter;
        }
        // دستور مورد نظر به صورت متن است
        private SqlCommand CreateTextCommand(string commandText,SqlParameter[] parameters)
        {
            // Opening happens before the command is built, so every method that calls this leaves
            // the connection open unless it closes it later.
            if (!OpenConnection())
                return null;
            SqlCommand command = new SqlCommand(commandText, connection);
            command.CommandType = System.Data.CommandType.Text;
            // A null array means a command with no caller parameters; each SqlParameter object can
            // belong to only one command's collection, so the same array cannot be reused for a
            // second command without new parameter objects.
            if (parameters != null)
            {
                foreach (SqlParameter item in parameters)
                    command.Parameters.Add(item);
            }
            // The return-value parameter is appended after the caller's parameters, so with three
            // caller parameters the output ones sit at indexes 0 to 2 and @ReturnValue is index 3,
            // which is what outputIndex refers to in the output methods.
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ReturnValue", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, string.Empty, System.Data.DataRowVersion.Default, null));
            return command;
        }
        // دستور مورد نظر به صورت استور است
        private SqlCommand CreateProcedureCommand(string procedureName,SqlParameter[] parameters)
        {
            if (!OpenConnection())
                return null;
            SqlCommand command = new SqlCommand(procedureName, connection);
            command.CommandType = System.Data.CommandType.StoredProcedure;
            if (parameters != null)
            {
                foreach (SqlParameter item in parameters)
                    command.Parameters.Add(item);
            }
            // Same layout as the text builder: the caller's parameters first, then @ReturnValue at
            // index parameters.Length, or index 0 when parameters is null.
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ReturnValue", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, string.Empty, System.Data.DataRowVersion.Default, null));
            return command;
        }
        // دستور مورد نظر به صورت استور است
        public void ExecuteProcedureReader(string procedureName,System.Data.SqlClient.SqlParameter[] parameters,out SqlDataReader reader)
        {
            // The out argument must be assigned on every path, so it starts as null before any
            // work that may throw.
            reader = null;
            try
            {
                SqlCommand command = CreateProcedureCommand(procedureName, parameters);
                // With CloseConnection behaviour, closing the returned reader also closes this
                // instance's connection; the method has no finally that closes it, because the
                // reader still needs the open connection.
                reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (SqlException sqlEx)
            {
                // Each catch records the procedure name in a local table under a resource key and
                // then rethrows the same exception object to the caller.
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw ex;
            }
        }
        // دستور مورد نظر به صورت متن است
        public void ExecuteQueryReader(string commandText,SqlParameter[] parameters,out SqlDataReader reader)
        {
            reader = null;
            try
            {
                SqlCommand command = CreateTextCommand(commandText, parameters);
                // The connection stays open until the caller closes the reader, and until then no
                // other command from this instance can use the connection for its own reader.
                reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (SqlException sqlEx)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw ex;
            }
        }        
        // دستور مورد نظر به صورت استور است
        public object ExecuteProcedureScalar(string procedureName,SqlParameter[] parameters)
        {
            // Stays null unless ExecuteScalar succeeds; ExecuteScalar returns the first column of
            // the first row, null when there are no rows, and DBNull.Value for a NULL cell.
            object result = null;
            try
            {
                SqlCommand command = CreateProcedureCommand(procedureName, parameters);
                result = command.ExecuteScalar();
            }
            catch (SqlException sqlEx)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw ex;
            }
            finally
            {
                // Runs after success and after a rethrow, so the connection is closed whichever
                // way the method ends.
                CloseConnection();
            }
            return result;
            
        }
        // دستور مورد نظر به صورت استور است
        public object ExecuteProcedureWithOutput(string procedureName, SqlParameter[] parameters,int outputIndex)
        {
            object result = null;
            try
            {
                SqlCommand command = CreateProcedureCommand(procedureName, parameters);
                // The output values are readable only after the command has finished, which is why
                // ExecuteNonQuery runs before the parameter lookup.
                command.ExecuteNonQuery();
                // outputIndex counts the caller's parameters from zero plus the appended
                // @ReturnValue; an index past the end throws and is rethrown through the general
                // catch.
                result = command.Parameters[outputIndex].Value;
            }
            catch (SqlException sqlEx)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
            return result;

        }
        // دستور مورد نظر به صورت متن است
        public object ExecuteQueryScalar(string commandText,SqlParameter[] parameters)
        {
            object result = null;
            try
            {
                SqlCommand command = CreateTextCommand(commandText, parameters);
                result = command.ExecuteScalar();
            }
            catch (SqlException sqlEx)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
            return result;

        }
        // دستور مورد نظر به صورت متن است
        public object ExecuteQueryWithOutput(string commandText, SqlParameter[] parameters, int outputIndex)
        {
            object result = null;
            try
            {
                SqlCommand command = CreateTextCommand(commandText, parameters);
                command.ExecuteNonQuery();
                // With text commands, an output parameter gets a value only if the SQL text itself
                // assigns it.
                result = command.Parameters[outputIndex].Value;
            }
            catch (SqlException sqlEx)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
            return result;

        }
        // دستور مورد نظر به صورت متن است
        public object ExecuteQueryScalarInTransaction(string commandText,SqlParameter[] parameters)
        {
            // Kept outside the try so both catch blocks can see whether a transaction was actually
            // started before rolling it back.
            SqlTransaction transaction = null;
            object result = null;
            try
            {
                SqlCommand command = CreateTextCommand(commandText, parameters);
                // The transaction is started after the command builder has opened the connection,
                // because BeginTransaction needs an open connection.
                transaction = connection.BeginTransaction();
                // A command on a connection with a pending local transaction must be given that
                // transaction, or executing it throws.
                command.Transaction = transaction;
                result = command.ExecuteScalar();
                // Commit happens only after the scalar has been read, so a failure in
                // ExecuteScalar leaves the work uncommitted for the rollback in the catch.
                transaction.Commit();
            }
            catch (SqlException sqlEx)
            {
                // When the builder itself throws, no transaction exists yet and the rollback is
                // skipped.
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
            return result;

        }
        // دستور مورد نظر به صورت متن است
        public object ExecuteQueryWithOutputInTransaction(string commandText, SqlParameter[] parameters,int outputIndex)
        {
            SqlTransaction transaction = null;
            object result = null;
            try
            {
                SqlCommand command = CreateTextCommand(commandText, parameters);
                transaction = connection.BeginTransaction();
                command.Transaction = transaction;
                command.ExecuteNonQuery();
                // The output value is read before Commit, so a later commit failure rolls back and
                // rethrows, and the caller never gets that value.
                result = command.Parameters[outputIndex].Value;
                transaction.Commit();
            }
            catch (SqlException sqlEx)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
            return result;

        }
        // دستور مورد نظر به صورت استور است
        public object ExecuteProcedureScalarInTransaction(string procedureName,SqlParameter[] parameters)
        {
            // Same sequence as the text-command transaction methods: build and open, begin,
            // attach, execute, commit, and finally close.
            SqlTransaction transaction = null;
            object result = null;
            try
            {
                SqlCommand command = CreateProcedureCommand(procedureName, parameters);
                transaction = connection.BeginTransaction();
                command.Transaction = transaction;
                result = command.ExecuteScalar();
                transaction.Commit();
                             
            }
            catch (SqlException sqlEx)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
            return result;
            
        }
        // دستور مورد نظر به صورت استور است
        public object ExecuteProcedureWithOutputInTransaction(string procedureName, SqlParameter[] parameters, int outputIndex)
        {
            SqlTransaction transaction = null;
            object result = null;
            try
            {
                SqlCommand command = CreateProcedureCommand(procedureName, parameters);
                transaction = connection.BeginTransaction();
                command.Transaction = transaction;
                command.ExecuteNonQuery();
                result = command.Parameters[outputIndex].Value;
                transaction.Commit();

            }
            catch (SqlException sqlEx)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
            return result;

        }
        // دستور مورد نظر به صورت استور است
        public void ExecuteProcedureReaderInTransaction(string procedureName, System.Data.SqlClient.SqlParameter[] parameters, out SqlDataReader reader)
        {
            // Unlike the non-transaction reader method, this one starts a transaction on the
            // connection before handing out the reader.
            SqlTransaction transaction = null;
            reader = null;
            try
            {
                SqlCommand command = CreateProcedureCommand(procedureName, parameters);
                transaction = connection.BeginTransaction();
                command.Transaction = transaction;
                // CloseConnection behaviour ties the connection's lifetime to the reader, so the
                // empty finally leaves the connection open for the caller.
                reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                // The commit runs as soon as ExecuteReader returns, before the caller reads any
                // rows from the reader.
                transaction.Commit();
            }
            catch (SqlException sqlEx)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw ex;
            }
            finally
            {

            }
        }
        // دستور مورد نظر به صورت متن است
        public void ExecuteQueryReaderInTransaction(string commandText, SqlParameter[] parameters, out SqlDataReader reader)
        {
            SqlTransaction transaction = null;
            reader = null;
            try
            {
                SqlCommand command = CreateTextCommand(commandText, parameters);
                transaction = connection.BeginTransaction();
                command.Transaction = transaction;
                // As in the procedure version, the reader keeps the connection open and the
                // transaction is committed before any rows are read.
                reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                transaction.Commit();
            }
            catch (SqlException sqlEx)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                if (transaction != null)
                    transaction.Rollback();
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(51), commandText);
                throw ex;
            }
            finally
            {

            }
        }        
        // دستور مورد نظر به صورت استور است
        public DataTable ExecuteQueryTable(string procedureName,SqlParameter[] parameters)
        {
            // A table is created up front so that a command returning no rows still yields an
            // empty DataTable rather than null.
            DataTable table = new DataTable();
            try
            {
                // The command type is StoredProcedure, so procedureName must name a stored
                // procedure; SQL text would not run here.
                SqlCommand command = CreateProcedureCommand(procedureName, parameters);
                SqlDataAdapter adapter = new SqlDataAdapter(command);
                // Fill leaves an already open connection open, and the builder opened it, so the
                // connection stays open after this method returns; nothing here closes it.
                adapter.Fill(table);
            }
            catch (SqlException sqlEx)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                // The table is set to null before the rethrow, but the caller gets the exception,
                // not a return value.
                table = null;
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                table = null;
                throw ex;
            }
            finally
            {
               
            }
            return table;
        }
        // دستور مورد نظر به صورت استور است
        public object ExecuteQueryWithOutputOnTransaction(string procedureName, System.Data.SqlClient.SqlParameter[] parameters, int outputIndex, SqlTransaction transaction)
        {
            // Runs a stored procedure inside a transaction the caller owns; it neither commits,
            // rolls back nor closes, so all three are left to the caller.
            object result = null;
            try
            {
                SqlCommand command = CreateProcedureCommand(procedureName, parameters);
                // The transaction must belong to this instance's connection, which OpenTransaction
                // on the same instance ensures; one from another connection makes execution throw.
                command.Transaction = transaction;
                command.ExecuteNonQuery();
                // Indexing follows the procedure builder's layout, so the appended @ReturnValue
                // sits at index parameters.Length.
                result = command.Parameters[outputIndex].Value;
            }
            catch (SqlException sqlEx)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Hashtable errorData = new Hashtable();
                errorData.Add(StringResources.ReadString(24), procedureName);
                throw ex;
            }
            finally
            {
            }
            return result;

        }
        /// <summary>
        /// Opens the connection if needed and starts a transaction on it, for use with
        /// ExecuteQueryWithOutputOnTransaction; the caller must commit or roll back and then call
        /// CloseConnection.
        /// </summary>
        public SqlTransaction OpenTransaction()
        {
            // This returns null only when the connection field is null; an Open failure is
            // rethrown from OpenConnection.
            if (!OpenConnection())
                return null;
            // Only one local transaction can be pending on a connection at a time, so calling this
            // again before committing or rolling back throws.
            return connection.BeginTransaction();
        }
        #endregion
    }
}
