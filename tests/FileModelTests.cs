/*
 * Runs the program on model files alone, with no database. Models are XML with single-quoted
 * attributes, written to m.xml or given on stdin.
 */
using System.IO;
using Xunit;

// The jobs that read a file model and need no server.
public class FileModelTests
{
    /// <summary>
    /// Passes every check. titles.pub_id is nullable and references publishers.pub_id.
    /// </summary>
    const string Sound = @"<model name='pubs'>
  <table name='publishers'><column name='pub_id' type='char(4)' nullable='false'/><primarykey name='pk_pub' columns='pub_id'/></table>
  <table name='titles'><column name='title_id' type='varchar(6)' nullable='false'/><column name='pub_id' type='char(4)'/>
    <primarykey name='pk_titles' columns='title_id'/><index name='ix_titles_pub' unique='false' columns='pub_id'/>
    <foreignkey name='fk_titles_pub' references='publishers' columns='pub_id' refcolumns='pub_id'/></table>
</model>";

    [Fact]
    public void HelpPrintsSyntaxAndUnknownSwitchFails()
    {
        var help = Sqlm.Run(Sqlm.NewFolder(), null, "-help");
        Assert.Equal(0, help.Code);
        Assert.Contains("Command related options", help.Out);
        var bad = Sqlm.Run(Sqlm.NewFolder(), null, "-bogus");
        // An unknown switch exits with 255 and prints its message on stdout.
        Assert.Equal(255, bad.Code);
        Assert.Contains("ERROR: Unknown parameter -bogus", bad.Out);
    }

    [Fact]
    public void CheckReportsEachRuleOnceAndNothingForASoundModel()
    {
        // Breaks each rule once. fk2 gives three findings of its own: the column count mismatch,
        // the unknown column absent, and columns of p that are neither key.
        string dir = Sqlm.NewFolder(@"<model name='m'>
  <table name='p'><column name='id' type='int'/><column name='x' type='int'/><primarykey name='pk_p' columns='id,nope'/></table>
  <table name='c'><column name='id' type='int'/><column name='id' type='int'/><index name='ix' unique='true' columns='gone'/>
    <foreignkey name='fk1' references='missing' columns='id' refcolumns='id'/>
    <foreignkey name='fk2' references='p' columns='id' refcolumns='id,absent'/>
    <foreignkey name='fk3' references='p' columns='id' refcolumns='x'/></table>
</model>");
        var bad = Sqlm.Run(dir, null, "-check", "-input", "m.xml");
        foreach (string finding in new[] { "primary key pk_p names column nope", "column name id is used 2 times", "index ix names column gone",
            "fk1 references missing table missing", "fk2 has 1 columns but references 2", "fk2 of table c names column absent",
            "fk2 references columns of p that are neither", "fk3 references columns of p that are neither" })
            Assert.Contains(finding, bad.Err);
        // Exactly eight ERROR: markers means no rule is reported twice.
        Assert.Equal(8, bad.Err.Split("ERROR:").Length - 1);
        // With no -input the model is read from stdin, and a leading byte order mark must not
        // break parsing. A sound model gives exit 0 and empty output.
        var sound = Sqlm.Run(dir, "\uFEFF" + Sound, "-check");
        Assert.Equal((0, "", ""), sound);
    }

    [Fact]
    public void CheckCaseCountsNamesNotInThatCase()
    {
        // Only publishers.pub_id is upper-cased, because titles.pub_id has no nullable attribute.
        string dir = Sqlm.NewFolder(Sound.Replace("'pub_id' type='char(4)' nullable='false'", "'PUB_ID' type='char(4)' nullable='false'"));
        var upper = Sqlm.Run(dir, null, "-checkcase", "upper", "-input", "m.xml");
        // The exit code is the error count. The eight lower-case names are two tables, title_id,
        // titles.pub_id, two primary keys, one index and one foreign key; the model name pubs is
        // not counted.
        Assert.Equal(8, upper.Code);
        Assert.Contains("Check complete. 8 errors found", upper.Err);
        var lower = Sqlm.Run(dir, null, "-checkcase", "-input", "m.xml");
        Assert.Equal(1, lower.Code);
        Assert.Contains("column PUB_ID is not in lower case", lower.Err);
    }

    [Fact]
    public void DocWritesAPagePerTableLinkedByForeignKey()
    {
        // The table name t<1 is escaped in the XML. The page file keeps the raw "<", the link
        // URL-encodes it as %3C, and the link text HTML-escapes it.
        string dir = Sqlm.NewFolder(Sound.Replace("'titles'", "'t&lt;1'"));
        File.WriteAllText(Path.Combine(dir, "cfg.xml"), "<config><title>Pubs</title><stylesheet>s.css</stylesheet></config>");
        var r = Sqlm.Run(dir, null, "-doc", "-input", "m.xml", "-outputdir", "out", "-config", "cfg.xml");
        Assert.Contains("out/t<1.html", r.Out);
        string index = File.ReadAllText(Path.Combine(dir, "out", "index.html"));
        Assert.Contains("pubs", index);
        Assert.Contains("<a href=\"t%3C1.html\">t&lt;1</a>", index);
        string titles = File.ReadAllText(Path.Combine(dir, "out", "t<1.html"));
        Assert.Contains("<title>Pubs</title><link rel=\"stylesheet\" href=\"s.css\"/>", titles);
        // A nullable column shows null in its third cell.
        Assert.Contains("<td>pub_id</td><td>char(4)</td><td>null</td>", titles);
        // A foreign key links to the referenced table's page, followed by its columns.
        Assert.Contains("<a href=\"publishers.html\">publishers</a> (pub_id)", titles);
    }
}
