using System;
using System.IO;
using System.Linq;
using Mono.Data.SybaseClient;

namespace SQLModel.ODBCModel.SybaseASE
{
    /// <summary>A connection through the Sybase ADO.NET client, to host,port or to a server named in the interfaces file.</summary>
    public class AseMonoConnection : DbConnection
    {
        public AseMonoConnection(string dsn, string user, string password, string database, string appName, bool readwrite, string interfacesFile)
            : base(new SybaseConnection("Server=" + ServerAddress(dsn, interfacesFile) + ";Database=" + database + ";User ID=" + user + ";Password=" + password), readwrite)
        {
            Connection.Open();
            ProductName = "Sybase ASE";
        }

        /// <summary>host,port as it is; otherwise the host,port of the [dsn] section's query= line in sql.ini.</summary>
        static string ServerAddress(string dsn, string interfacesFile)
        {
            if (dsn.Contains(","))
                return dsn;
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(interfacesFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                    inSection = string.Equals(line, "[" + dsn + "]", StringComparison.OrdinalIgnoreCase);
                else if (inSection && line.StartsWith("query", StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                    return string.Join(",", line.Substring(line.IndexOf('=') + 1).Split(',').Skip(1).Select(s => s.Trim()));
            }
            throw new Exception("Server " + dsn + " not found in " + interfacesFile);
        }

        /// <summary>Moves the connection to another database; unless forced, only when it is elsewhere.</summary>
        public void ChangeDatabase(string database, bool force)
        {
            if (force || Connection.Database != database)
                Connection.ChangeDatabase(database);
        }
    }
}
