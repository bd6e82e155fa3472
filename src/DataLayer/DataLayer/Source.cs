/*
 * Reads blog entries, tags and archive data from SQL Server stored procedures and writes new
 * entries, tags and tag links. BlogDL keeps one connection, command and adapter for the life of
 * the instance, and every method reuses them. Each method first resets the shared command: it sets
 * the procedure name and type, attaches the connection and clears old parameters. Read methods
 * then fill a DataTable through the adapter. Write methods open the connection and execute the
 * command directly. Failures in AddNewBlog and AddNewTags are logged through ErrorLogger and
 * rethrown, and AssignTagToEntry logs and returns false. Read failures are rethrown without
 * logging.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace DataLayer
{
    /// <summary>
    /// Because every method rewrites the same Command, two calls running at the same time on one
    /// instance would overwrite each other's procedure name and parameters.
    /// </summary>
    public class BlogDL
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

        private SqlDataAdapter _DataAdapter;

        internal SqlDataAdapter DataAdapter
        {
            get { return _DataAdapter; }
            set { _DataAdapter = value; }
        }

        private DataTable _Results;

        internal DataTable Results
        {
            get { return _Results; }
            set { _Results = value; }
        }

        #endregion

        #region Misc Operations

        /// <summary>
        /// The constructor replaces this value with its argument before anything uses it. The write
        /// methods pass it to ErrorLogger, so errors are logged to the same database.
        /// </summary>
        private string ConnString = "Data Source=dbserver.example\\SQLEXPRESS;Initial Catalog=BlogSite;Integrated Security=True";

        /// <summary>
        /// Opens and then closes the new connection once, so a bad connection string or an
        /// unreachable server fails during construction rather than on the first query; the
        /// connection is left closed.
        /// </summary>
        private void CreateDbConnection()
        {
            try
            {
                Connection = new SqlConnection(ConnString);
                // A newly built SqlConnection starts Closed, so this open/close check runs on
                // every call.
                if (Connection.State != ConnectionState.Open)
                {
                    Connection.Open();
                    Connection.Close();
                }

                // The constructor replaces Command and DataAdapter right after this method
                // returns.
                Results = new DataTable();
                DataAdapter = new SqlDataAdapter();
                Command = new SqlCommand();



            }
            catch (Exception e)
            {
                throw e;
            }
        }

        #endregion

        #region Constructor

        public BlogDL(string DbConnection)
        {
            ConnString = DbConnection;
            CreateDbConnection();
            // Binds the adapter to the shared command; each read method still assigns
            // SelectCommand again before calling Fill.
            Command = new SqlCommand();
            DataAdapter = new SqlDataAdapter(Command);
        }

        #endregion

        #region Read Operations

        /// <summary>
        /// Fills a new typed entry table from a parameterless procedure. SqlDataAdapter.Fill opens
        /// the closed connection itself and closes it again, so no explicit Open is needed.
        /// </summary>
        public DsBlog.tblBlogEntryDataTable GetLatest5Entries()
        {
            try
            {
                Command.CommandText = "MIM_GetLatest5BlogEntries";
                Command.CommandType = CommandType.StoredProcedure;
                Command.Connection = Connection;
                // Clearing is needed because the shared command may still hold parameters from the
                // previous call, and they would otherwise be sent to this procedure.
                Command.Parameters.Clear();
                DsBlog.tblBlogEntryDataTable ResultSet = new DsBlog.tblBlogEntryDataTable();
                DataAdapter.SelectCommand = Command;
                DataAdapter.Fill(ResultSet);

                return ResultSet;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Returns an untyped table whose columns are whatever the procedure returns. Results is
        /// replaced on each call, so a table returned by an earlier call is not refilled.
        /// </summary>
        public DataTable GetLatest5EntriesForFeed()
        {
            try
            {
                Command.CommandText = "MIM_GetLatest5BlogEntriesForFeed";
                Command.CommandType = CommandType.StoredProcedure;
                Command.Connection = Connection;
                Command.Parameters.Clear();
                DataAdapter.SelectCommand = Command;
                Results = new DataTable();
                DataAdapter.Fill(Results);

                return Results;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public DsBlog.tblBlogEntryDataTable GetSingleEntry(int singleEntryID)
        {
            try
            {
                Command.CommandText = "MIM_GetSingleEntry";
                Command.CommandType = CommandType.StoredProcedure;
                Command.Connection = Connection;
                Command.Parameters.Clear();
                // The name and SQL type must match the procedure's parameter declaration.
                Command.Parameters.Add("@SingleEntryID", SqlDbType.Int);
                Command.Parameters["@SingleEntryID"].Value = singleEntryID;
                DsBlog.tblBlogEntryDataTable ResultSet = new DsBlog.tblBlogEntryDataTable();
                DataAdapter.SelectCommand = Command;
                DataAdapter.Fill(ResultSet);

                return ResultSet;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Tags longer than the declared size of 50 are cut to 50 characters when the parameter is
        /// sent.
        /// </summary>
        public DsBlog.tblBlogEntryDataTable EntriesByTag(string entriesTag)
        {
            try
            {
                Command.CommandText = "MIM_EntriesByTag";
                Command.CommandType = CommandType.StoredProcedure;
                Command.Connection = Connection;
                Command.Parameters.Clear();
                Command.Parameters.Add("@Tag", SqlDbType.VarChar, 50);
                Command.Parameters["@Tag"].Value = entriesTag;
                DsBlog.tblBlogEntryDataTable ResultSet = new DsBlog.tblBlogEntryDataTable();
                DataAdapter.SelectCommand = Command;
                DataAdapter.Fill(ResultSet);

                return ResultSet;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Like the feed query, this method builds a new untyped Results table on each call.
        /// </summary>
        public DataTable GetArchiveList()
        {
            try
            {
                Command.CommandText = "MIM_GetArchiveList";
                Command.CommandType = CommandType.StoredProcedure;
                Command.Connection = Connection;
                Command.Parameters.Clear();
                DataAdapter.SelectCommand = Command;
                Results = new DataTable();
                DataAdapter.Fill(Results);

                return Results;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public DataTable GetTop60Tags()
        {
            try
            {
                Command.CommandText = "MIM_GetTop60Tags";
                Command.CommandType = CommandType.StoredProcedure;
                Command.Connection = Connection;
                Command.Parameters.Clear();
                DataAdapter.SelectCommand = Command;
                Results = new DataTable();
                DataAdapter.Fill(Results);

                return Results;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Both dates are passed unchanged; how the range bounds are applied is left to the
        /// procedure.
        /// </summary>
        public DsBlog.tblBlogEntryDataTable EntriesByDate(DateTime startDate, DateTime endDate)
        {
            try
            {
                Command.CommandText = "MIM_EntriesByDate";
                Command.CommandType = CommandType.StoredProcedure;
                Command.Connection = Connection;
                Command.Parameters.Clear();
                Command.Parameters.Add("@StartDate", SqlDbType.DateTime);
                Command.Parameters.Add("@EndDate", SqlDbType.DateTime);
                Command.Parameters["@StartDate"].Value = startDate;
                Command.Parameters["@EndDate"].Value = endDate;
                DsBlog.tblBlogEntryDataTable ResultSet = new DsBlog.tblBlogEntryDataTable();
                DataAdapter.SelectCommand = Command;
                DataAdapter.Fill(ResultSet);
                return ResultSet;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion

        #region Write Operations
        /// <summary>
        /// Returns the id that the procedure yields as its scalar result, or -1 when that id is
        /// zero or negative. For example, a scalar of 42 returns 42 and a scalar of 0 returns -1.
        /// The (int) cast throws if no row or a non-int value comes back, and that exception is
        /// logged and rethrown.
        /// </summary>
        public int AddNewBlog(string blogEntryData, string blogEntryTitle, string blogEntrySubTitle)
        {
            int blogID;

            try
            {
                Command.CommandText = "MIM_AddBlogEntry";
                Command.CommandType = CommandType.StoredProcedure;
                Command.Connection = Connection;
                Command.Parameters.Clear();
                // The sizes 8000 and 250 set how many characters of the body, title and subtitle
                // are sent; longer text is cut to these lengths.
                Command.Parameters.Add("@BlogEntryData", SqlDbType.VarChar, 8000);
                Command.Parameters.Add("@BlogEntryTitle", SqlDbType.VarChar, 250);
                Command.Parameters.Add("@BlogEntrySubTitle", SqlDbType.VarChar, 250);
                Command.Parameters["@BlogEntryData"].Value = blogEntryData;
                Command.Parameters["@BlogEntryTitle"].Value = blogEntryTitle;
                Command.Parameters["@BlogEntrySubTitle"].Value = blogEntrySubTitle;

                // ExecuteScalar, unlike Fill, needs an already open connection, so it is opened
                // here and closed after the insert.
                if (Connection.State != ConnectionState.Open)
                {
                    Connection.Open();
                }

                blogID = (int)Command.ExecuteScalar();

                Connection.Close();

                if (blogID > 0)
                {
                    return blogID;
                }
                else
                {
                    return -1;
                }

            }
            catch (Exception e)
            {
                // The logger does all its work in its constructor, and the empty using block only
                // disposes its command and connection. Logging failures are swallowed inside the
                // logger, so the exception rethrown here is still the original one.
                using (new ErrorLogger(e, ConnString)) { }
                throw e;
            }
        }

        /// <summary>
        /// Calls MIM_AddTag once per tag and collects the returned ids in input order, so tags
        /// {"a","b"} give two ids at matching positions. An empty array runs no calls and returns
        /// an empty array. A null array throws inside the try, so it is logged and rethrown.
        /// </summary>
        public int[] AddNewTags(string[] tags)
        {
            List<int> TagIDs = new List<int>();
            try
            {

                Command.CommandText = "MIM_AddTag";
                Command.CommandType = CommandType.StoredProcedure;
                Command.Connection = Connection;
                Command.Parameters.Clear();
                // The parameter is added once; only its value changes on each pass of the loop.
                Command.Parameters.Add("@Tag", SqlDbType.VarChar, 50);
                for (int i = 0; i < tags.Length; i++)
                {
                    Command.Parameters["@Tag"].Value = tags[i];
                    // The connection is opened on the first pass and stays open for the rest of
                    // the loop.
                    if (Connection.State != ConnectionState.Open)
                    {
                        Connection.Open();
                    }
                    TagIDs.Add((int)Command.ExecuteScalar());
                    
                }

                Connection.Close();

                return TagIDs.ToArray();

            }
            catch (Exception e)
            {
                using (new ErrorLogger(e, ConnString)) { }
                throw e;
            }
        }
        public bool AssignTagToEntry(int EntryID, int[] TagIDs)
        {
            try
            {
                Command.CommandText = "MIM_AssignTagToEntry";
                Command.CommandType = CommandType.StoredProcedure;
                Command.Connection = Connection;
                Command.Parameters.Clear();
                Command.Parameters.Add("@TagID", SqlDbType.Int);
                Command.Parameters.Add("@EntryID", SqlDbType.Int);

                Command.Parameters["@EntryID"].Value = EntryID;

                for (int i = 0; i < TagIDs.Length; i++)
                {
                    Command.Parameters["@TagID"].Value = TagIDs[i];
                    if (Connection.State != ConnectionState.Open)
                    {
                        Connection.Open();
                    }
                    Command.ExecuteNonQuery();
                }

                Connection.Close();

                return true;

            }
            catch (Exception e)
            {
                using (new ErrorLogger(e, ConnString)) { }

                return false;
            }
        }

        /// <summary>
        /// this function is meant to do nothing, its just here to test the business logic layer
        /// </summary>
        public bool ConfirmArticleExistenceByID(int ArticleID)
        {
            return true;
        }
        #endregion
    }
}
