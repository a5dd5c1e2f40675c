/*
 * Reads and writes the model's XML form: a model element holding table elements, each with column,
 * primarykey, index, foreignkey and row children. The reader fills a Model but does not call Bind,
 * so foreign keys have no RefTable until the caller binds them. The writer builds the same shape,
 * either with all tables in one document or as one file per table. Each such file wraps its table
 * in its own model element, so it reads back as a complete model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SQLModel.Base
{
    /// <summary>Reads a model in the XML format of -input, -extract and -split.</summary>
    public class XMLModelReader
    {
        static List<string> List(XElement e, string attribute)
        {
            // Splits a comma list, trimming the entries and dropping empty ones; e.g. columns=' a,
            // ,b' gives [a, b], and a missing attribute gives an empty list.
            return ((string)e.Attribute(attribute) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        static Index ReadIndex(XElement e)
        {
            // An absent unique attribute reads as false.
            return new Index { Name = (string)e.Attribute("name"), Unique = (bool?)e.Attribute("unique") ?? false, Columns = List(e, "columns") };
        }

        public Model Read(TextReader input)
        {
            XElement root = XElement.Load(input);
            Model m = new Model((string)root.Attribute("name"));
            foreach (XElement te in root.Elements("table"))
            {
                Table t = new Table { Name = (string)te.Attribute("name"), Owner = (string)te.Attribute("owner") };
                foreach (XElement e in te.Elements("column"))
                    t.Columns.Add(new Column { Name = (string)e.Attribute("name"), Type = (string)e.Attribute("type"), Nullable = (bool?)e.Attribute("nullable") ?? true });
                XElement pk = te.Element("primarykey");
                if (pk != null)
                {
                    t.PrimaryKey = ReadIndex(pk);
                    // Set after ReadIndex so a primary key is unique whatever its XML says; the
                    // writer writes no unique attribute for it.
                    t.PrimaryKey.Unique = true;
                }
                foreach (XElement e in te.Elements("index"))
                    t.Indexes.Add(ReadIndex(e));
                foreach (XElement e in te.Elements("foreignkey"))
                    t.ForeignKeys.Add(new ForeignKey { Name = (string)e.Attribute("name"), References = (string)e.Attribute("references"), Columns = List(e, "columns"), RefColumns = List(e, "refcolumns") });
                foreach (XElement e in te.Elements("row"))
                    t.Rows.Add(e.Elements("value").Select(v => (bool?)v.Attribute("null") == true ? null : v.Value).ToList());
                m.LocalTables.Add(t);
            }
            return m;
        }
    }

    /// <summary>Writes a model in the XML format that XMLModelReader reads.</summary>
    public class XMLModelWriter
    {
        static XElement Element(Model m, IEnumerable<Table> tables)
        {
            // XElement skips null content, so owner and primarykey appear only when they are set,
            // and m.Name falls back to an empty attribute.
            return new XElement("model", new XAttribute("name", m.Name ?? ""), tables.Select(t =>
                new XElement("table", new XAttribute("name", t.Name), t.Owner == null ? null : new XAttribute("owner", t.Owner),
                    t.Columns.Select(c => new XElement("column", new XAttribute("name", c.Name), new XAttribute("type", c.Type), new XAttribute("nullable", c.Nullable ? "true" : "false"))),
                    t.PrimaryKey == null ? null : new XElement("primarykey", new XAttribute("name", t.PrimaryKey.Name), new XAttribute("columns", string.Join(",", t.PrimaryKey.Columns))),
                    t.Indexes.Select(i => new XElement("index", new XAttribute("name", i.Name), new XAttribute("unique", i.Unique ? "true" : "false"), new XAttribute("columns", string.Join(",", i.Columns)))),
                    t.ForeignKeys.Select(f => new XElement("foreignkey", new XAttribute("name", f.Name), new XAttribute("references", f.References),
                        new XAttribute("columns", string.Join(",", f.Columns)), new XAttribute("refcolumns", string.Join(",", f.RefColumns)))),
                    t.Rows.Select(r => new XElement("row", r.Select(v => v == null ? new XElement("value", new XAttribute("null", "true")) : new XElement("value", v)))))));
        }

        public void WriteModel(Model m, TextWriter output)
        {
            output.WriteLine(Element(m, m.LocalTables).ToString());
        }

        /// <summary>Writes one file per table, named after it, into the current folder.</summary>
        public void WriteModelToFiles(Model m)
        {
            foreach (Table t in m.LocalTables)
            {
                SQLModelConsole.WriteLog(LogLevel.PROGRESS, "Writing " + t.Name + ".xml");
                // The file is named after the table plus .xml and goes into the current folder,
                // not OutputPath; an existing file is overwritten.
                File.WriteAllText(t.Name + ".xml", Element(m, new[] { t }).ToString() + "\n");
            }
        }
    }
}
