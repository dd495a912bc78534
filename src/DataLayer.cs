/*
 * Sends every query to one of three backends, a web service proxy, a SQLiteConnector or SQL Server
 * through SqlHelper, picked once by two flags that the constructor sets. The public SelectQuery,
 * InsertQuery, DeleteQuery and UpateQuery methods check the web service flag first, then the
 * SQLite flag, and otherwise fall back to the Perform* methods, each of which opens a new
 * SqlConnection from the shared _sqlConnection string. The backend fields must be set before
 * CheckDatabaseVersion runs at the end of the constructor. That check either builds a missing
 * database from the script files in a Dados folder or runs update.sql when the application version
 * is newer than the one stored in DBVersion. OnMaster swaps _sqlConnection for the length of one
 * call, and employee or visitor pictures can be written to disk or to a SQL Server table.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.ApplicationBlocks.Data;

namespace DataLayer
{
    /// <summary>
    /// Most methods return QueryResult codes, catch their own exceptions and log them rather than
    /// throw.
    /// </summary>
    public class DataLayer
    {
        /// <summary>
        /// Codes returned as int by the query methods; RunScripts also returns -2, a value outside
        /// this enum, when a script cannot be read.
        /// </summary>
        public enum QueryResult
        {
            SUCCESS = 0,
            ERROR = -1
        }

        /// <summary>
        /// The Perform* methods check this for null because the parameterless constructor leaves it
        /// null when the connection string lookup throws.
        /// </summary>
        private Logger.Logger _log;
        /// <summary>
        /// Read by GetDatabaseName and by every SQL Server call; OnMaster points it at master for a
        /// while and then puts it back.
        /// </summary>
        private string _sqlConnection;
        /// <summary>
        /// Set only in web service mode; in the other modes it stays null.
        /// </summary>
        private wsAccess.AccessDataService _wsAccess;
        /// <summary>
        /// Each dispatcher tests this before the SQLite flag, so it decides first.
        /// </summary>
        private bool _accessDoneByWS;
        private bool _accessDoneSQLite;
        /// <summary>
        /// Set only in SQLite mode; the web service and SQL Server paths never touch it.
        /// </summary>
        SQLiteConnector sqliteConnector;

        /// <summary>
        /// The web service flag wins over the SQLite flag; with neither, the string is used as a
        /// SQL Server connection string. The string is kept in every mode, as the version check
        /// reads the database name from it.
        /// </summary>
        public DataLayer(string sqlConnection, bool accessByWebService, string wsIp, bool UseSQLLite)
        {
            // In SQLite mode the same string also becomes the SQLite connection string.
            _sqlConnection = sqlConnection;
            if (accessByWebService)
            {
                _accessDoneByWS = true;
                _accessDoneSQLite = false;/*if we call a WebService, visit SQLite false*/
                _wsAccess = new wsAccess.AccessDataService();
                // The proxy's default URL from the settings is replaced by the address passed in.
                _wsAccess.Url = wsIp;
            }
            else
            {
                //No Webservice chosen and need to Access SQLLite
                if (UseSQLLite == true)
                {
                    // Creates connection to SQLite database
                    sqliteConnector = new SQLiteConnector(sqlConnection);
                    _accessDoneSQLite = true;
                    _accessDoneByWS = false;
                }
                else
                {
                    _accessDoneByWS = false;
                    _accessDoneSQLite = false;
                }
            }
            // Must be created before the next call, because CheckDatabaseVersion logs through it.
            _log = new Logger.Logger();
            // Each construction may create the database or run update.sql before the constructor
            // returns.
            CheckDatabaseVersion();
        }

        /// <summary>
        /// Depends on key order in the connection string: it takes the second ';'-separated pair
        /// and returns the text after its '='.
        /// </summary>
        public string GetDatabaseName()
        {
            // Example: "Data Source=srv;Initial Catalog=Shop" gives "Shop"; a string with fewer
            // than two pairs, or a second pair with no '=', throws IndexOutOfRangeException.
            return _sqlConnection.Split(';')[1].Split('=')[1];
        }

        public bool CheckDatabaseExists()
        {
            // Queries sys.databases, which exists only on SQL Server; on SQLite the select fails,
            // returns null and the database counts as missing. On SQL Server it is read from
            // master, as the database itself may not exist yet.
            string databaseName = GetDatabaseName();
            // The name goes between single quotes inside the query text.
            DataTable dt = OnMaster(() => SelectQuery(string.Format("SELECT database_id FROM sys.databases WHERE Name = '{0}'; ", databaseName)));
            if (dt != null && dt.Rows.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Runs the call on master when on SQL Server, then goes back to the connection string's
        /// database.
        /// </summary>
        private T OnMaster<T>(Func<T> call)
        {
            // The saved value is restored in the finally block, so the field is put back even if
            // the call throws.
            string sqlConnection = _sqlConnection;
            if (!_accessDoneByWS && !_accessDoneSQLite)
                _sqlConnection = new SqlConnectionStringBuilder(sqlConnection) { InitialCatalog = "master" }.ConnectionString;
            try
            {
                // For as long as the call runs, any other use of this instance also connects to
                // master.
                return call();
            }
            finally
            {
                _sqlConnection = sqlConnection;
            }
        }

        /// <summary>
        /// Reads the first column of the first DBVersion row.
        /// </summary>
        public string GetDatabaseVersion()
        {
            DataTable dt = SelectQuery("SELECT * FROM DBVersion");
            if (dt != null && dt.Rows.Count > 0)
                return dt.Rows[0][0].ToString();
            // An empty table or a failed select gives "", and CheckDatabaseVersion treats "" as a
            // reason to update.
            return "";
        }

        /// <summary>
        /// Option 0 is sql.sql, 1 is data.sql, 2 is the language data file and 3 is update.sql; any
        /// other value leaves file null, so file.FullName throws inside the try and the method
        /// returns -2.
        /// </summary>
        public int RunScripts(int option)
        {
            string path = "./";

            if (ConfigurationManager.AppSettings["pathToExe"] != null && ConfigurationManager.AppSettings["pathToExe"] != "")
            {
                // Uses the folder that holds the configured executable, e.g. "C:\App\app.exe"
                // gives "C:\App"; a value with no backslash makes Substring throw here, outside
                // the try blocks below.
                path = ConfigurationManager.AppSettings["pathToExe"].Substring(0, ConfigurationManager.AppSettings["pathToExe"].LastIndexOf("\\"));
            }


            FileInfo file = null;
            string strScript = string.Empty;
            if (option == 0)
            {
                file = new FileInfo(path + "\\Dados\\sql.sql");
            }
            else
            if (option == 1)
            {
                file = new FileInfo(path + "\\Dados\\data.sql");
            }
            else
            if (option == 2)
            {
                file = new FileInfo(path + "\\Dados\\PT_data.sql");
                if (ConfigurationManager.AppSettings["language"] != null && ConfigurationManager.AppSettings["language"] != "")
                {
                    // Example: a language setting of "EN" picks Dados\EN_data.sql.
                    file = new FileInfo(string.Format(path + "\\Dados\\{0}_data.sql", ConfigurationManager.AppSettings["language"]));
                }
                else
                {
                    // With no language setting, the PT file is used.
                    file = new FileInfo(path + "\\Dados\\PT_data.sql");
                }
            }
            else
            if (option == 3)
            {
                file = new FileInfo(path + "\\Dados\\update.sql");
            }

            try
            {
                // Scripts are decoded as Windows code page 1252, not as UTF-8.
                using (StreamReader reader = new StreamReader(file.FullName, System.Text.Encoding.GetEncoding(1252)))
                {
                    strScript = reader.ReadToEnd();
                }
                // A DB_NAME placeholder becomes the configured database name. Otherwise a leading
                // USE line is dropped up to the first "IF", so the script runs on the database in
                // the connection string; without an "IF", only the USE line is dropped.
                if (strScript.Contains("DB_NAME"))
                {
                    strScript = strScript.Replace("DB_NAME", GetDatabaseName());
                }
                else if (strScript.StartsWith("USE "))
                {
                    // Example: "USE Shop\r\nIF NOT EXISTS ..." is cut to start at "IF"; a script
                    // with no "IF" loses only the text up to and including the first newline.
                    strScript = strScript.Remove(0, strScript.Contains("IF") ? strScript.IndexOf("IF") : strScript.IndexOf('\n') + 1);
                }
            }
            catch (Exception e)
            {
                // Returning -2 lets a caller tell a script that could not be read apart from one
                // that failed to run (-1).
                _log.Log.Error("Cannot load Update Script!! ", e);
                return -2;
            }

            try
            {
                // The whole script is sent as one batch through InsertQuery, so it goes to
                // whichever backend is active.
                if (InsertQuery(strScript) == (int)QueryResult.ERROR)
                    return (int)QueryResult.ERROR;
            }
            catch (Exception e)
            {
                _log.Log.Error("Error Updating DataBase!", e);
                return (int)QueryResult.ERROR;
            }

            return (int)QueryResult.SUCCESS;
        }

        public void CheckDatabaseVersion()
        {

            // Every exception is caught and logged at the end, so this check never makes the
            // constructor throw.
            try
            {
                _log.Log.Debug("CheckDatabaseVersion ");

                bool databaseExists = CheckDatabaseExists();
                _log.Log.Debug("databaseExists: " + databaseExists);
                // "-1" marks an unknown application version and skips the numeric comparison
                // below.
                string currentVersion = "-1";

                if (ConfigurationManager.AppSettings["pathToExe"] != null && ConfigurationManager.AppSettings["pathToExe"] != "")
                {
                    // Takes the product version of the file named by pathToExe; without that
                    // setting, the entry assembly's version is used.
                    System.Diagnostics.FileVersionInfo file = System.Diagnostics.FileVersionInfo.GetVersionInfo(ConfigurationManager.AppSettings["pathToExe"]);
                    currentVersion = file.ProductVersion;
                }
                else
                {
                    currentVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                }

                _log.Log.Debug("currentVersion: " + currentVersion);
                if (databaseExists)
                {
                    string databaseVersion = GetDatabaseVersion();
                    _log.Log.Debug("databaseVersion: " + databaseVersion);

                    bool needToUpdate = false;

                    // The literal "VERSION_NUMBER" is handled the same way as an empty version:
                    // the update always runs.
                    if (databaseVersion == "VERSION_NUMBER" || databaseVersion == "")
                    {
                        needToUpdate = true;
                    }
                    else
                    {
                        if (currentVersion != "-1")
                        {
                            try
                            {
                                string[] currentVersionSplit = currentVersion.Split('.');
                                long currentVersionLong = int.Parse(currentVersionSplit[0]) * 10000000 + int.Parse(currentVersionSplit[1]) * 10000 + int.Parse(currentVersionSplit[2]);
                                string[] databaseVersionSplit = databaseVersion.Split('.');
                                long databaseVersionLong = int.Parse(databaseVersionSplit[0]) * 10000000 + int.Parse(databaseVersionSplit[1]) * 10000 + int.Parse(databaseVersionSplit[2]);

                                // The update runs only when the application is strictly newer; an
                                // equal or higher database version leaves needToUpdate false.
                                if (currentVersionLong > databaseVersionLong)
                                {
                                    needToUpdate = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A version with fewer than three parts, or a non-numeric part,
                                // ends up here, and needToUpdate stays false.
                                _log.Log.Error(ex.Message, ex);
                            }
                        }
                    }
                    if (needToUpdate)
                    {
                        _log.Log.Debug("needToUpdate");
                        // The version is written only after update.sql succeeds, so a failed
                        // update is tried again on the next construction.
                        if (RunScripts(3) == (int)QueryResult.SUCCESS)
                        {
                            _log.Log.Debug("success run update script");
                            // The UPDATE has no WHERE clause and sets every DBVersion row.
                            UpateQuery(string.Format("UPDATE DBVersion SET version = '{0}' ", currentVersion));
                        }
                    }
                }
                else
                {
                    // Each step runs only after the one before succeeded, and the version is
                    // stamped only when all four pass. On SQL Server the database is created from
                    // master, as a connection to the missing database fails.
                    string databaseName = GetDatabaseName();
                    // The IF NOT EXISTS guard makes the create a no-op when the database exists.
                    // Under SQLite this statement cannot run, so the connector returns ERROR and
                    // no script follows.
                    if (OnMaster(() => InsertQuery(string.Format("IF NOT EXISTS(SELECT * FROM sys.databases WHERE name = '{0}') CREATE DATABASE {0}; ", databaseName))) >= (int)QueryResult.SUCCESS)
                    {
                        _log.Log.Debug("success CreateDatabase");
                        // Both -1 and -2 are below SUCCESS, so either failure stops the chain at
                        // this step.
                        if (RunScripts(0) >= (int)QueryResult.SUCCESS)
                        {
                            _log.Log.Debug("success create tables");
                            if (RunScripts(1) >= (int)QueryResult.SUCCESS)
                            {
                                _log.Log.Debug("success insert data");
                                if (RunScripts(2) >= (int)QueryResult.SUCCESS)
                                {
                                    _log.Log.Debug("success insert country data");
                                    UpateQuery(string.Format("UPDATE DBVersion SET version = '{0}' ", currentVersion));
                                }
                            }
                        }

                    }
                }

            }
            catch (Exception exc)
            {
                _log.Log.Error("", exc);
            }
        }

        /// <summary>
        /// True only for an instance built with SQLite chosen and the web service not chosen.
        /// </summary>
        public bool SQLite
        {
            get
            {
                return _accessDoneSQLite;
            }
        }

        /// <summary>
        /// Constructs a DataLayer object using the configured SQL Server connection string
        /// </summary>
        public DataLayer()
        {
            // Both flags stay false and no version check runs, so every call from this instance
            // goes to SQL Server with the configured string.
            try
            {
                // A missing "MyDbConnSQLServer" entry throws here, before _log is assigned.
                _sqlConnection = ConfigurationManager.ConnectionStrings["MyDbConnSQLServer"].ToString();
                _log = new Logger.Logger();
            }
            catch (Exception e)
            {
                // _log is still null when the connection string lookup threw, so that failure is
                // not logged.
                if (_log != null)
                    _log.Log.Fatal("Error constructing empty DataLayer!!!", e);
            }
        }

        /// <summary>
        /// This method will save the provided picture of an employee in the server
        /// </summary>
        /// <param name="picture">Image of the user</param>
        /// <param name="strFileName">Full name of the image</param>
        /// <param name="picturesLocation">Path to where the image will be saved</param>
        public int SaveEmployeePicture(byte[] picture, string strFileName, string picturesLocation)
        {
            try
            {
                // SQLite mode also saves to the local file system, the same as SQL Server mode.
                if (_accessDoneByWS == true)
                    return _wsAccess.SaveEmployeePicture(picture, strFileName, picturesLocation);
                else
                    return SaveEmployeePictureLocal(picture, strFileName, picturesLocation);



            }
            catch (Exception ex)
            {
                // Failures such as image bytes that cannot be decoded, or file system errors, end
                // up here as ERROR.
                if (_log != null)
                    _log.Log.Error("saveEmployeePicture !", ex);
                return (int)QueryResult.ERROR;
            }
        }

        /// <summary>
        /// Returns a resulting table associated to the provided select query given in string format
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public DataTable SelectQuery(string query)
        {
            DataSet complete;
            // The result is always a DataSet, whichever backend answers.
            if (_accessDoneByWS == true)
            {
                complete = _wsAccess.SelectQuery(query);
            }
            else if (_accessDoneSQLite)
            {
                complete = sqliteConnector.GetFromSQLiteDB(query);
            }
            else
            {
                complete = PerformSelectQuery(query);
            }
            if (complete == null)
                return null;
            // A null result and a result with no tables both give null, so callers cannot tell a
            // failed query from a query that returns nothing.
            if (complete.Tables.Count == 0)
                return null;
            // Only the first result set is returned; any later tables from a multi-statement batch
            // are dropped.
            return complete.Tables[0];
        }

        /// <summary>
        /// Performs an insert query
        /// </summary>
        /// <param name="query">Insert query in string format</param>
        /// <returns>0 if success, -1 if error</returns>
        public int InsertQuery(string query)
        {
            if (_accessDoneByWS == true)
            {
                // The code comes back from the service unchanged.
                return _wsAccess.InsertQuery(query);
            }
            else if (_accessDoneSQLite)
            {
                // The SQLite connector gives only 0 or -1, never a row count.
                return sqliteConnector.addUpdateSQLiteDB(query);
            }
            else
            {
                return PerformInsertQuery(query);
            }
        }

        /// <summary>
        /// Takes object so the command can pass through the web service proxy. This method has no
        /// SQLite branch, so in SQLite mode the object also goes to PerformInsertCommandQuery.
        /// </summary>
        public int InsertCommandQuery(object sqlCommand)
        {
            if (_accessDoneByWS == true)
            {
                return _wsAccess.InsertCommandQuery(sqlCommand);
            }
            else
            {
                // The command must already have an open connection, as PerformInsertCommandQuery
                // does not attach one.
                return PerformInsertCommandQuery(sqlCommand);
            }
        }

        /// <summary>
        /// Returns the new key as text, or "-1" on failure.
        /// </summary>
        public String InsertQuery(string query, string primaryKey)
        {
            if (_accessDoneByWS == true)
            {
                return _wsAccess.InsertQueryPK(query, primaryKey);
            }
            else if (_accessDoneSQLite)
            {
                // In SQLite mode the string is the result code, "0" or "-1", not a key.
                return sqliteConnector.addUpdateSQLiteDB(query).ToString();
            }
            else
            {
                return PerformInsertQuery(query, primaryKey);
            }
        }

        /// <summary>
        /// Performs a delete query
        /// </summary>
        /// <param name="query">Delete query in string format</param>
        /// <returns></returns>
        public int DeleteQuery(string query)
        {
            // Dispatches in the same order as InsertQuery: web service, then SQLite, then SQL
            // Server.
            if (_accessDoneByWS == true)
            {
                return _wsAccess.DeleteQuery(query);
            }
            else if (_accessDoneSQLite)
            {
                return sqliteConnector.addUpdateSQLiteDB(query);
            }
            else
            {
                return PerformDeleteQuery(query);
            }
        }

        public int UpateQuery(string query)
        {
            // Dispatches in the same order as InsertQuery, with the same return codes.
            if (_accessDoneByWS == true)
            {
                return _wsAccess.UpateQuery(query);
            }
            else if (_accessDoneSQLite)
            {
                return sqliteConnector.addUpdateSQLiteDB(query);
            }
            else
            {
                return PerformUpateQuery(query);
            }
        }

        private int SaveEmployeePictureLocal(byte[] picture, string strFileName,
                                      string picturesLocation)
        {
            // Both paths are made absolute first, so ".." parts and relative names are resolved
            // before the check below.
            var baseFolder = Path.GetFullPath(picturesLocation);
            var fileLocation = Path.GetFullPath(Path.Combine(baseFolder, strFileName));
            // Any trailing separator is removed and one is added back, so "C:\pics" and "C:\pics\"
            // both give "C:\pics\", and a sibling folder such as "C:\pics2" does not match.
            var basePrefix = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Example: base "C:\pics" with file name "..\x.jpg" resolves to "C:\x.jpg", which
            // lacks the prefix, so nothing is written. A rooted file name replaces the base in
            // Path.Combine and must also pass this check.
            if (!fileLocation.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return (int)QueryResult.ERROR;
            }

            // The folder is created on demand, just before the first save into it.
            if (!Directory.Exists(picturesLocation))
            {
                Directory.CreateDirectory(picturesLocation);
            }

            // The bytes must be a format GDI+ can decode; otherwise Bitmap throws and
            // SaveEmployeePicture turns that into ERROR.
            using (Bitmap photo = Bytes2Bitmap(picture))
            {
                photo.Save(fileLocation);
            }

            return (int)QueryResult.SUCCESS;
        }

        public int savePictureToDatabase(string filename, byte[] picture, string idVisitors)
        {
            // A new GUID is made on each call as the row key, so the same picture saved twice
            // gives two rows.
            var idVisitorsPictures = Guid.NewGuid().ToString();
            var sql = "INSERT INTO VisitorsPicture (idVisitorsPictures, [idVisitors],[imageName],[imageBytes]) VALUES (@idVisitorsPictures, @idVisitors, @imageName, {0})";
            // Fills the {0} slot with the @imageBytes parameter name, so the image goes in as a
            // parameter and not as text.
            var sqlInsert = string.Format(sql, "@imageBytes");
            try
            {
                // The VarBinary size is taken from picture.Length; a null picture throws here and
                // the method returns ERROR.
                var parm = new SqlParameter("@imageBytes", SqlDbType.VarBinary, picture.Length);
                parm.Value = picture;

                using (SqlCommand command = new SqlCommand(sqlInsert))
                {
                    command.Parameters.AddWithValue("@idVisitorsPictures", idVisitorsPictures);
                    command.Parameters.AddWithValue("@idVisitors", idVisitors ?? string.Empty);
                    command.Parameters.AddWithValue("@imageName", filename ?? string.Empty);
                    // Writes straight to SQL Server whatever backend was chosen. Returns the rows
                    // written, or -1 on failure.
                    command.Parameters.Add(parm);
                    // The result is a row count or -1, not a QueryResult code, so one inserted row
                    // returns 1.
                    return ExecuteNonQuery(command);
                }
            }
            catch (Exception ex)
            {
                // The SQL text is logged before the error so the failing statement shows in the
                // log.
                _log.Log.Info(sqlInsert);
                _log.Log.Error("Error saving visitor picture!", ex);
            }
            return (int)QueryResult.ERROR;
        }

        /// <summary>
        /// Performs select query
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public DataSet PerformSelectQuery(string query)
        {
            DataSet complete;
            try
            {
                // Each call uses a new connection built from the current _sqlConnection, so an
                // OnMaster swap that is in effect is picked up.
                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    complete = SqlHelper.ExecuteDataset(connection, CommandType.Text, query);
                }

                // A statement that returns no result set gives null here, the same as a failure.
                if (complete.Tables.Count == 0)
                    return null;
                return complete;
            }
            catch (Exception e)
            {
                // _log can be null only for an instance built by the parameterless constructor
                // whose lookup threw.
                if (_log != null)
                {
                    _log.Log.Info(query);
                    _log.Log.Error("Error executing select query!! ", e);
                }
            }

            return null;
        }

        private int PerformInsertCommandQuery(Object sqlCommand)
        {
            SqlCommand cmd = null;
            try
            {
                 cmd = (SqlCommand)sqlCommand;
                 // Success here needs at least one affected row, so a command that changes zero
                 // rows returns ERROR.
                 if (cmd.ExecuteNonQuery() > 0)
                    return (int)QueryResult.SUCCESS;
                return (int)QueryResult.ERROR;
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    // cmd stays null when the cast fails, and then only the error is logged.
                    if(cmd != null)
                        _log.Log.Info(cmd.CommandText);
                    _log.Log.Error("Error executing insert command Query!! ", e);
                }
            }

            return (int)QueryResult.ERROR;
        }

        public int PerformInsertQuery(string query)
        {
            // A value that the try never replaces does not matter, since every exception leads to
            // ERROR.
            int result = 0;
            try
            {
                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    result = SqlHelper.ExecuteNonQuery(connection, CommandType.Text, query);
                }

                // ExecuteNonQuery returns -1 for statements that report no row count, such as
                // CREATE DATABASE; those count as success, and a failure throws.
                if (result >= -1)
                {

                    return (int)QueryResult.SUCCESS;
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Log.Info(query);
                    _log.Log.Error("Error executing insert Query!! ", e);
                }
            }

            return (int)QueryResult.ERROR;
        }

        public String PerformInsertQuery(string query, string primaryKey)
        {
            // Example: "INSERT ...; SELECT @@IDENTITY AS id" with primaryKey "id" returns the new
            // id as text; a missing column or an empty result throws, and the method returns "-1".
            string result = "-1";
            try
            {
                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    // The key comes back from the batch's closing SELECT, under primaryKey.
                    result = SqlHelper.ExecuteDataset(connection, CommandType.Text, query).Tables[0].Rows[0][primaryKey].ToString();
                }

                return result;
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Log.Info(query);
                    _log.Log.Info(primaryKey);
                    _log.Log.Error("Error executing insert query with primary key request : " + primaryKey, e);
                }
            }

            return "-1";
        }

        public int PerformDeleteQuery(string query)
        {
            int result = 0;
            try
            {
                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    result = SqlHelper.ExecuteNonQuery(connection, CommandType.Text, query);
                }

                // Unlike PerformInsertQuery, a statement that reports no row count (-1) counts as
                // ERROR here.
                if (result >= 0)
                {
                    return (int)QueryResult.SUCCESS;
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Log.Info(query);
                    _log.Log.Error("Error executing delete Query!! ", e);
                }
            }

            return (int)QueryResult.ERROR;
        }

        public int PerformUpateQuery(string query)
        {
            int result = 0;
            try
            {
                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    result = SqlHelper.ExecuteNonQuery(connection, CommandType.Text, query);
                }

                // The same rule as delete: a -1 row count from the provider is ERROR.
                if (result >= 0)
                {
                    return (int)QueryResult.SUCCESS;
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Log.Info(query);
                    _log.Log.Error("Error executing update Query!! ", e);
                }
            }

            return (int)QueryResult.ERROR;
        }

        /// <summary>
        /// Perform insert query 
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(SqlCommand command)
        {
            // Runs a command the caller has built, on a new connection, and returns the affected
            // row count or -1.
            int result = 0;
            try
            {
                _log.Log.Debug("ExecuteNonQuery: ");
                using (SqlConnection connection =
                    new SqlConnection(_sqlConnection))
                {
                    // The connection is opened here because SqlCommand.ExecuteNonQuery needs an
                    // open connection.
                    connection.Open();
                    command.Connection = connection;
                    // When the using block ends the connection is disposed, so the command keeps a
                    // reference to a closed connection.
                    result = command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Every exception becomes -1, which a caller sees the same way as a provider's -1
                // row count.
                result = (int)QueryResult.ERROR;
                _log.Log.Error("ExecuteNonQuery: " + e.Message, e);
            }
            return result;
        }

        private Bitmap Bytes2Bitmap(byte[] bytes)
        {
            // The stream is not disposed, because a GDI+ Bitmap needs its source stream to stay
            // open for as long as the bitmap is used.
            MemoryStream ms = new MemoryStream(bytes);
            return new Bitmap(ms);
        }

        private byte[] Bitmap2Bytes(Bitmap bmp)
        {
            MemoryStream ms = new MemoryStream();
            // Always encodes as BMP, whatever format the bitmap was loaded from.
            bmp.Save(ms, ImageFormat.Bmp);
            return ms.ToArray();
        }
    }
}
