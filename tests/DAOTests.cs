using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace Teltetia.QuickDataViewer.Tests
{
    [Collection("Server")]
    public class DAOTests
    {
        [Fact]
        public void SetDBNameChangesTheCatalogOnlyForANonEmptyName()
        {
            var dao = DAO.Instance;
            string configured = dao.GetDBName();
            try
            {
                Assert.True(dao.SetDBName("Library"));
                Assert.Equal("Library", dao.GetDBName());
                Assert.False(dao.SetDBName(string.Empty));
                Assert.Equal("Library", dao.GetDBName());
            }
            finally
            {
                // Restores whatever catalog was set before, so a failed assertion cannot leave
                // "Library" behind for later tests.
                dao.SetDBName(configured);
            }
        }

        [Fact]
        public async Task StartListsTheDatabasesAndTheConfiguredCatalog()
        {
            Assert.Equal(new[] { "Library", "Shop" }, await DAO.Instance.GetDBs());
            Assert.Equal("Shop", DAO.Instance.GetDBName());
        }

        [Fact]
        public async Task GetTablesListsTheBaseTablesSorted()
        {
            // The name holding '[' and ']' must come back unchanged, and "Prices [EUR]" sorts
            // after "Customers".
            Assert.Equal(new[] { "Customers", "Prices [EUR]" }, await DAO.Instance.GetTables());
        }

        [Fact]
        public async Task GetViewsListsTheViewsSorted()
        {
            Assert.Equal(new[] { "InStock", "LondonCustomers" }, await DAO.Instance.GetViews());
        }

        [Fact]
        public async Task SwitchingTheDatabaseListsItsTables()
        {
            try
            {
                DAO.Instance.SetDBName("Library");
                Assert.Equal(new[] { "Authors", "Books" }, await DAO.Instance.GetTables());
            }
            finally
            {
                // Switches back to "Shop" by name, which the other tests take as the configured
                // catalog.
                DAO.Instance.SetDBName("Shop");
            }
        }

        [Fact]
        public async Task GetDataFromTableReadsATableOrView()
        {
            DataTable customers = await DAO.Instance.GetDataFromTable("Customers");
            Assert.Equal(new[] { "Id", "Name", "City" }, customers.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(3, customers.Rows.Count);
            // The third customer has no city, so a NULL arrives as DBNull.Value rather than an
            // empty string.
            Assert.Equal(DBNull.Value, customers.Rows[2]["City"]);

            DataTable prices = await DAO.Instance.GetDataFromTable("Prices [EUR]");
            Assert.Equal(7.25, prices.Rows[1]["Price"]);
            Assert.Equal(80L, prices.Rows[1]["Stock"]);

            DataTable view = await DAO.Instance.GetDataFromTable("LondonCustomers");
            Assert.Equal("Ada Lovelace", view.Rows.Cast<DataRow>().Single()["Name"]);
        }

        [Fact]
        public async Task AMissingTableThrowsAndIsLogged()
        {
            XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LoggingConfiguration.config")));
            // The configuration must hold exactly one file appender, otherwise Single throws
            // before the query runs.
            var appender = LogManager.GetRepository(typeof(DAO).Assembly).GetAppenders().OfType<FileAppender>().Single();

            var error = await Assert.ThrowsAsync<SqlException>(() => DAO.Instance.GetDataFromTable("Missing"));

            Assert.Contains("no such table: Missing", error.Message);
            // FileShare.ReadWrite is needed because the appender still holds the log file open for
            // writing.
            using (var reader = new StreamReader(new FileStream(appender.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // The test expects the logged line to carry the same text as the exception.
                Assert.Contains("ERROR DAO - " + error.Message, reader.ReadToEnd());
            }
        }
    }
}
