// Stand-in for the DNN platform (assembly DotNetNuke), which no registry serves: the data layer.
// Each call runs the named stored procedure on MariaDB, its arguments passed in order.
using System;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace DotNetNuke.Data
{
    public class DataProvider
    {
        static readonly DataProvider _instance = new DataProvider();
        readonly string _connectionString;

        DataProvider()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["SiteSqlServer"];
            _connectionString = settings == null ? null : settings.ConnectionString;
        }

        public static DataProvider Instance()
        {
            return _instance;
        }

        /// <summary>
        /// The connection string named SiteSqlServer, as in DNN.
        /// </summary>
        public string ConnectionString
        {
            get { return _connectionString; }
        }

        public void ExecuteNonQuery(string procedureName, params object[] commandParameters)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                CreateCommand(connection, procedureName, commandParameters).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null or DBNull gives default(T); any other value is converted to T.
        /// </summary>
        public T ExecuteScalar<T>(string procedureName, params object[] commandParameters)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                object value = CreateCommand(connection, procedureName, commandParameters).ExecuteScalar();
                if (value == null || value == DBNull.Value)
                {
                    return default(T);
                }
                return (T)Convert.ChangeType(value, typeof(T));
            }
        }

        /// <summary>
        /// The connection closes with the reader.
        /// </summary>
        public IDataReader ExecuteReader(string procedureName, params object[] commandParameters)
        {
            var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            return CreateCommand(connection, procedureName, commandParameters).ExecuteReader(CommandBehavior.CloseConnection);
        }

        static MySqlCommand CreateCommand(MySqlConnection connection, string procedureName, object[] commandParameters)
        {
            var command = connection.CreateCommand();
            var names = new string[commandParameters.Length];
            for (int i = 0; i < commandParameters.Length; i++)
            {
                names[i] = "@p" + i;
                command.Parameters.AddWithValue(names[i], commandParameters[i] ?? DBNull.Value);
            }
            command.CommandText = "CALL `" + procedureName.Replace("`", "``") + "`(" + string.Join(", ", names) + ")";
            return command;
        }
    }
}
