/*
 * Checks a database's rows against the model's keys, writing each finding as a line on
 * SQLModelConsole.Out and ending with the total. For each model table it first looks the table up
 * in sysobjects and skips the key checks when the table is absent. It then queries for primary key
 * values held by several rows and for foreign key values with no matching referenced row.
 */
using System.Linq;
using SQLModel.Base;

namespace SQLModel.ODBCModel.SybaseASE
{
    /// <summary>Checks a database's rows against the model's primary and foreign keys (-checkdb).</summary>
    public class ASEModelChecker
    {
        DbConnection Conn;
        string Database;
        int findings;

        public ASEModelChecker(DbConnection conn, string database)
        {
            Conn = conn;
            Database = database;
        }

        void Finding(string line)
        {
            SQLModelConsole.Out.WriteLine(line);
            findings++;
        }

        /// <summary>Writes a line on SQLModelConsole.Out per finding, then the count of findings.</summary>
        public void Check(Model m)
        {
            // Reset so that each Check call reports its own total.
            findings = 0;
            foreach (Table t in m.LocalTables)
            {
                if (Conn.Query("select id from sysobjects where type = ? and name = ?", "U", t.Name).Count == 0)
                {
                    Finding("Table " + t.Name + " is missing in database " + Database);
                    continue;
                }
                if (t.PrimaryKey != null)
                {
                    string key = string.Join(", ", t.PrimaryKey.Columns);
                    // Groups on the key columns and keeps the groups with more than one row; e.g.
                    // two rows with id 7 give one finding showing (7).
                    foreach (object[] row in Conn.Query("select " + key + " from " + t.Name + " group by " + key + " having count(*) > 1"))
                        Finding("Table " + t.Name + ": primary key " + t.PrimaryKey.Name + " value (" + string.Join(", ", row) + ") is held by more than one row");
                }
                foreach (ForeignKey fk in t.ForeignKeys)
                    foreach (object[] row in Conn.Query("select " + string.Join(", ", fk.Columns.Select(c => "c." + c)) + " from " + t.Name + " c where "
                        + string.Join(" and ", fk.Columns.Select(c => "c." + c + " is not null")) + " and not exists (select 1 from " + fk.References + " p where "
                        + string.Join(" and ", fk.Columns.Select((c, i) => "p." + fk.RefColumns[i] + " = c." + c)) + ")"))
                        Finding("Table " + t.Name + ": foreign key " + fk.Name + " value (" + string.Join(", ", row) + ") has no match in " + fk.References);
            }
            SQLModelConsole.Out.WriteLine(findings + " findings");
        }
    }
}
