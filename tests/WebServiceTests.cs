/*
 * Repeats the CRUD, key and picture checks through a web service started in this process on a free
 * loopback port. The service is backed either by a SQLite file or by the Shop SQL Server database.
 * WebServiceLast orders this collection to run after the others.
 */
using System.IO;
using Xunit;

namespace DataLayer.Tests
{
    public class WebServiceTests
    {
        [Fact]
        public void CrudThroughTheService()
        {
            var service = Servers.Service("Data Source=" + Servers.TempPath("ws.db"), true);
            // With the second argument true, the DataLayer sends its queries to the service URL,
            // so no connection string is passed.
            var dl = new DataLayer(null, true, service.Url, false);
            Assert.Equal(0, dl.InsertQuery("CREATE TABLE Item (id INTEGER PRIMARY KEY, name TEXT)"));
            Assert.Equal(0, dl.InsertQuery("INSERT INTO Item (name) VALUES ('a')"));
            Assert.Equal(0, dl.InsertQuery("INSERT INTO Item (name) VALUES ('b')"));
            var t = dl.SelectQuery("SELECT id, name FROM Item ORDER BY id");
            Assert.Equal(2, t.Rows.Count);
            // Values cross the service and still arrive typed, with the id as Int64.
            Assert.Equal(1L, t.Rows[0]["id"]);
            Assert.Equal("b", t.Rows[1]["name"]);
            Assert.Equal(0, dl.UpateQuery("UPDATE Item SET name = 'c' WHERE id = 1"));
            Assert.Equal(0, dl.DeleteQuery("DELETE FROM Item WHERE id = 2"));
            Assert.Equal("c", dl.SelectQuery("SELECT name FROM Item").Rows[0][0]);
            Assert.Null(dl.SelectQuery("SELECT * FROM Missing"));
            Assert.Equal(-1, dl.InsertQuery("INSERT INTO Missing VALUES (1)"));
        }

        [Fact]
        public void InsertReturnsItsKeyThroughTheService()
        {
            var service = Servers.Service(Servers.Connection("Shop"), false);
            var dl = new DataLayer(null, true, service.Url, false);
            Assert.Equal(0, dl.InsertQuery("CREATE TABLE Supplier (id INT IDENTITY(1,1) PRIMARY KEY, name NVARCHAR(50))"));
            // Supplier is a new table, so the identity starts at 1 and the second insert gets 2.
            Assert.Equal("1", dl.InsertQuery("INSERT INTO Supplier (name) VALUES ('a'); SELECT @@IDENTITY AS id", "id"));
            Assert.Equal("2", dl.InsertQuery("INSERT INTO Supplier (name) VALUES ('b'); SELECT @@IDENTITY AS id", "id"));
            // CheckDatabaseExists also answers when both a connection string and a service URL are
            // given.
            Assert.True(new DataLayer(Servers.Connection("Shop"), true, service.Url, false).CheckDatabaseExists());
        }

        [Fact]
        public void EmployeePictureIsSavedOnTheServiceSide()
        {
            var service = Servers.Service("Data Source=" + Servers.TempPath("ws.db"), true);
            var dl = new DataLayer(null, true, service.Url, false);
            string folder = Servers.TempPath("photos");
            // The service runs in this process, so the folder it writes to can be checked on local
            // disk.
            Assert.Equal(0, dl.SaveEmployeePicture(Pictures.Png(), "emp1.png", folder));
            Assert.True(Pictures.IsPng(Path.Combine(folder, "emp1.png")));
            Assert.Equal(-1, dl.SaveEmployeePicture(Pictures.Png(), "../emp2.png", folder));
        }
    }
}
