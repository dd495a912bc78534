using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("DataLayer.Tests.WebServiceLast", "DataLayer.Tests")]

namespace DataLayer.Tests
{
    /// <summary>The stand-ins that the tests share, each on a loopback port.</summary>
    public static class Servers
    {
        private static readonly string Configured = ConfigurationManager.ConnectionStrings["MyDbConnSQLServer"].ConnectionString;

        static Servers()
        {
            // The SQL Server stand-in listens where the program's config sends new DataLayer(),
            // and holds its database.
            SqlServer.Server sql = new SqlServer.Server(int.Parse(new SqlConnectionStringBuilder(Configured).DataSource.Split(',')[1]), TempPath("sqlserver"));
            sql.Start();
            new DataLayer(Connection("Shop"), false, null, false);
        }

        public static string Connection(string database)
        {
            return new SqlConnectionStringBuilder(Configured) { InitialCatalog = database }.ConnectionString;
        }

        public static AccessDataWS.Service Service(string connection, bool sqlite)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            AccessDataWS.Service service = new AccessDataWS.Service(port, connection, sqlite);
            service.Start();
            return service;
        }

        public static string TempPath(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "datalayer-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }
    }

    /// <summary>
    /// Under Mono, the first web service proxy hands the process's configuration to System.Web,
    /// and the program's config (pathToExe, MyDbConnSQLServer) is no longer read: so the web
    /// service tests run last.
    /// </summary>
    public class WebServiceLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName.Contains("WebService"));
        }
    }
}
