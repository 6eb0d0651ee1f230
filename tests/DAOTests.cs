using Xunit;

namespace Teltetia.QuickDataViewer.Tests
{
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
                dao.SetDBName(configured);
            }
        }
    }
}
