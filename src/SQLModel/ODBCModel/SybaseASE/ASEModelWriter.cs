/*
 * Builds Transact-SQL text by joining the model's names and types as given, with no quoting or
 * escaping.
 */
using System.Collections.Generic;
using System.Linq;
using SQLModel.Base;

namespace SQLModel.ODBCModel.SybaseASE
{
    /// <summary>Sybase ASE Transact-SQL for a model's tables, primary keys and indexes.</summary>
    public class ASEModelWriter : ODBCModelWriter
    {
        public ASEModelWriter(DbConnection conn, UpgradeOptions options) : base(conn, options)
        {
        }

        public override string UseDatabase(string database)
        {
            return "use " + database;
        }

        public override string CreateTable(Table t)
        {
            // Puts each column on its own line with an explicit null or not null. For example, a
            // nullable varchar(40) column named name gives "    name varchar(40) null".
            return "create table " + t.Name + " (\n"
                + string.Join(",\n", t.Columns.Select(c => "    " + c.Name + " " + c.Type + (c.Nullable ? " null" : " not null"))) + "\n)";
        }

        public override string CreatePrimaryKey(Table t)
        {
            // Gives null, not a statement, when the model table has no primary key.
            return t.PrimaryKey == null ? null
                : "alter table " + t.Name + " add constraint " + t.PrimaryKey.Name + " primary key (" + string.Join(", ", t.PrimaryKey.Columns) + ")";
        }

        public override List<string> CreateIndexes(Table t)
        {
            // Gives one statement per index, in model order, and adds "unique " only for unique
            // ones.
            return t.Indexes.Select(i => "create " + (i.Unique ? "unique " : "") + "index " + i.Name + " on " + t.Name
                + " (" + string.Join(", ", i.Columns) + ")").ToList();
        }
    }
}
