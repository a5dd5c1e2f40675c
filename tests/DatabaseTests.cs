/*
 * Runs the built program against the shared test database, with psql preparing the server state
 * before each check. Every test starts by running Setup or WithTrigger, which drop and rebuild the
 * dbo schema, so no test depends on what an earlier one left behind. Model describes exactly what
 * Setup creates, and Upgrade derives a changed model from it.
 */
using System.IO;
using Xunit;

// The jobs that need the ASE stand-in (stubs/ase-server.sh); they run one at a time on its database.
public class DatabaseTests
{
    /// <summary>
    /// Setup holds two rows, one of them with a null name. Because id is char(4), values come back
    /// padded, so "P1" is extracted as "P1  ".
    /// </summary>
    const string Setup = "drop schema if exists dbo cascade; create schema dbo; create table pub (id char(4) not null, name varchar(40) null);"
        + "alter table pub add constraint pk_pub primary key (id); create index ix_name on pub (name); insert into pub values ('P1', 'One'), ('P2', null);";
    // audit is a table only the server has, filled by a trigger on pub.
    const string WithTrigger = Setup + "create table audit (n int); create function f() returns trigger language plpgsql"
        + " as $$ begin insert into audit values (1); return new; end $$; create trigger trg after insert on pub for each row execute function f();";
    /// <summary>
    /// Matches Setup's table column for column, which is why a comparison after building it reports
    /// no difference.
    /// </summary>
    const string Model = "<model name='pubs'><table name='pub'><column name='id' type='char(4)' nullable='false'/><column name='name' type='varchar(40)'/>"
        + "<primarykey name='pk_pub' columns='id'/><index name='ix_name' unique='false' columns='name'/></table></model>";
    /// <summary>
    /// Widens name to varchar(80), adds a nullable int column city with index ix_city, and adds a
    /// table au. These are the differences that CompareReportsEachDifference expects.
    /// </summary>
    static readonly string Upgrade = Model.Replace("(40)", "(80)").Replace("</table>", "<column name='city' type='int'/><index name='ix_city' unique='false' columns='city'/>"
        + "</table><table name='au'><column name='id' type='int' nullable='false'/><primarykey name='pk_au' columns='id'/></table>");

    [Fact]
    public void ExtractFindsTheServerThroughTheInterfacesFile()
    {
        Sqlm.Sql(Setup);
        string dir = Sqlm.NewFolder();
        // ServerAddress finds the [ASE1] section and drops the first comma field of the query
        // line. For example, "TCP,localhost,5432" becomes "localhost,5432".
        File.WriteAllText(Path.Combine(dir, "sql.ini"), "[ASE1]\nquery=TCP,localhost," + Sqlm.Port + "\n");
        // The -S value has no comma, so the address is looked up in the -ini file.
        var r = Sqlm.Run(dir, null, "-extract", "-U", "sqlm", "-P", "sqlm", "-S", "ASE1", "-ini", "sql.ini", "-D", "sqlm");
        Assert.Contains("<column name=\"name\" type=\"varchar(40)\" nullable=\"true\" />\n    <primarykey name=\"pk_pub\" columns=\"id\" />\n"
            + "    <index name=\"ix_name\" unique=\"false\" columns=\"name\" />", r.Out);
    }

    [Fact]
    public void ExtractThroughOdbcGivesTheSameModel()
    {
        Sqlm.Sql(Setup);
        string dir = Sqlm.NewFolder();
        var odbc = Sqlm.Run(dir, null, "-extract", "-adapter", "ODBC", "-U", "sqlm", "-P", "sqlm", "-S", "sqlm", "-D", "sqlm");
        Assert.Contains("pk_pub", odbc.Out);
        // The ODBC adapter must give output identical to the default adapter's.
        Assert.Equal(Sqlm.Db(dir, "-extract").Out, odbc.Out);
    }

    [Fact]
    public void ExtractOneTableSplitAndData()
    {
        Sqlm.Sql(Setup);
        string dir = Sqlm.NewFolder();
        Sqlm.Db(dir, "-extract", "-T", "pub", "-O", "dbo", "-option", "Data", "-output", "p.xml");
        Assert.Contains("<value>P1  </value>\n      <value>One</value>\n    </row>\n    <row>\n      <value>P2  </value>\n      <value null=\"true\" />",
            File.ReadAllText(Path.Combine(dir, "p.xml")));
        // The extracted file, compared back against the database, must show no difference.
        Assert.Contains("<comparison database=\"sqlm\" />", Sqlm.Db(dir, "-compare", "-input", "p.xml").Out);
        Assert.Contains("ERROR:Could not read table nope", Sqlm.Db(dir, "-extract", "-T", "nope").Out);
        Sqlm.Db(dir, "-extract", "-split");
        // With -split each table gets its own file, and pub.xml must pass -check with nothing on
        // stderr.
        Assert.Equal("", Sqlm.Run(dir, null, "-check", "-input", "pub.xml").Err);
    }

    [Fact]
    public void DdlScriptBuildsTheModelOnTheServer()
    {
        string dir = Sqlm.NewFolder(Model);
        // With UseDB the ddl script opens with the model's name, pubs. The upgrade script at 282
        // instead uses the -D database, sqlm.
        Assert.StartsWith("use pubs\ngo\ncreate table pub (", Sqlm.Run(dir, null, "-ddl", "-option", "UseDB", "-input", "m.xml").Out);
        // Statements in the script are separated by "go" lines; turning each into a semicolon
        // makes the script runnable by psql.
        Sqlm.Sql("drop schema if exists dbo cascade; create schema dbo;" + Sqlm.Run(dir, null, "-ddl", "-input", "m.xml").Out.Replace("\ngo\n", ";\n"));
        Assert.Contains("<comparison database=\"sqlm\" />", Sqlm.Db(dir, "-compare", "-input", "m.xml").Out);
    }

    [Fact]
    public void GetDdlPrintsATableOrAViewAndFailsOnAnUnknownName()
    {
        Sqlm.Sql(Setup + "create view v as select id from pub;");
        string dir = Sqlm.NewFolder();
        Assert.EndsWith("name varchar(40) null\n)\ngo\nalter table pub add constraint pk_pub primary key (id)\ngo\ncreate index ix_name on pub (name)\ngo\n",
            Sqlm.Db(dir, "-getddl", "pub").Out);
        Assert.StartsWith("create view v as", Sqlm.Db(dir, "-getddl", "v").Out);
        var unknown = Sqlm.Db(dir, "-getddl", "nope");
        // An unknown object exits with 255, the same code as an unknown switch.
        Assert.Equal(255, unknown.Code);
        Assert.Contains("Caught exception: Object nope not found", unknown.Out);
    }

    [Fact]
    public void CompareReportsEachDifference()
    {
        Sqlm.Sql(WithTrigger);
        string dir = Sqlm.NewFolder(Upgrade);
        Assert.Equal("<comparison database=\"sqlm\">\n  <table name=\"pub\" status=\"changed\">\n"
            + "    <column name=\"name\" status=\"changed\" model=\"varchar(80)\" database=\"varchar(40)\" />\n    <column name=\"city\" status=\"missing\" />\n"
            + "    <index name=\"ix_city\" status=\"missing\" />\n  </table>\n  <table name=\"au\" status=\"missing\" />\n  <table name=\"audit\" status=\"extra\" />\n</comparison>\n",
            Sqlm.Db(dir, "-compare", "-input", "m.xml").Out);
        // Limiting the comparison to pub with -T keeps the extra table audit out of the report.
        Assert.DoesNotContain("audit", Sqlm.Db(dir, "-compare", "-input", "m.xml", "-T", "pub").Out);
    }

    [Fact]
    public void GenerateWritesTheRebuildScriptAndChangesNothing()
    {
        Sqlm.Sql(WithTrigger);
        string dir = Sqlm.NewFolder(Upgrade);
        string script = Sqlm.Db(dir, "-upgrade", "-generate", "-input", "m.xml", "-option", "UseDB").Out;
        // The script follows RebuildTable's order: copy, drop, then create.
        Assert.StartsWith("use sqlm\ngo\nselect * into pub_old from pub\ngo\ndrop table pub\ngo\ncreate table pub (", script);
        // By default ix_city is created before the insert. The insert lists only id and name
        // because city is not yet in the database.
        Assert.Contains("go\ncreate index ix_city on pub (city)\ngo\ninsert into pub (id, name) select id, name from pub_old\ngo\nCREATE TRIGGER trg", script);
        Assert.Contains("go\ndrop table pub_old\ngo\ncreate table au (", script);
        string post = Sqlm.Db(dir, "-upgrade", "-generate", "-input", "m.xml", "-option", "IdxPostXfer", "-option", "NoTrig").Out;
        // IdxPostXfer puts both indexes after the transfer. NoTrig removes the trigger step, so
        // dropping pub_old follows the indexes directly.
        Assert.Contains("from pub_old\ngo\ncreate index ix_name on pub (name)\ngo\ncreate index ix_city on pub (city)\ngo\ndrop table pub_old", post);
        // Generating only prints, so pub is still reported as changed.
        Assert.Contains("status=\"changed\"", Sqlm.Db(dir, "-compare", "-input", "m.xml").Out);
    }

    [Fact]
    public void ApplyMakesTheDatabaseMatchAndKeepsRowsAndTriggers()
    {
        Sqlm.Sql(WithTrigger);
        string dir = Sqlm.NewFolder(Upgrade);
        Assert.Equal(0, Sqlm.Db(dir, "-upgrade", "-apply", "-input", "m.xml").Code);
        // After apply, the only remaining difference is audit, which exists only in the database.
        Assert.Equal("<comparison database=\"sqlm\">\n  <table name=\"audit\" status=\"extra\" />\n</comparison>\n", Sqlm.Db(dir, "-compare", "-input", "m.xml").Out);
        Assert.Contains("<value>One</value>", Sqlm.Db(dir, "-extract", "-T", "pub", "-option", "Data").Out);
        Assert.Contains("CREATE TRIGGER trg", Sqlm.Db(dir, "-getddl", "trg").Out);
    }

    [Fact]
    public void ApplyStopsAtAFailedStatementUnlessIgnored()
    {
        // Making city not null means copying rows without a city value must fail, which stops the
        // rebuild at the transfer step.
        string dir = Sqlm.NewFolder(Upgrade.Replace("'int'/><index", "'int' nullable='false'/><index"));
        Sqlm.Sql(Setup);
        var stop = Sqlm.Db(dir, "-upgrade", "-apply", "-input", "m.xml");
        Assert.Equal(1, stop.Code);
        Assert.Contains("ERROR: Transferring data of pub failed", stop.Err);
        // Without -ignore the run ends at the failure, so table au, which comes later, is never
        // created.
        Assert.DoesNotContain("Creating table au", stop.Out);
        // Setup runs again because the failed run left pub rebuilt and pub_old in place.
        Sqlm.Sql(Setup);
        var ignore = Sqlm.Db(dir, "-upgrade", "-apply", "-input", "m.xml", "-ignore");
        // With -ignore the later steps still run, but the exit code stays 1.
        Assert.Equal(1, ignore.Code);
        Assert.Contains("Creating table au", ignore.Out);
    }

    [Fact]
    public void CheckDbReportsBrokenKeysAndMissingTables()
    {
        // In t, id 1 appears twice and 'ZZ' has no match in pub. The row with a null pub is not
        // reported as a foreign key finding.
        Sqlm.Sql(Setup + "create table t (id int, pub char(4)); insert into t values (1, 'P1'), (1, null), (2, 'ZZ');");
        string dir = Sqlm.NewFolder(Model.Replace("</model>", "<table name='t'><column name='id' type='int'/><column name='pub' type='char(4)'/>"
            + "<primarykey name='pk_t' columns='id'/><foreignkey name='fk_t' references='pub' columns='pub' refcolumns='id'/></table><table name='x'/></model>"));
        Sqlm.Db(dir, "-checkdb", "-input", "m.xml", "-output", "f.txt");
        Assert.Equal("Table t: primary key pk_t value (1) is held by more than one row\nTable t: foreign key fk_t value (ZZ  ) has no match in pub\n"
            + "Table x is missing in database sqlm\n3 findings\n", File.ReadAllText(Path.Combine(dir, "f.txt")));
        // Deleting those rows leaves only (1, 'P1'), which removes the duplicate key as well.
        // Table x gets no columns, matching its empty model.
        Sqlm.Sql("delete from t where pub is null or pub = 'ZZ'; create table x ();");
        Assert.Equal("0 findings\n", Sqlm.Db(dir, "-checkdb", "-input", "m.xml").Out);
    }
}
