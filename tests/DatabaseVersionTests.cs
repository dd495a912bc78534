/*
 * Checks that constructing a DataLayer creates a missing SQL Server database at the program's
 * version and upgrades an older one. The upgrade only happens when the update script on disk runs
 * without error.
 */
using System.IO;
using Xunit;

namespace DataLayer.Tests
{
    public class DatabaseVersionTests
    {
        // The program's version, from pathToExe in the program's config.
        private const string Version = "1.2.0";
        private const string UpdateScript = "Dados/update.sql";

        [Fact]
        public void FirstStartCreatesTheDatabase()
        {
            // Confirms that no database named Created exists yet, so the next constructor call is
            // what creates it.
            Assert.Empty(new DataLayer().SelectQuery("SELECT name FROM sys.databases WHERE name = 'Created'").Rows);
            var dl = new DataLayer(Servers.Connection("Created"), false, null, false);
            Assert.True(dl.CheckDatabaseExists());
            Assert.Equal("Created", dl.GetDatabaseName());
            Assert.Equal(Version, dl.GetDatabaseVersion());
            // WHERE 1 = 0 returns no rows, but a non-null table shows that VisitorsPicture was
            // created.
            Assert.NotNull(dl.SelectQuery("SELECT imageBytes FROM VisitorsPicture WHERE 1 = 0"));
        }

        [Fact]
        public void OlderDatabaseIsUpgradedOnlyWhenTheScriptSucceeds()
        {
            // The update script is overwritten below, so its original text is restored in finally
            // for later tests.
            string script = File.ReadAllText(UpdateScript);
            try
            {
                var dl = new DataLayer(Servers.Connection("Upgraded"), false, null, false);
                Assert.Equal(0, dl.UpateQuery("UPDATE DBVersion SET version = '1.1.9'"));
                new DataLayer(Servers.Connection("Upgraded"), false, null, false);
                Assert.Equal(Version, dl.GetDatabaseVersion());

                Assert.Equal(0, dl.UpateQuery("UPDATE DBVersion SET version = '1.1.9'"));
                File.WriteAllText(UpdateScript, "INSERT INTO Missing VALUES (1);");
                // A failing script returns -1 and, as the next check shows, leaves the version at
                // 1.1.9.
                Assert.Equal(-1, dl.RunScripts(3));
                new DataLayer(Servers.Connection("Upgraded"), false, null, false);
                Assert.Equal("1.1.9", dl.GetDatabaseVersion());

                File.Delete(UpdateScript);
                // With the script file deleted, RunScripts reports -2 instead.
                Assert.Equal(-2, dl.RunScripts(3));
            }
            finally
            {
                File.WriteAllText(UpdateScript, script);
            }
        }
    }
}
