/*
 * Turns a Model into a small set of static HTML pages. XMLConfigReader can fill an HTMLConfig from
 * an XML file, and when Config is set, HTMLModelWriter uses it for every page's title and
 * stylesheet link. Write creates the output folder, writes index.html with each table as a link,
 * then writes one page per table with sections for columns, primary key, indexes and foreign keys.
 * Every page goes through WritePage, which builds the head and headings, logs the path at PROGRESS
 * and writes the file under OutputPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace SQLModel.Base
{
    /// <summary>What -config sets for the documentation: the title of each page and its stylesheet.</summary>
    public class HTMLConfig
    {
        public string Title;
        public string Stylesheet;

        public override string ToString()
        {
            return "HTML configuration: title '" + Title + "', stylesheet '" + Stylesheet + "'";
        }
    }

    /// <summary>Reads &lt;config&gt;&lt;title/&gt;&lt;stylesheet/&gt;&lt;/config&gt;.</summary>
    public class XMLConfigReader
    {
        public HTMLConfig HTMLConfig;

        public void Read(string path)
        {
            XElement root = XElement.Load(path);
            // A missing title or stylesheet element casts to null, which WritePage treats as
            // unset: the page heading then serves as the title and no stylesheet link is written.
            HTMLConfig = new HTMLConfig { Title = (string)root.Element("title"), Stylesheet = (string)root.Element("stylesheet") };
        }
    }

    /// <summary>Writes index.html and one page per table into OutputPath.</summary>
    public class HTMLModelWriter
    {
        public HTMLConfig Config;
        public string OutputPath = ".";

        static string H(string s)
        {
            return WebUtility.HtmlEncode(s);
        }

        static string Link(string table)
        {
            // The href is percent-escaped so a name with spaces still reaches its page, then
            // HTML-encoded for the attribute; e.g. table 'a b' links to a%20b.html, which a
            // browser resolves to the file 'a b.html' that Write creates.
            return "<a href=\"" + H(Uri.EscapeDataString(table)) + ".html\">" + H(table) + "</a>";
        }

        void WritePage(string file, string heading, string body)
        {
            // A configured title replaces the heading in both the title tag and the h1, while the
            // heading still goes into the h2, so the pages still differ from one another.
            string title = Config != null && Config.Title != null ? Config.Title : heading;
            StringBuilder page = new StringBuilder("<html><head><title>" + H(title) + "</title>");
            if (Config != null && Config.Stylesheet != null)
                page.Append("<link rel=\"stylesheet\" href=\"" + H(Config.Stylesheet) + "\"/>");
            page.Append("</head><body>\n<h1>" + H(title) + "</h1>\n<h2>" + H(heading) + "</h2>\n" + body + "</body></html>\n");
            string path = Path.Combine(OutputPath, file);
            SQLModelConsole.WriteLog(LogLevel.PROGRESS, "Writing " + path);
            File.WriteAllText(path, page.ToString());
        }

        static string Row(string tag, string[] cells)
        {
            // Cells are inserted as given, so callers encode text first: H and Columns do so,
            // while Link output and fixed words such as 'null' go in as they are.
            return "<tr>" + string.Concat(cells.Select(c => "<" + tag + ">" + c + "</" + tag + ">")) + "</tr>\n";
        }

        static string Section(string title, IEnumerable<string[]> rows, params string[] header)
        {
            return "<h3>" + title + "</h3>\n<table>\n" + Row("th", header) + string.Concat(rows.Select(r => Row("td", r))) + "</table>\n";
        }

        static string Columns(List<string> columns)
        {
            return H(string.Join(", ", columns));
        }

        public void Write(Model m)
        {
            Directory.CreateDirectory(OutputPath);
            WritePage("index.html", "Model " + m.Name, "<ul>\n" + string.Concat(m.LocalTables.Select(t => "<li>" + Link(t.Name) + "</li>\n")) + "</ul>\n");
            foreach (Table t in m.LocalTables)
            {
                // The primary key is wrapped in a one-element array and filtered, so a table
                // without one still gets a Primary key section with only its header row. A foreign
                // key links to its table's page only when Bind has set RefTable; otherwise it
                // shows the plain encoded References name.
                string body = Section("Columns", t.Columns.Select(c => new[] { H(c.Name), H(c.Type), c.Nullable ? "null" : "not null" }), "Name", "Type", "Null")
                    + Section("Primary key", new[] { t.PrimaryKey }.Where(k => k != null).Select(k => new[] { H(k.Name), Columns(k.Columns) }), "Name", "Columns")
                    + Section("Indexes", t.Indexes.Select(i => new[] { H(i.Name), i.Unique ? "yes" : "no", Columns(i.Columns) }), "Name", "Unique", "Columns")
                    + Section("Foreign keys", t.ForeignKeys.Select(f => new[] { H(f.Name), Columns(f.Columns),
                        (f.RefTable != null ? Link(f.RefTable.Name) : H(f.References)) + " (" + Columns(f.RefColumns) + ")" }), "Name", "Columns", "References")
                    + "<p><a href=\"index.html\">" + H(m.Name) + "</a></p>\n";
                WritePage(t.Name + ".html", "Table " + t.Name, body);
            }
        }
    }
}
