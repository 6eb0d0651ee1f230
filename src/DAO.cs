/*
 * Reads the SQL Server connection string named SqlServerConnection from configuration and uses it
 * to list databases, base tables and views, and to load every row of a named table or view into a
 * DataTable. One lazily created instance is reached through Instance. Its builder and connection
 * string are shared state, so a catalog chosen with SetDBName affects every later query. Each
 * query opens its own connection and runs its blocking work on a thread-pool task. Errors are
 * logged by message and rethrown, except in SetDBName, which returns false.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Teltetia.QuickDataViewer
{
    public class DAO
    {
        /// <summary>
        /// Holds the parsed connection string. SetDBName changes its InitialCatalog in place, and
        /// GetDataFromTable builds its connection from it directly.
        /// </summary>
        private SqlConnectionStringBuilder connStringBuilder = new SqlConnectionStringBuilder();
        private log4net.ILog logger = log4net.LogManager.GetLogger(typeof(DAO).Name);
        /// <summary>
        /// Kept in step with the builder, because GetDBs, GetTables and GetViews connect with this
        /// string.
        /// </summary>
        private string connString { get; set; }
        public DAO()
        {
            try
            {
                // A missing entry throws here, and the constructor logs and rethrows it, so
                // reading Instance fails as well.
                connString = ConfigurationManager.ConnectionStrings["SqlServerConnection"].ToString();
                connStringBuilder.ConnectionString = connString;
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                throw;
            }            
        }

        public static DAO Instance 
        { 
            get
            {
                // The nested class's static constructor runs on first access, so the single
                // instance is created when Instance is first read.
                return Nested.DAO;
            } 
        }

        public bool SetDBName(string dbName)
        {
            try
            {
                // A null or empty name is logged and reported as false, and the current catalog
                // stays as it was.
                if (string.IsNullOrEmpty(dbName))
                {
                    throw new ArgumentNullException("dbName can not be empty!");
                }
                connStringBuilder.InitialCatalog = dbName;
                // Refreshes the string so the new catalog also reaches the methods that connect
                // with connString.
                connString = connStringBuilder.ConnectionString;
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                return false;
            }
        }

        public string GetDBName()
        {
            if (connStringBuilder != null && !string.IsNullOrEmpty(connStringBuilder.InitialCatalog))
            {
                return connStringBuilder.InitialCatalog;
            }                
            // Returns empty when neither the configured string nor SetDBName gave a catalog.
            return string.Empty;
        }

        public async Task<List<string>>GetDBs()
        {
            try
            {
                var databases = new List<string>();

                await Task.Factory.StartNew(() =>
                {
                    using (var sqlConnection = new SqlConnection(connString))
                    {
                        sqlConnection.Open();//Open to create command.
                        using (var sqlCommand = sqlConnection.CreateCommand())
                        {
                            sqlCommand.CommandText = "EXEC sp_databases";
                            using (var reader = sqlCommand.ExecuteReader())
                            {
                                // Reads every result set the procedure returns. The reader is
                                // closed once NextResult finds no more, which ends this loop.
                                while (!reader.IsClosed)
                                {
                                    while (reader.Read())
                                    {
                                        // Column 0 of the sp_databases result is the database
                                        // name.
                                        databases.Add(reader.GetString(0));
                                    }
                                    if (!reader.NextResult())
                                    {
                                        reader.Close();
                                    }
                                }
                            }
                        }
                    }
                });
                return databases;
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                throw e;
            }
        }

        public async Task<List<string>> GetTables()
        {
            try
            {
                var lstTables = new List<string>();

                using (var sqlConnection = new SqlConnection(connString))
                {
                    await sqlConnection.OpenAsync();
                    // GetSchema blocks, so it runs on the thread pool while the opened connection
                    // stays in scope.
                    var dataTable = await Task.Run<DataTable>(() => {
                        //This method is synchronous!
                        return sqlConnection.GetSchema("Tables");
                    });

                    foreach (DataRow item in dataTable.Rows)
                    {
                        // In the Tables schema collection, column 2 is the table name and column 3
                        // its type. Only "BASE TABLE" rows are kept, so views are left out here.
                        var tableName = (string) item[2];
                        var tableType = (string) item[3];
                        if (tableType.Equals("BASE TABLE"))
                        {
                            lstTables.Add(tableName);
                        }
                    }
                    lstTables.Sort();
                }
                return lstTables;
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                throw e;
            }



        }

        public async Task<List<string>> GetViews()
        {
            try
            {
                var lstViews = new List<string>();
                using (var sqlConnection = new SqlConnection(connString))
                {
                    await sqlConnection.OpenAsync();
                    var dataTable = await Task.Run<DataTable>(() =>
                    {
                        //This method is synchronous!
                        return sqlConnection.GetSchema("Views");
                    });

                    foreach (DataRow item in dataTable.Rows)
                    {
                        // Column 2 of the Views collection is the view name, and every row is
                        // kept.
                        var tableName = (string)item[2];
                        lstViews.Add(tableName);
                    }
                    lstViews.Sort();
                }
                return lstViews;
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                throw e;
            }
        }

        public async Task<DataTable> GetDataFromTable(string tvName)
        {
            try
            {
                DataTable data = new DataTable();
                await Task.Factory.StartNew(() =>
                {
                    using (SqlConnection connection = new SqlConnection(connStringBuilder.ConnectionString))
                    {
                        // The name is wrapped in brackets with any "]" doubled, so a]b becomes
                        // SELECT * FROM [a]]b]. A null name becomes empty brackets. A dotted name
                        // such as dbo.T is quoted as one identifier, [dbo.T].
                        string cmdText = String.Format("SELECT * FROM [{0}]", (tvName ?? string.Empty).Replace("]", "]]"));
                        using (SqlCommand command = new SqlCommand(cmdText, connection))
                        {
                            command.CommandText = cmdText;
                            connection.Open();
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                data.TableName = "myTable";
                                // Load builds the columns from the reader's schema and fills all
                                // rows before the connection is disposed.
                                data.Load(reader);
                                reader.Close();
                            }
                        }
                    }
                });
                return data;
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                throw;
            }
            

        }

        private class Nested
        {
            internal static readonly DAO DAO;

            /// <summary>
            /// The explicit static constructor makes the runtime create the instance only on the
            /// first use of Nested, and only once.
            /// </summary>
            static Nested()
            {
                DAO = new DAO();
            }
        }

    }
}
