/*
 * Reads tables and other objects from the server's system tables: sysobjects for objects and
 * owners, syscolumns and systypes for columns, sysindexes with index_col for index keys, and
 * syscomments for object text. ReadModel lists every user table by name and reads each one through
 * ReadTable, which also copies the rows as strings when ExtractData is set. The static helpers
 * tell the caller whether the session runs as dbo and whether the server treats 'A' and 'a' as
 * equal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SQLModel.Base;
using Index = SQLModel.Base.Index;

namespace SQLModel.ODBCModel.SybaseASE
{
    /// <summary>Reads a model from the system tables of a Sybase ASE database.</summary>
    public class ASEModelReader : ODBCModelReader
    {
        public ASEModelReader(DbConnection conn, string database, UpgradeOptions options) : base(conn, database, options)
        {
        }

        public static bool RunAsDBO(DbConnection conn)
        {
            return (string)conn.Query("select user_name()")[0][0] == "dbo";
        }

        public static bool ServerIgnoresCase(DbConnection conn)
        {
            // The server itself evaluates the comparison, so the result follows its own string
            // comparison; 1 means names should be matched ignoring case.
            return Convert.ToInt32(conn.Query("select case when 'A' = 'a' then 1 else 0 end")[0][0]) == 1;
        }

        public override Model ReadModel()
        {
            Model m = new Model(Database);
            foreach (object[] row in Conn.Query("select name, user_name(uid) from sysobjects where type = ? order by name", "U"))
                m.LocalTables.Add(ReadTable((string)row[0], (string)row[1]));
            return m;
        }

        static string TypeName(string type, object length, object prec, object scale)
        {
            // Character and binary types carry their length; other types carry precision and scale
            // when precision is set. For example, varchar of length 30 gives varchar(30), numeric
            // 10,2 gives numeric(10,2), and int stays int.
            if (type.EndsWith("char") || type.EndsWith("binary"))
                return type + "(" + length + ")";
            return prec == null ? type : type + "(" + prec + "," + scale + ")";
        }

        public override Table ReadTable(string name, string owner)
        {
            // Without an owner, the first row returned is taken, whatever its owner.
            List<object[]> found = owner == null
                ? Conn.Query("select id, name, user_name(uid) from sysobjects where type = ? and name = ?", "U", name)
                : Conn.Query("select id, name, user_name(uid) from sysobjects where type = ? and name = ? and user_name(uid) = ?", "U", name, owner);
            if (found.Count == 0)
                return null;
            object id = found[0][0];
            Table t = new Table { Name = (string)found[0][1], Owner = (string)found[0][2] };
            foreach (object[] c in Conn.Query("select c.name, t.name, c.length, c.prec, c.scale, c.status from syscolumns c, systypes t "
                + "where c.id = ? and c.usertype = t.usertype order by c.colid", id))
                t.Columns.Add(new Column { Name = (string)c[0], Type = TypeName((string)c[1], c[2], c[3], c[4]), Nullable = (Convert.ToInt32(c[5]) & 8) != 0 });
            // Index ids 1 to 250 are read. Status flag 2 sets Unique, and flag 2048 makes the
            // index the primary key, kept apart from Indexes.
            foreach (object[] i in Conn.Query("select indid, name, status from sysindexes where id = ? and indid between 1 and 250 order by indid", id))
            {
                int status = Convert.ToInt32(i[2]);
                Index index = new Index { Name = (string)i[1], Unique = (status & 2) != 0 };
                // index_col is asked for key positions from 1 upward, one query per column, until
                // it returns null.
                for (int keyn = 1; ; keyn++)
                {
                    string column = (string)Conn.Query("select index_col(?, ?, ?)", t.Name, Convert.ToInt32(i[0]), keyn)[0][0];
                    if (column == null)
                        break;
                    index.Columns.Add(column);
                }
                if ((status & 2048) != 0)
                    t.PrimaryKey = index;
                else
                    t.Indexes.Add(index);
            }
            if (Options.ExtractData)
                foreach (object[] row in Conn.Query("select " + string.Join(", ", t.Columns.Select(c => c.Name)) + " from " + t.Owner + "." + t.Name))
                    t.Rows.Add(row.Select(v => v == null ? null : v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        : Convert.ToString(v, CultureInfo.InvariantCulture)).ToList());
            return t;
        }

        public override DatabaseObject ReadObject(string name)
        {
            List<object[]> found = Conn.Query("select id, type, user_name(uid) from sysobjects where name = ?", name);
            if (found.Count == 0)
                throw new Exception("Object " + name + " not found in database " + Database);
            // A user table is read as a full Table under its owner; any other object keeps only
            // its text.
            if ((string)found[0][1] == "U")
                return ReadTable(name, (string)found[0][2]);
            return new DatabaseObject { Name = name, Owner = (string)found[0][2], Text = Text(found[0][0]) };
        }

        string Text(object id)
        {
            // The text is stored in pieces ordered by colid, and concatenating them gives the
            // whole text.
            return string.Concat(Conn.Query("select text from syscomments where id = ? order by colid", id).Select(r => (string)r[0]));
        }

        public override List<string> ReadTriggers(Table table)
        {
            // Matches trigger rows whose deltrig equals the named table's id, and returns each
            // trigger's full text, ordered by trigger name.
            return Conn.Query("select o.id from sysobjects o, sysobjects t where o.type = ? and o.deltrig = t.id and t.type = ? and t.name = ? order by o.name",
                "TR", "U", table.Name).Select(r => Text(r[0])).ToList();
        }
    }
}
