/*
 * Runs the DataLayer query methods against a fresh SQLite file. It also checks how SQL Server
 * syntax is rewritten for SQLite and how employee pictures are written to a folder.
 */
using System.IO;
using Xunit;

namespace DataLayer.Tests
{
    public class SQLiteTests
    {
        private static DataLayer NewItemDatabase()
        {
            // TempPath makes a new folder on each call, so every test starts with an empty
            // items.db. The last argument puts the DataLayer in SQLite mode, which the SQLite
            // property reports below.
            var dl = new DataLayer("Data Source=" + Servers.TempPath("items.db"), false, null, true);
            Assert.Equal(0, dl.InsertQuery("CREATE TABLE Item (id INTEGER PRIMARY KEY, name TEXT, active INTEGER)"));
            return dl;
        }

        [Fact]
        public void CrudThroughSQLite()
        {
            var dl = NewItemDatabase();
            Assert.True(dl.SQLite);
            Assert.Equal(0, dl.InsertQuery("INSERT INTO Item (name, active) VALUES ('a', 1)"));
            Assert.Equal(0, dl.InsertQuery("INSERT INTO Item (name, active) VALUES ('b', 0)"));
            var t = dl.SelectQuery("SELECT name, active FROM Item ORDER BY id");
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal("a", t.Rows[0]["name"]);
            // SQLite hands integer columns back as Int64, hence 1L.
            Assert.Equal(1L, t.Rows[0]["active"]);
            Assert.Equal(0, dl.UpateQuery("UPDATE Item SET name = 'c' WHERE name = 'b'"));
            Assert.Equal(0, dl.DeleteQuery("DELETE FROM Item WHERE name = 'a'"));
            t = dl.SelectQuery("SELECT name FROM Item");
            Assert.Single(t.Rows);
            Assert.Equal("c", t.Rows[0][0]);
            Assert.Null(dl.SelectQuery("SELECT * FROM Missing"));
            Assert.Equal(-1, dl.InsertQuery("INSERT INTO Missing VALUES (1)"));
            // The overload that names a key column reports failure as the string "-1" rather than
            // the integer.
            Assert.Equal("-1", dl.InsertQuery("INSERT INTO Missing VALUES (1)", "id"));
        }

        [Fact]
        public void SqlServerSyntaxIsRewrittenForSQLite()
        {
            var dl = NewItemDatabase();
            // The identity select is cut off, so the insert alone runs; no key comes back.
            Assert.Equal("0", dl.InsertQuery("SET DATEFORMAT ymd INSERT INTO Item (name, active) VALUES ('a', 1) SELECT @@IDENTITY AS id", "id"));
            Assert.Equal(0, dl.InsertQuery("INSERT INTO Item (name, active) VALUES ('b', 0)"));
            // After rewriting, 'True' matches active = 1, so only row a is found.
            var t = dl.SelectQuery("SET DATEFORMAT ymd SELECT TOP 1 name FROM Item WHERE active = 'True'");
            Assert.Single(t.Rows);
            Assert.Equal("a", t.Rows[0]["name"]);
            // TOP 1 is removed without adding any limit, so both rows come back.
            Assert.Equal(2, dl.SelectQuery("SELECT TOP 1 name FROM Item").Rows.Count);
            Assert.Single(dl.SelectQuery("SELECT name\r\nFROM Item WHERE active = 1").Rows);
        }

        [Fact]
        public void EmployeePictureIsSavedInTheFolder()
        {
            var dl = NewItemDatabase();
            string folder = Servers.TempPath("photos");
            Assert.Equal(0, dl.SaveEmployeePicture(Pictures.Png(), "emp1.png", folder));
            Assert.True(Pictures.IsPng(Path.Combine(folder, "emp1.png")));
            // A name that climbs out of the folder is refused with -1, and no sibling photos2
            // folder is created.
            Assert.Equal(-1, dl.SaveEmployeePicture(Pictures.Png(), "../photos2/emp2.png", folder));
            Assert.False(Directory.Exists(folder + "2"));
        }
    }
}
