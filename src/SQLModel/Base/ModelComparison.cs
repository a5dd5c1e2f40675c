using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SQLModel.Base
{
    /// <summary>One table that differs: "missing" (in the model only), "extra" (on the server only) or "changed".</summary>
    public class TableComparison
    {
        public string Name;
        public string Status;
        public Table Model;
        public Table Database;
        /// <summary>The column, primary key and index differences of a changed table.</summary>
        public List<XElement> Differences = new List<XElement>();
    }

    /// <summary>What CompareModel found between a model and a database; tables that match are left out.</summary>
    public class ModelComparison
    {
        public string Database;
        public List<TableComparison> Tables = new List<TableComparison>();

        public void XmlComparison(TextWriter output)
        {
            output.WriteLine(new XElement("comparison", new XAttribute("database", Database ?? ""),
                Tables.Select(t => new XElement("table", new XAttribute("name", t.Name), new XAttribute("status", t.Status), t.Differences))).ToString());
        }
    }
}
