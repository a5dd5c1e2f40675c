using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using SQLModel.Base;

namespace SQLModel.ODBCModel
{
    /// <summary>
    /// A connection to a server. Queries always run; Execute writes its statement as a script when
    /// the connection is read-only, and runs it otherwise.
    /// </summary>
    public abstract class DbConnection
    {
        public bool Readonly;
        public string ProductName;
        protected System.Data.Common.DbConnection Connection;

        protected DbConnection(System.Data.Common.DbConnection connection, bool readwrite)
        {
            Connection = connection;
            Readonly = !readwrite;
        }

        DbCommand Command(string sql, object[] values)
        {
            DbCommand cmd = Connection.CreateCommand();
            cmd.CommandText = sql;
            foreach (object v in values)
            {
                DbParameter p = cmd.CreateParameter();
                p.Value = v ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>Runs a query with ? parameters and returns its rows, NULL as null.</summary>
        public List<object[]> Query(string sql, params object[] values)
        {
            SQLModelConsole.WriteLog(LogLevel.DEBUG, sql);
            List<object[]> rows = new List<object[]>();
            using (DbCommand cmd = Command(sql, values))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    object[] row = new object[r.FieldCount];
                    r.GetValues(row);
                    rows.Add(Array.ConvertAll(row, v => v is DBNull ? null : v));
                }
            return rows;
        }

        public void Execute(string sql)
        {
            if (Readonly)
            {
                SQLModelConsole.Out.WriteLine(sql);
                SQLModelConsole.Out.WriteLine("go");
                return;
            }
            SQLModelConsole.WriteLog(LogLevel.DEBUG, sql);
            using (DbCommand cmd = Command(sql, new object[0]))
                cmd.ExecuteNonQuery();
        }
    }

    /// <summary>A connection through an ODBC data source.</summary>
    public class DsnConnection : DbConnection
    {
        public DsnConnection(string dsn, string user, string password, string database, string appName, bool readwrite)
            : base(new OdbcConnection("DSN=" + dsn + ";UID=" + user + ";PWD=" + password + ";DATABASE=" + database), readwrite)
        {
            Connection.Open();
            ProductName = "Sybase ASE";
        }

        /// <summary>Wraps an open connection; with null it has no server and only writes scripts.</summary>
        public DsnConnection(OdbcConnection connection, bool readwrite) : base(connection, readwrite)
        {
        }
    }
}
