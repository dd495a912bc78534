/*
 * Builds one DataLayer for the backend and connection named on the command line, then passes each
 * remaining argument to the DataLayer method chosen by its first word and prints what comes back.
 */
using System;
using System.Data;
using System.Linq;

namespace Example
{
    /// <summary>
    /// Runs each SQL of the command line, in turn, through a DataLayer on the backend named first.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than two arguments or an unknown backend exit with 2; exactly two arguments
            // run no SQL and exit with 0.
            if (args.Length < 2 || !new[] { "sqlite", "sqlserver", "ws" }.Contains(args[0]))
            {
                Console.Error.WriteLine("usage: Example.exe sqlite|sqlserver|ws <connection string or service URL> \"<SQL>\" [\"<SQL>\" ...]");
                return 2;
            }
            // Only ws passes the second argument as a URL, in third place; the last flag is true
            // only for sqlite.
            DataLayer.DataLayer data = args[0] == "ws"
                ? new DataLayer.DataLayer(null, true, args[1], false)
                : new DataLayer.DataLayer(args[1], false, null, args[0] == "sqlite");
            foreach (string sql in args.Skip(2))
            {
                // Any first word other than SELECT, UPDATE or DELETE, CREATE included, goes to
                // InsertQuery.
                string verb = sql.TrimStart().Split(' ')[0].ToUpperInvariant();
                if (verb == "SELECT")
                {
                    DataTable table = data.SelectQuery(sql);
                    if (table == null)
                    {
                        Console.WriteLine("no table");
                        continue;
                    }
                    Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                    foreach (DataRow row in table.Rows)
                        Console.WriteLine(string.Join("\t", row.ItemArray));
                }
                else if (verb == "UPDATE")
                    Console.WriteLine(data.UpateQuery(sql));
                else if (verb == "DELETE")
                    Console.WriteLine(data.DeleteQuery(sql));
                else
                    Console.WriteLine(data.InsertQuery(sql));
            }
            return 0;
        }
    }
}
