/*
 * Lets the app browse a SQL Server: it lists databases, tables and views, and loads a whole table
 * or view into a DataTable. One lazily created instance reads the "SqlServerConnection" config
 * entry into both a static ConnectionString and a builder field. SetDBName changes the catalog on
 * the builder and copies the result back to the static string. The listing methods connect through
 * the static string, while GetDataFromTable connects through the builder, so SetDBName keeps the
 * two in step. Each query opens and disposes its own connection, and the query methods log
 * failures and rethrow them.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Teltetia.QuickDataViewer
{
    public class DBManager
    {
        public SqlConnectionStringBuilder ConnectionStringBuilder
        {
            get { return _connectionStringBuilder; }
            set { _connectionStringBuilder = value; }
        }

        private SqlConnectionStringBuilder _connectionStringBuilder = new SqlConnectionStringBuilder();

        /// <summary>
        /// The Nested field is created the first time Instance is read, so the config is read at
        /// that point and not when the program loads.
        /// </summary>
        public static DBManager Instance
        {
            get { return Nested.DBManager; }
        }

        class Nested
        {
            internal static readonly DBManager DBManager = new DBManager();
        }

        ILog logger = LogManager.GetLogger(typeof(DBManager).Name);

        /// <summary>
        /// The constructor is public, so building another DBManager re-reads the config and
        /// overwrites the static ConnectionString that every instance shares.
        /// </summary>
        public DBManager()
        {
            try
            {
                // If the config entry is missing, the indexer yields null and ToString throws. The
                // error is logged and rethrown, and reading Instance then fails with a
                // TypeInitializationException.
                ConnectionString = ConfigurationManager.ConnectionStrings["SqlServerConnection"].ToString();
                _connectionStringBuilder.ConnectionString = ConnectionString;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                throw;
            }
        }

        public static string ConnectionString { get; set; }

        public bool SetDBName(string dbName)
        {
            try
            {
                // A null or empty name is logged and the method returns false, leaving both the
                // builder and ConnectionString unchanged.
                if (string.IsNullOrEmpty(dbName))
                {
                    throw new ArgumentNullException("dbName can not be empty!");
                }

                _connectionStringBuilder.InitialCatalog = dbName;
                // This copy is what makes GetDBs, GetTables and GetViews use the new catalog.
                ConnectionString = _connectionStringBuilder.ConnectionString;

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                return false;
            }
        }

        public string GetDBName()
        {
            if (_connectionStringBuilder != null && !string.IsNullOrEmpty(_connectionStringBuilder.InitialCatalog))
            {
                return _connectionStringBuilder.InitialCatalog;
            }
            return string.Empty;
        }

        public async Task<List<string>> GetDBs()
        {
            List<string> result = new List<string>();
            try
            {
                using (var sqlConnection = new SqlConnection(ConnectionString))
                {
                    await sqlConnection.OpenAsync();
                    using (var sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandText = "EXEC sp_databases";
                        using (SqlDataReader dr = sqlCommand.ExecuteReader())
                        {
                            // The reader reads every result set. When NextResult reports no more,
                            // it closes the reader, and the closed reader ends the outer loop.
                            while (!dr.IsClosed)
                            {
                                while (dr.Read())
                                {
                                    // Column 0 of each sp_databases row holds the database name.
                                    result.Add(dr.GetString(0));
                                }

                                if (!dr.NextResult())
                                {
                                    dr.Close();
                                }
                            }
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                throw;
            }
        }

        public async Task<List<string>> GetTables()
        {
            List<string> tables = new List<string>();
            try
            {
                using (var sqlConnection = new SqlConnection(ConnectionString))
                {
                    await sqlConnection.OpenAsync();

                    // GetSchema is synchronous, so it runs on a pool thread.
                    DataTable dataTable = await Task.Run(() => sqlConnection.GetSchema("Tables"));

                    foreach (DataRow row in dataTable.Rows)
                    {
                        // In the SqlClient "Tables" collection, column 2 is TABLE_NAME and column
                        // 3 is TABLE_TYPE. The schema is dropped, so equal names in two schemas
                        // appear twice.
                        string name = (string)row[2];

                        string type = (string)row[3];

                        // Views also appear in this collection with another type, so this filter
                        // keeps only real tables.
                        if (type.Equals("BASE TABLE"))
                            tables.Add(name);
                    }

                    tables.Sort();
                }

                return tables;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                throw ex;
            }
        }

        public async Task<List<string>> GetViews()
        {
            List<string> result = new List<string>();
            try
            {
                using (var sqlConnection = new SqlConnection(ConnectionString))
                {
                    await sqlConnection.OpenAsync();

                    DataTable dataTable = await Task.Run(() => sqlConnection.GetSchema("Views"));

                    foreach (DataRow row in dataTable.Rows)
                    {
                        // In the "Views" collection, column 2 is TABLE_NAME.
                        string name = (string)row[2];

                        result.Add(name);
                    }

                    result.Sort();
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                throw ex;
            }
        }

        public async Task<DataTable> GetDataFromTable(string tvName)
        {
            try
            {
                DataTable data = new DataTable();

                Action action = () =>
                {
                    using (var sqlConnection = new SqlConnection(_connectionStringBuilder.ConnectionString))
                    {
                        // Doubling "]" keeps the name inside one bracketed identifier: "a]b"
                        // becomes [a]]b] and null becomes []. The whole string is one name, so
                        // "dbo.x" looks for a table literally named dbo.x.
                        string selectCommand = string.Format("SELECT * FROM [{0}]", (tvName ?? string.Empty).Replace("]", "]]"));

                        using (var sqlCommand = new SqlCommand(selectCommand, sqlConnection))
                        {
                            sqlCommand.CommandText = selectCommand;
                            sqlConnection.Open();

                            using (var dr = sqlCommand.ExecuteReader())
                            {
                                // The name is the same whatever source is read.
                                data.TableName = "myTable";
                                data.Load(dr);
                                dr.Close();
                            }
                        }
                    }
                };

                // Awaiting the started task passes any exception from the lambda on to the catch
                // below.
                await Task.Factory.StartNew(action);

                return data;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// A missing "SqlServerConnection" entry makes the indexer return null and throw here, with
        /// no logging. Only the file changes; ConnectionString and the builder keep their old
        /// values.
        /// </summary>
        public void UpdateConnectionStringInConfigFile(string connectionString)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            configuration.ConnectionStrings.ConnectionStrings["SqlServerConnection"].ConnectionString = connectionString;

            configuration.Save(ConfigurationSaveMode.Modified, true);

            // Force a reload of a changed section.
            ConfigurationManager.RefreshSection("connectionStrings");
        }
    }
}
