// Stand-in for the SqlHelper class of Microsoft's Data Access Application Block, which cannot be
// had here: only the two members that DataLayer calls.
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ApplicationBlocks.Data
{
    public sealed class SqlHelper
    {
        private SqlHelper()
        {
        }

        /// <summary>Runs the command on the connection, opening it when closed, and returns every result set.</summary>
        public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText)
        {
            DataSet ds = new DataSet();
            using (SqlCommand cmd = Prepare(connection, commandType, commandText))
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                da.Fill(ds);
            }
            return ds;
        }

        /// <summary>Runs the command on the connection, opening it when closed, and returns the rows affected.</summary>
        public static int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText)
        {
            using (SqlCommand cmd = Prepare(connection, commandType, commandText))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        private static SqlCommand Prepare(SqlConnection connection, CommandType commandType, string commandText)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            return new SqlCommand(commandText, connection) { CommandType = commandType };
        }
    }
}
