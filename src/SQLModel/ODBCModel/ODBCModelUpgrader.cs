/*
 * Compares a Model with a live database and brings the database in line with it. CompareModel
 * picks a reader for the connection's product, reads the server's tables and records a
 * TableComparison per differing table, with column, primary key and index differences as XML
 * elements. UpgradeModel runs that comparison, creates missing tables with their primary key and
 * indexes, and hands changed tables to RebuildTable; extra tables are left untouched. Statements
 * pass through Step, which counts failures in ReturnCode and, unless IgnoreErrors is set, skips
 * every later step once one has failed. The connection decides whether statements run or are
 * printed as a script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SQLModel.Base;
using Index = SQLModel.Base.Index;
using SQLModel.ODBCModel.SybaseASE;

namespace SQLModel.ODBCModel
{
    /// <summary>
    /// Compares a model with a live database, and brings the database to the model: through
    /// DbConnection.Execute, as a script (-generate) or on the server (-apply).
    /// </summary>
    public abstract class ODBCModelUpgrader
    {
        /// <summary>The number of statements that failed.</summary>
        public int ReturnCode = 0;
        /// <summary>
        /// When true, Step keeps executing after a failure; ReturnCode still counts each failure.
        /// </summary>
        public bool IgnoreErrors = false;
        protected DbConnection Conn;
        protected UpgradeOptions Options;
        protected ODBCModelWriter Writer;
        /// <summary>
        /// Set by CompareModel and null until it has run, so subclasses can use it only after a
        /// comparison.
        /// </summary>
        protected ODBCModelReader Reader;

        protected ODBCModelUpgrader(DbConnection conn, UpgradeOptions options)
        {
            Conn = conn;
            Options = options;
            Writer = ODBCModelWriter.ModelWriter(conn, options);
        }

        public static ODBCModelUpgrader ModelUpgrader(DbConnection conn, UpgradeOptions options)
        {
            if (conn.ProductName == "Sybase ASE")
                return new ASEModelUpgrader(conn, options);
            throw new NotSupportedException("No model upgrader for " + conn.ProductName);
        }

        /// <summary>
        /// A null model or database text leaves that attribute out, since XElement ignores null
        /// content.
        /// </summary>
        static XElement Difference(string kind, string name, string status, string model = null, string database = null)
        {
            return new XElement(kind, new XAttribute("name", name), new XAttribute("status", status),
                model == null ? null : new XAttribute("model", model), database == null ? null : new XAttribute("database", database));
        }

        static string Describe(Column c, bool withNull)
        {
            return c.Type + (withNull ? (c.Nullable ? " null" : " not null") : "");
        }

        static string Describe(Index i)
        {
            return (i.Unique ? "unique " : "") + "(" + string.Join(",", i.Columns) + ")";
        }

        /// <summary>
        /// Matches indexes by name, and here column order counts, unlike in Model.Check, so (a,b)
        /// against (b,a) is 'changed'. Names only in the model are 'missing' and names only in the
        /// database are 'extra'.
        /// </summary>
        static void CompareIndexes(string kind, List<Index> model, List<Index> database, List<XElement> differences)
        {
            foreach (Index mi in model)
            {
                Index di = database.Find(i => Parameters.Names.Equals(i.Name, mi.Name));
                if (di == null)
                    differences.Add(Difference(kind, mi.Name, "missing"));
                else if (mi.Unique != di.Unique || !mi.Columns.SequenceEqual(di.Columns, Parameters.Names))
                    differences.Add(Difference(kind, mi.Name, "changed", Describe(mi), Describe(di)));
            }
            foreach (Index di in database)
                if (!model.Exists(i => Parameters.Names.Equals(i.Name, di.Name)))
                    differences.Add(Difference(kind, di.Name, "extra"));
        }

        static List<Index> PrimaryKey(Table t)
        {
            // Wraps the optional primary key as a list of zero or one element so that
            // CompareIndexes treats it like an index; a key named differently on each side shows
            // up as one missing and one extra.
            return t.PrimaryKey == null ? new List<Index>() : new List<Index> { t.PrimaryKey };
        }

        static List<XElement> CompareTable(Table mt, Table dt)
        {
            List<XElement> differences = new List<XElement>();
            foreach (Column mc in mt.Columns)
            {
                Column dc = dt.FindColumn(mc.Name);
                // Types are compared ignoring spaces and case, so 'NUMERIC(10, 2)' equals
                // 'numeric(10,2)'. Nullability appears in both descriptions only when it differs,
                // e.g. 'int null' against 'int not null', while a pure type change gives 'int'
                // against 'bigint'.
                bool nullChanged = dc != null && mc.Nullable != dc.Nullable;
                if (dc == null)
                    differences.Add(Difference("column", mc.Name, "missing"));
                else if (nullChanged || !string.Equals(mc.Type.Replace(" ", ""), dc.Type.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                    differences.Add(Difference("column", mc.Name, "changed", Describe(mc, nullChanged), Describe(dc, nullChanged)));
            }
            foreach (Column dc in dt.Columns)
                if (mt.FindColumn(dc.Name) == null)
                    differences.Add(Difference("column", dc.Name, "extra"));
            CompareIndexes("primarykey", PrimaryKey(mt), PrimaryKey(dt), differences);
            CompareIndexes("index", mt.Indexes, dt.Indexes, differences);
            return differences;
        }

        /// <summary>Compares the model's tables (all the server's tables when options.Full) with the database.</summary>
        public void CompareModel(string database, Model m, ref ModelComparison comparison)
        {
            Reader = ODBCModelReader.ModelReader(Conn, database, Options);
            comparison = new ModelComparison { Database = database };
            // With Full, every server table is read so that extra ones can be listed. Otherwise
            // only the model's tables are looked up by name and owner, and any not found are
            // dropped, so they later count as missing.
            List<Table> server = Options.Full ? Reader.ReadModel().LocalTables
                : m.LocalTables.Select(t => Reader.ReadTable(t.Name, t.Owner)).Where(t => t != null).ToList();
            foreach (Table mt in m.LocalTables)
            {
                Table dt = server.Find(t => Parameters.Names.Equals(t.Name, mt.Name));
                List<XElement> differences = dt == null ? null : CompareTable(mt, dt);
                // Tables that exist and show no differences are left out of the comparison.
                if (dt == null || differences.Count > 0)
                    comparison.Tables.Add(new TableComparison { Name = mt.Name, Status = dt == null ? "missing" : "changed", Model = mt, Database = dt, Differences = differences ?? new List<XElement>() });
            }
            if (Options.Full)
                foreach (Table dt in server)
                    if (m.FindTable(dt.Name) == null)
                        comparison.Tables.Add(new TableComparison { Name = dt.Name, Status = "extra", Database = dt });
        }

        /// <summary>Logs and executes one statement; after a failure, unless IgnoreErrors, it does nothing.</summary>
        protected void Step(string message, string sql)
        {
            // A null statement means there is nothing to do for this step. Once ReturnCode is
            // above zero and IgnoreErrors is off, later steps are skipped without being logged.
            if (sql == null || (ReturnCode > 0 && !IgnoreErrors))
                return;
            SQLModelConsole.WriteLog(LogLevel.PROGRESS, message);
            try
            {
                Conn.Execute(sql);
            }
            catch (Exception e)
            {
                // The exception is caught so that later steps can still decide whether to run;
                // callers see the count.
                ReturnCode++;
                SQLModelConsole.WriteLog(LogLevel.ERROR, message + " failed: " + e.Message);
            }
        }

        protected void CreateIndexes(Table t)
        {
            foreach (string sql in Writer.CreateIndexes(t))
                Step("Creating index on " + t.Name, sql);
        }

        /// <summary>Creates missing tables and rebuilds changed ones; extra tables are left alone.</summary>
        public void UpgradeModel(string database, Model m, ref ModelComparison comparison)
        {
            CompareModel(database, m, ref comparison);
            // Written only on a read-only connection, where Execute prints it at the head of the
            // script. It bypasses Step, so it is neither logged as progress nor counted.
            if (Options.UseDatabase && Conn.Readonly)
                Conn.Execute(Writer.UseDatabase(database));
            foreach (TableComparison c in comparison.Tables)
            {
                if (c.Status == "missing")
                {
                    // The table must exist before its primary key and indexes can be created; if
                    // creating it fails, the following steps are skipped unless IgnoreErrors is
                    // set.
                    Step("Creating table " + c.Name, Writer.CreateTable(c.Model));
                    Step("Creating primary key of " + c.Name, Writer.CreatePrimaryKey(c.Model));
                    CreateIndexes(c.Model);
                }
                else if (c.Status == "changed")
                    RebuildTable(c);
            }
        }

        /// <summary>Rebuilds a changed table as the model has it, keeping its rows in the common columns.</summary>
        protected abstract void RebuildTable(TableComparison c);
    }
}
