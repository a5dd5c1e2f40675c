using System;
using System.Collections.Generic;
using SQLModel.Base;
using SQLModel.ODBCModel.SybaseASE;

namespace SQLModel.ODBCModel
{
    /// <summary>Reads a model from a live database.</summary>
    public abstract class ODBCModelReader
    {
        protected DbConnection Conn;
        protected string Database;
        protected UpgradeOptions Options;

        protected ODBCModelReader(DbConnection conn, string database, UpgradeOptions options)
        {
            Conn = conn;
            Database = database;
            Options = options;
        }

        public static ODBCModelReader ModelReader(DbConnection conn, string database, UpgradeOptions options)
        {
            if (conn.ProductName == "Sybase ASE")
                return new ASEModelReader(conn, database, options);
            throw new NotSupportedException("No model reader for " + conn.ProductName);
        }

        public abstract Model ReadModel();

        /// <summary>Reads a table, of that owner when one is given; null when there is none.</summary>
        public abstract Table ReadTable(string name, string owner);

        /// <summary>Reads a table, view, procedure or trigger; throws when there is none.</summary>
        public abstract DatabaseObject ReadObject(string name);

        /// <summary>The create statements of a table's triggers.</summary>
        public abstract List<string> ReadTriggers(Table table);
    }
}
