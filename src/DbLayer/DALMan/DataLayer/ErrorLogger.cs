/*
 * Records an exception's type name and message in the database through a stored procedure, all
 * during construction. The constructor swallows any failure, so creating a logger inside a catch
 * block never throws a second exception. Dispose releases the command and connection, which is why
 * callers wrap it in an empty using block.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DataLayer
{
    public class ErrorLogger : IDisposable
    {
        #region Main Vars

        private SqlConnection _Connection;

        internal SqlConnection Connection
        {
            get { return _Connection; }
            set { _Connection = value; }
        }

        private SqlCommand _Command;

        internal SqlCommand Command
        {
            get { return _Command; }
            set { _Command = value; }
        }

        private string _ConnectionString = string.Empty;

        internal string ConnectionString
        {
            get { return _ConnectionString; }
            set { _ConnectionString = value; }
        }

        /// <summary>
        /// This starts as a placeholder exception; the constructor replaces it before LogError
        /// reads it.
        /// </summary>
        private Exception _CaughtException = new Exception();

        internal Exception CaughtException
        {
            get { return _CaughtException; }
            set { _CaughtException = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Any failure, such as a bad connection string, an unreachable server or a missing
        /// procedure, is discarded here.
        /// </summary>
        public ErrorLogger(Exception ex, string connectionString)
        {
            try
            {
                ConnectionString = connectionString;
                CaughtException = ex;
                LogError();
            }
            catch (Exception) { }
        }

        #endregion


        #region Connection Operations

        private void CreateDbConnection()
        {
            try
            {
                Connection = new SqlConnection(ConnectionString);
                if (Connection.State != ConnectionState.Open)
                {
                    Connection.Open();
                    Connection.Close();
                }

                Command = new SqlCommand();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        #endregion

        #region Command Operations

        /// <summary>
        /// The connection and command must exist before parameters are added. Values are then set
        /// by position, matching the order CreateCommandParameters adds them: 0 is the type name
        /// and 1 is the message.
        /// </summary>
        private void LogError()
        {
            CreateDbConnection();
            CreateCommandParameters();
            Command.CommandText = "MIM_AddLoggedException";
            Command.CommandType = CommandType.StoredProcedure;
            Command.Connection = Connection;

            // Gives the full type name, for example System.InvalidOperationException; type names
            // or messages longer than 250 characters are cut to that size.
            Command.Parameters[0].Value = CaughtException.GetType().ToString();
            Command.Parameters[1].Value = CaughtException.Message;

            Connection.Open();
            Command.ExecuteNonQuery();
            Connection.Close();
        }

        private void CreateCommandParameters()
        {
            //add the parameters whenever you need with this function

            Command.Parameters.Add("@CaughtExceptionType", SqlDbType.VarChar, 250);
            Command.Parameters.Add("@CaughtExceptionMessage", SqlDbType.VarChar, 250);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The null checks cover a logger whose setup failed before the command or connection was
        /// created. A connection left open by a failed ExecuteNonQuery is closed here.
        /// </summary>
        public void Dispose()
        {
            if (Command != null)
            {
                Command.Dispose();
            }
            if (Connection != null)
            {
                if (Connection.State != ConnectionState.Closed)
                {
                    Connection.Close();
                }
                Connection.Dispose();
            }
        }
        #endregion

    }
}
