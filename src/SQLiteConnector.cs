/*
 * Runs SQL written for SQL Server against SQLite by first removing or rewriting SQL
 * Server-specific text with plain string replacement. One SQLiteConnection is kept for the
 * object's lifetime and is opened and closed around each call, so an error reaches the catch
 * blocks with the connection still open. GetFromSQLiteDB returns a one-table DataSet or null, and
 * addUpdateSQLiteDB runs its statement in a transaction and returns a DataLayer.QueryResult code.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace DataLayer
{
    public class SQLiteConnector
    {
        /// <summary>
        /// Shared by both methods, which each open it at the start and close it at the end.
        /// </summary>
        private SQLiteConnection objConnectionSQLite;

        public SQLiteConnector(string conn)
        {
            // Only the connection string is set here; the connection is opened later, inside each
            // method.
            objConnectionSQLite = new SQLiteConnection();

            objConnectionSQLite.ConnectionString = conn;
        }

        public DataSet GetFromSQLiteDB(string sql)
        {
            SQLiteCommand mycommand;
            SQLiteDataReader myreader = null;
            DataTable dataTab = new DataTable();
            try
            {
                // The replacements match exact, case-sensitive text, so other spellings reach
                // SQLite unchanged.
                sql = sql.Replace("SET DATEFORMAT ymd ", "");
                sql = sql.Replace("SET DATEFORMAT ymd", "");
                sql = sql.Replace("\r\n", " ");
                // Boolean literals become '1' and '0', matching integers stored for booleans.
                sql = sql.Replace("'True'", "'1'");
                sql = sql.Replace("'False'", "'0'");
                sql = sql.Replace("SELECT @@IDENTITY", "");
                // The call and its trailing comma are removed together, so the list entry
                // disappears, not just the function name.
                sql = sql.Replace("getDate(),", "");

                // Removing TOP gives all matching rows; callers that read only row 0 still get the
                // first row.
                sql = sql.Replace("TOP 1", "");
                sql = sql.Replace("Top(1)", "");

                // Opening a connection that is already open throws, so each call relies on the one
                // before it having closed it.
                objConnectionSQLite.Open();
                mycommand = new SQLiteCommand(sql, objConnectionSQLite);
                myreader = mycommand.ExecuteReader();

                //Transforma num DataTable
                dataTab.Load(myreader);
                // The reader is closed before the connection, and only after Load has read every
                // row.
                myreader.Close();
                objConnectionSQLite.Close();

                DataSet ds = new DataSet();
                ds.Tables.Add(dataTab);
                return ds;
            }
            catch (Exception)
            {
                try
                {
                    // myreader is still null when the failure came before ExecuteReader; the empty
                    // catch absorbs the exception that follows.
                    myreader.Close();
                }
                catch
                {
                }
                objConnectionSQLite.Close();
                // Null is returned for every failure, and no error is logged.
                return null;
            }
        }

        public int addUpdateSQLiteDB(string sql)
        {
            SQLiteCommand mycommand = null;
            SQLiteTransaction myTransaction= null;
            try
            {
                // Drops everything from " SELECT @@IDENTITY AS " on, e.g. "INSERT ...; SELECT
                // @@IDENTITY AS id" becomes "INSERT ...;", so no key is returned.
                sql = sql.Split(new[] { " SELECT @@IDENTITY AS " }, StringSplitOptions.None)[0];
                sql = sql.Replace("SET DATEFORMAT ymd ", "");
                sql = sql.Replace("SELECT @@IDENTITY", "");
                sql = sql.Replace("set dateformat dmy", "");

                objConnectionSQLite.Open();
                // Every statement in the batch commits together or is rolled back together.
                myTransaction = objConnectionSQLite.BeginTransaction();
                mycommand = new SQLiteCommand(sql, objConnectionSQLite, myTransaction);
                mycommand.ExecuteNonQuery();
                myTransaction.Commit();
                objConnectionSQLite.Close();
            }
            catch (Exception)
            {
                if (myTransaction != null)
                    myTransaction.Rollback();
                objConnectionSQLite.Close();
                // Only ERROR is returned, so the caller gets no row count and no error details.
                return (int)DataLayer.QueryResult.ERROR;
            }
            return (int)DataLayer.QueryResult.SUCCESS;

        }
    }
}
