// Stand-in for Mono's Sybase ADO.NET client (Mono.Data.SybaseClient.SybaseConnection), which no
// registry serves. It takes the client's connection string and hands each call on to the
// PostgreSQL ODBC driver, which stands in for the ASE server (see stubs/ase-server.sh).
using System.Data;
using System.Data.Common;
using System.Data.Odbc;

namespace Mono.Data.SybaseClient
{
    public class SybaseConnection : DbConnection
    {
        readonly OdbcConnection odbc = new OdbcConnection();
        string connectionString, server, database, user, password;

        /// <param name="connectionString">Server=host,port;Database=...;User ID=...;Password=...</param>
        public SybaseConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = value };
                connectionString = value;
                server = (string)b["Server"];
                database = (string)b["Database"];
                user = (string)b["User ID"];
                password = (string)b["Password"];
            }
        }

        public override string Database { get { return database; } }
        public override string DataSource { get { return server; } }
        /// <summary>
        /// Here the version is the PostgreSQL ODBC driver's, where the Mono client reports the ASE
        /// server's.
        /// </summary>
        public override string ServerVersion { get { return odbc.ServerVersion; } }
        public override ConnectionState State { get { return odbc.State; } }

        public override void Open()
        {
            string[] hostPort = server.Split(',');
            odbc.ConnectionString = "Driver={PostgreSQL Unicode};Server=" + hostPort[0] + ";Port=" + hostPort[1]
                + ";Database=" + database + ";Uid=" + user + ";Pwd=" + password;
            odbc.Open();
        }

        public override void Close()
        {
            odbc.Close();
        }

        /// <summary>Reconnects to the other database.</summary>
        public override void ChangeDatabase(string databaseName)
        {
            database = databaseName;
            Close();
            Open();
        }

        protected override DbCommand CreateDbCommand()
        {
            // Commands are ODBC commands in this stub, where the Mono client gives SybaseCommand
            // objects.
            return odbc.CreateCommand();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return odbc.BeginTransaction(isolationLevel);
        }
    }
}
