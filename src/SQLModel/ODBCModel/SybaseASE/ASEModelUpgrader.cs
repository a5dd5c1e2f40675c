/*
 * Rebuilds a table whose model differs from the database by copying it into a holding table named
 * after it plus "_old", dropping it, recreating it with its primary key from the model, copying
 * back the shared columns and dropping the copy. Trigger text is read before the drop so the
 * triggers can be recreated afterwards. Each statement goes through Step in the fixed order below.
 */
using System.Collections.Generic;
using System.Linq;
using SQLModel.Base;

namespace SQLModel.ODBCModel.SybaseASE
{
    /// <summary>Rebuilds a changed Sybase ASE table through a holding copy, keeping its rows and triggers.</summary>
    public class ASEModelUpgrader : ODBCModelUpgrader
    {
        public ASEModelUpgrader(DbConnection conn, UpgradeOptions options) : base(conn, options)
        {
        }

        protected override void RebuildTable(TableComparison c)
        {
            Table t = c.Model;
            string old = t.Name + "_old";
            // With NoTriggers nothing is read, so no trigger is recreated.
            List<string> triggers = Options.NoTriggers ? new List<string>() : Reader.ReadTriggers(c.Database);
            // Lists the model's columns that the database table also has, in model order. For
            // example, model pub (id, name, city) against database pub (id, name) gives "id,
            // name". When no column is shared the result is empty and the transfer is skipped.
            string common = string.Join(", ", t.Columns.Where(col => c.Database.FindColumn(col.Name) != null).Select(col => col.Name));

            Step("Copying " + t.Name + " to " + old, "select * into " + old + " from " + t.Name);
            Step("Dropping table " + t.Name, "drop table " + t.Name);
            Step("Creating table " + t.Name, Writer.CreateTable(t));
            Step("Creating primary key of " + t.Name, Writer.CreatePrimaryKey(t));
            // IdxPostXfer moves index creation from before the data transfer to after it.
            if (!Options.IdxPostXfer)
                CreateIndexes(t);
            if (common != "")
                Step("Transferring data of " + t.Name, "insert into " + t.Name + " (" + common + ") select " + common + " from " + old);
            if (Options.IdxPostXfer)
                CreateIndexes(t);
            foreach (string trigger in triggers)
                Step("Creating trigger of " + t.Name, trigger);
            Step("Dropping table " + old, "drop table " + old);
        }
    }
}
