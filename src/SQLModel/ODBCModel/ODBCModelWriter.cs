/*
 * Picks the writer for the connection's product and sends a model's DDL through Conn.Execute. Each
 * table gets its create statement, then its primary key if it has one, then each index statement.
 * The key and indexes come after the table they act on. Other objects run from their own text.
 */
using System;
using System.Collections.Generic;
using SQLModel.Base;
using SQLModel.ODBCModel.SybaseASE;

namespace SQLModel.ODBCModel
{
    /// <summary>
    /// Writes a model's DDL through DbConnection.Execute: as a script on a read-only connection,
    /// on the server otherwise. The upgrader reuses its statements.
    /// </summary>
    public abstract class ODBCModelWriter
    {
        protected DbConnection Conn;
        protected UpgradeOptions Options;

        protected ODBCModelWriter(DbConnection conn, UpgradeOptions options)
        {
            Conn = conn;
            Options = options;
        }

        public static ODBCModelWriter ModelWriter(DbConnection conn, UpgradeOptions options)
        {
            // Only "Sybase ASE" has a writer; any other product name, null included, throws.
            if (conn.ProductName == "Sybase ASE")
                return new ASEModelWriter(conn, options);
            throw new NotSupportedException("No model writer for " + conn.ProductName);
        }

        public abstract string UseDatabase(string database);
        public abstract string CreateTable(Table t);
        /// <summary>The primary key statement, or null when the table has none.</summary>
        public abstract string CreatePrimaryKey(Table t);
        public abstract List<string> CreateIndexes(Table t);

        public void CreateModel(Model m)
        {
            // The use statement is emitted only into a read-only script; a live connection keeps
            // its current database.
            if (Options.UseDatabase && Conn.Readonly)
                Conn.Execute(UseDatabase(m.Name));
            foreach (Table t in m.LocalTables)
                CreateObject(t);
        }

        public void CreateObject(DatabaseObject o)
        {
            Table t = o as Table;
            if (t == null)
            {
                Conn.Execute(o.Text);
                return;
            }
            Conn.Execute(CreateTable(t));
            // CreatePrimaryKey returns null for a table without a key, so the call is skipped
            // rather than executing null.
            if (t.PrimaryKey != null)
                Conn.Execute(CreatePrimaryKey(t));
            foreach (string sql in CreateIndexes(t))
                Conn.Execute(sql);
        }
    }
}
