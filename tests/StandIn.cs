using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Teltetia.QuickDataViewer.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on the port of the tests' "SqlServerConnection" and stops it after.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly Process process;

        public StandIn()
        {
            var builder = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["SqlServerConnection"].ConnectionString);
            string path = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "StandIn").Value;
            process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1}", path, builder.DataSource.Split(',')[1]))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The stand-in prints one line once it listens.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The DAO and DBManager are shared instances whose catalog the tests change, so these tests run one at a time.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<StandIn>
    {
    }
}
