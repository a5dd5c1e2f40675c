/*
 * Holds the in-memory schema: tables with columns, a primary key, indexes, foreign keys and
 * optional data rows. Every name lookup goes through Parameters.Names, so case sensitivity follows
 * the server. Bind must run after the tables are loaded, because it resolves each foreign key's
 * referenced table by name, and Check reports any key whose RefTable is unset as referencing a
 * missing table. Check and CheckCase never stop at a problem: each one is logged at ERROR and
 * counted in ErrorCount, which callers read after the calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace SQLModel.Base
{
    /// <summary>Views, procedures and triggers are kept as their Text.</summary>
    public class DatabaseObject
    {
        public string Name;
        public string Owner;
        public string Text;
    }

    public class Column
    {
        public string Name;
        public string Type;
        public bool Nullable;
    }

    /// <summary>An index, or a table's primary key (Unique is then true).</summary>
    public class Index
    {
        public string Name;
        public bool Unique;
        public List<string> Columns = new List<string>();
    }

    public class ForeignKey
    {
        public string Name;
        public string References;
        public List<string> Columns = new List<string>();
        public List<string> RefColumns = new List<string>();
        public Table RefTable;
    }

    public class Table : DatabaseObject
    {
        public List<Column> Columns = new List<Column>();
        public Index PrimaryKey;
        public List<Index> Indexes = new List<Index>();
        public List<ForeignKey> ForeignKeys = new List<ForeignKey>();
        /// <summary>One value per column, in column order; null stands for NULL.</summary>
        public List<List<string>> Rows = new List<List<string>>();

        public Column FindColumn(string name)
        {
            // Returns the first column whose name matches under Parameters.Names, or null; with
            // IgnoreCase on, 'ID' finds 'id'.
            return Columns.Find(c => Parameters.Names.Equals(c.Name, name));
        }
    }

    public class Model
    {
        public string Name;
        public List<Table> LocalTables = new List<Table>();
        /// <summary>
        /// Each Error call increments this count and nothing here resets it, so it adds up over
        /// Check and CheckCase.
        /// </summary>
        public int ErrorCount = 0;

        public Model(string name)
        {
            Name = name;
        }

        public Table FindTable(string name)
        {
            return LocalTables.Find(t => Parameters.Names.Equals(t.Name, name));
        }

        public void Bind()
        {
            // Every RefTable is reassigned, and becomes null when References names no local table,
            // so calling Bind again after edits gives consistent links.
            foreach (Table t in LocalTables)
                foreach (ForeignKey fk in t.ForeignKeys)
                    fk.RefTable = FindTable(fk.References);
        }

        void Error(string message)
        {
            ErrorCount++;
            SQLModelConsole.WriteLog(LogLevel.ERROR, message);
        }

        void CheckTwice(string what, IEnumerable<string> names)
        {
            // Null names are dropped before grouping, so unnamed keys are never reported as
            // duplicates; e.g. index names ix, IX and ix form one group of 3 under IgnoreCase, but
            // a group of 2 without it.
            foreach (var g in names.Where(n => n != null).GroupBy(n => n, Parameters.Names))
                if (g.Count() > 1)
                    Error(what + " name " + g.First() + " is used " + g.Count() + " times");
        }

        void CheckColumns(Table t, string what, IEnumerable<string> columns)
        {
            foreach (string c in columns)
                if (t.FindColumn(c) == null)
                    Error("Table " + t.Name + ": " + what + " names column " + c + ", which the table lacks");
        }

        static bool SameColumns(List<string> a, List<string> b)
        {
            // Needs equal counts and no element of a outside b, so order is ignored: (a,b) matches
            // (b,a).
            return a.Count == b.Count && !a.Except(b, Parameters.Names).Any();
        }

        /// <summary>Reports, at ERROR, each key, index or name that does not fit.</summary>
        public void Check()
        {
            CheckTwice("Table", LocalTables.Select(t => t.Name));
            foreach (Table t in LocalTables)
            {
                CheckTwice("Table " + t.Name + ": column", t.Columns.Select(c => c.Name));
                // Indexes, foreign keys and the primary key share one set of names per table; an
                // absent primary key contributes null, which CheckTwice drops.
                CheckTwice("Table " + t.Name + ": key or index",
                    t.Indexes.Select(i => i.Name).Concat(t.ForeignKeys.Select(f => f.Name))
                        .Append(t.PrimaryKey == null ? null : t.PrimaryKey.Name));
                if (t.PrimaryKey != null)
                    CheckColumns(t, "primary key " + t.PrimaryKey.Name, t.PrimaryKey.Columns);
                foreach (Index i in t.Indexes)
                    CheckColumns(t, "index " + i.Name, i.Columns);
                foreach (ForeignKey fk in t.ForeignKeys)
                {
                    string what = "foreign key " + fk.Name;
                    CheckColumns(t, what, fk.Columns);
                    // A count mismatch is reported, but the checks of the same key carry on.
                    if (fk.Columns.Count != fk.RefColumns.Count)
                        Error("Table " + t.Name + ": " + what + " has " + fk.Columns.Count + " columns but references " + fk.RefColumns.Count);
                    Table r = fk.RefTable;
                    if (r == null)
                    {
                        Error("Table " + t.Name + ": " + what + " references missing table " + fk.References);
                        // With no referenced table there are no columns to check against, so the
                        // remaining checks of this key are skipped.
                        continue;
                    }
                    CheckColumns(r, what + " of table " + t.Name, fk.RefColumns);
                    // The referenced columns must match, in any order, either the target's primary
                    // key or one of its unique indexes; e.g. referencing (b,a) against a primary
                    // key (a,b) passes.
                    if (!(r.PrimaryKey != null && SameColumns(r.PrimaryKey.Columns, fk.RefColumns))
                        && !r.Indexes.Exists(i => i.Unique && SameColumns(i.Columns, fk.RefColumns)))
                        Error("Table " + t.Name + ": " + what + " references columns of " + r.Name + " that are neither its primary key nor a unique index");
                }
            }
        }

        void CheckCase(string what, string name, bool lower)
        {
            // Null names are skipped, and names without letters pass in both modes, since ToLower
            // and ToUpper leave them unchanged.
            if (name != null && name != (lower ? name.ToLower() : name.ToUpper()))
                Error(what + " " + name + " is not in " + (lower ? "lower" : "upper") + " case");
        }

        /// <summary>Reports, at ERROR, each table, column, key and index name not wholly in lower (or upper) case.</summary>
        public void CheckCase(bool lower)
        {
            foreach (Table t in LocalTables)
            {
                CheckCase("Table", t.Name, lower);
                foreach (Column c in t.Columns)
                    CheckCase("Table " + t.Name + ": column", c.Name, lower);
                if (t.PrimaryKey != null)
                    CheckCase("Table " + t.Name + ": primary key", t.PrimaryKey.Name, lower);
                foreach (Index i in t.Indexes)
                    CheckCase("Table " + t.Name + ": index", i.Name, lower);
                foreach (ForeignKey fk in t.ForeignKeys)
                    CheckCase("Table " + t.Name + ": foreign key", fk.Name, lower);
            }
        }
    }
}
