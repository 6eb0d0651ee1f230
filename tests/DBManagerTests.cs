using System.Configuration;
using System.Data;
using System.Threading.Tasks;
using Xunit;

namespace Teltetia.QuickDataViewer.Tests
{
    [Collection("Server")]
    public class DBManagerTests
    {
        [Fact]
        public async Task DBManagerListsAndReadsTheConfiguredDatabase()
        {
            var manager = DBManager.Instance;
            Assert.Equal(new[] { "Library", "Shop" }, await manager.GetDBs());
            Assert.Equal(new[] { "Customers", "Prices [EUR]" }, await manager.GetTables());
            Assert.Equal(new[] { "InStock", "LondonCustomers" }, await manager.GetViews());
            DataTable customers = await manager.GetDataFromTable("Customers");
            Assert.Equal("Grace Hopper", customers.Rows[1]["Name"]);
        }

        [Fact]
        public void UpdateConnectionStringInConfigFileWritesTheNewString()
        {
            string old = Connection().ConnectionString;
            // Only the catalog part of the string changes, so the server and port stay the same.
            string changed = old.Replace("Initial Catalog=Shop", "Initial Catalog=Library");
            try
            {
                DBManager.Instance.UpdateConnectionStringInConfigFile(changed);
                Assert.Equal(changed, Connection().ConnectionString);
            }
            finally
            {
                DBManager.Instance.UpdateConnectionStringInConfigFile(old);
            }
        }

        private static ConnectionStringSettings Connection()
        {
            // Opens the configuration file again on each call, so the test sees what was just
            // written rather than a value read earlier.
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["SqlServerConnection"];
        }
    }
}
