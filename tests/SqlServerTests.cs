/*
 * Runs the DataLayer methods against the Shop database, which the Servers static constructor
 * creates. It covers plain queries, parameterised commands, identity keys returned from inserts,
 * and visitor pictures kept as bytes. Tests run one at a time and share Shop, so each one creates
 * its own table.
 */
using System.Data.SqlClient;
using Xunit;

namespace DataLayer.Tests
{
    public class SqlServerTests
    {
        [Fact]
        public void CrudThroughSqlServer()
        {
            var dl = new DataLayer(Servers.Connection("Shop"), false, null, false);
            // Schema changes go through InsertQuery too: 0 means success and -1 means failure, as
            // seen below.
            Assert.Equal(0, dl.InsertQuery("CREATE TABLE Item (id INT IDENTITY(1,1) PRIMARY KEY, name NVARCHAR(50), price FLOAT, data VARBINARY(MAX))"));
            Assert.Equal(0, dl.InsertQuery("INSERT INTO Item (name, price, data) VALUES ('a', 1.5, NULL)"));
            var t = dl.SelectQuery("SELECT id, name, price, data FROM Item");
            // The INT identity column is read back as Int64.
            Assert.Equal(1L, t.Rows[0]["id"]);
            Assert.Equal("a", t.Rows[0]["name"]);
            Assert.Equal(1.5, t.Rows[0]["price"]);
            Assert.True(t.Rows[0].IsNull("data"));
            Assert.Equal(0, dl.UpateQuery("UPDATE Item SET name = 'b'"));
            Assert.Equal("b", dl.SelectQuery("SELECT name FROM Item").Rows[0][0]);
            Assert.Null(dl.SelectQuery("SELECT * FROM Missing"));
            Assert.Equal(-1, dl.InsertQuery("INSERT INTO Missing VALUES (1)"));
            Assert.Equal(-1, dl.DeleteQuery("DELETE FROM Missing"));

            var command = new SqlCommand("INSERT INTO Item (name) VALUES (@name)");
            command.Parameters.AddWithValue("@name", "c");
            // The command carries no connection of its own. The call returns the affected row
            // count, 1, unlike the query methods, which return 0 on success.
            Assert.Equal(1, dl.ExecuteNonQuery(command));
            using (var connection = new SqlConnection(Servers.Connection("Shop")))
            {
                connection.Open();
                var open = new SqlCommand("INSERT INTO Item (name, price) VALUES (@name, @price)", connection);
                open.Parameters.AddWithValue("@name", "d");
                open.Parameters.AddWithValue("@price", 7);
                Assert.Equal(0, dl.InsertCommandQuery(open));
                open.CommandText = "UPDATE Item SET price = @price WHERE name = 'none'";
                // An update that touches no row is reported as -1.
                Assert.Equal(-1, dl.InsertCommandQuery(open));
            }
            // A DataLayer built from the config alone sees the same Item table, where b, c and d
            // make 3 rows.
            Assert.Equal(3, new DataLayer().SelectQuery("SELECT * FROM Item").Rows.Count);
            Assert.Equal(0, dl.DeleteQuery("DELETE FROM Item"));
            Assert.Empty(dl.SelectQuery("SELECT * FROM Item").Rows);
        }

        [Fact]
        public void InsertReturnsItsKey()
        {
            var dl = new DataLayer(Servers.Connection("Shop"), false, null, false);
            Assert.Equal(0, dl.InsertQuery("CREATE TABLE Customer (id INT IDENTITY(1,1) PRIMARY KEY, name NVARCHAR(50))"));
            string first = dl.InsertQuery("INSERT INTO Customer (name) VALUES ('a'); SELECT @@IDENTITY AS id", "id");
            // Without the semicolon, the key is still returned.
            string second = dl.InsertQuery("INSERT INTO Customer (name) VALUES ('b') SELECT @@IDENTITY AS id", "id");
            Assert.Equal("a", dl.SelectQuery("SELECT name FROM Customer WHERE id = " + first).Rows[0][0]);
            Assert.Equal("b", dl.SelectQuery("SELECT name FROM Customer WHERE id = " + second).Rows[0][0]);
            Assert.Equal("-1", dl.InsertQuery("INSERT INTO Missing VALUES (1); SELECT @@IDENTITY AS id", "id"));
        }

        [Fact]
        public void VisitorPictureIsStoredInTheDatabase()
        {
            var dl = new DataLayer(Servers.Connection("Shop"), false, null, false);
            byte[] picture = new byte[9000];
            for (int i = 0; i < picture.Length; i++)
                picture[i] = (byte)(i * 7);
            dl.savePictureToDatabase("visitor.jpg", picture, "42");
            var t = dl.SelectQuery("SELECT idVisitorsPictures, imageName, imageBytes FROM VisitorsPicture WHERE idVisitors = '42'");
            // savePictureToDatabase generates the row's 36-character key itself.
            Assert.Equal(36, ((string)t.Rows[0]["idVisitorsPictures"]).Length);
            Assert.Equal("visitor.jpg", t.Rows[0]["imageName"]);
            // The stored bytes must come back unchanged.
            Assert.Equal(picture, (byte[])t.Rows[0]["imageBytes"]);
        }
    }
}
