/*
 * Tests for iFlex that build template and data XML in a per-instance temporary directory, run the
 * component on them and compare the written output, read back in code page 1253, with the expected
 * lines. xUnit makes a new class instance for each test, so the constructor gives every test an
 * empty directory and Dispose deletes it with all files written. Report runs ProcessFile with a
 * timeout, and S builds one field spec for a template.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using com.bratanix.ZaltalinControls;
using Xunit;

public class iFlexTests : IDisposable
{
    private static readonly Encoding Greek = Encoding.GetEncoding(1253);
    /// <summary>
    /// A random folder name under the temp path keeps runs from sharing files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public iFlexTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Overwrites any file of the same name, so a second Report call in one test replaces the
    /// previous flex.xml and data.xml.
    /// </summary>
    private string Write(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    private string Output
    {
        get { return Path.Combine(dir, "out.txt"); }
    }

    // Runs the component as a caller does and returns the report's lines joined by "|".
    // A run that does not end within ten seconds fails the test.
    private string Report(string template, string data, iFlex flex = null)
    {
        // A caller's instance keeps its settings, as CodesFile does in the codes test.
        flex = flex ?? new iFlex();
        string flexfile = Write("flex.xml", template), datafile = Write("data.xml", data);
        // Running on a worker task lets Wait time out on a hung run instead of blocking the test
        // forever.
        Task<bool> run = Task.Run(() => flex.ProcessFile(flexfile, datafile, Output));
        Assert.True(run.Wait(10000), "the run did not end");
        Assert.True(run.Result);
        // An empty piece between two "|" is a blank line, as in "H||R".
        return String.Join("|", File.ReadAllLines(Output, Greek));
    }

    /// <summary>
    /// Every spec sits on row 1; the fourth argument appends extra elements such as NUM or ACCIDX.
    /// </summary>
    private const string Spec = "<spec><FIELD>{0}</FIELD><ROW>1</ROW><COL>{1}</COL><WIDTH>{2}</WIDTH>{3}</spec>";

    private static string S(string field, int col, int width, string more = "")
    {
        return String.Format(Spec, field, col, width, more);
    }

    private static readonly string Items =
        "<Items><Item><Name>a</Name><Qty>1</Qty></Item><Item><Name>b</Name><Qty>2</Qty></Item>" +
        "<Item><Name>c</Name><Qty>3</Qty></Item></Items>";

    /// <summary>
    /// Six lines a page and two items a page. Qty adds into accumulator 1, which the footer shows
    /// as 3 (1+2) on page one and the report footer as 6 (1+2+3), so the footer does not reset it.
    /// Numbers are right-aligned in their width: ##PAGE at column 6, width 2, gives "PAGE  1".
    /// </summary>
    private static readonly string PagedTemplate =
        "<flex pagelines=\"6\">" +
        "<reportheader><fixedlines>REPORT</fixedlines></reportheader>" +
        "<header><fixedlines>PAGE</fixedlines>" + S("##PAGE", 6, 2, "<NUM>1</NUM>") + "</header>" +
        "<line max=\"2\">" + S("Item/Name", 1, 4) + S("Item/Qty", 5, 3, "<NUM>1</NUM><ACCIDX>1</ACCIDX>") + "</line>" +
        "<footer><fixedlines>SUB</fixedlines>" + S("##ACC1", 5, 3, "<NUM>1</NUM>") + "</footer>" +
        "<reportfooter><fixedlines>TOT</fixedlines>" + S("##ACC1", 5, 3, "<NUM>1</NUM>") +
        S("##TOTALPAGES", 9, 1, "<NUM>1</NUM>") + "</reportfooter>" +
        "</flex>";

    /// <summary>
    /// Twelve lines, two pages of six. Page one pads with one blank line after SUB. Page two has no
    /// SUB line and ends with two blank lines.
    /// </summary>
    private const string PagedReport =
        "REPORT|PAGE  1|a     1|b     2|SUB   3|" +
        "|PAGE  2|c     3||TOT   6 2||";

    [Fact]
    public void KeyedReportRunsOverTwoPages()
    {
        // The keyed form, with FILine naming Items/Item, must give the same report as the plain
        // list below.
        string data = "<Data><FlexInstructions><FILine keyField=\"Items/Item\"/></FlexInstructions>" + Items + "</Data>";
        Assert.Equal(PagedReport, Report(PagedTemplate, data));
    }

    [Fact]
    public void ListReportRunsOverTwoPages()
    {
        string data = "<Data>" + Items + "</Data>";
        Assert.Equal(PagedReport, Report(PagedTemplate, data));

        // With no max, all items stand on one page.
        Assert.Equal("REPORT|PAGE  1|a     1|b     2|c     3|TOT   6 1",
            Report(PagedTemplate.Replace(" max=\"2\"", ""), data));
    }

    [Fact]
    public void ProcessStreamReadsTheTemplateFromAStream()
    {
        // Same template text as ProcessFile takes, but read from a stream.
        byte[] template = Encoding.UTF8.GetBytes("<flex pagelines=\"0\"><reportheader>" + S("Title", 1, 2) + "</reportheader></flex>");
        string data = Write("data.xml", "<Data><Title>Hi</Title></Data>");
        Assert.True(new iFlex().ProcessStream(new MemoryStream(template), data, Output));
        Assert.Equal(new[] { "Hi" }, File.ReadAllLines(Output, Greek));
    }

    [Fact]
    public void CodesFileTurnsCodesIntoTheirBytes()
    {
        iFlex flex = new iFlex();
        flex.CodesFile = Write("codes.xml", "<codes><code x=\"27\" b=\"27 64\"/></codes>");
        Report("<flex pagelines=\"0\"><reportheader><fixedlines>@027Ω@999</fixedlines></reportheader></flex>", "<Data/>", flex);
        // Greek text is written in code page 1253, and an unknown code stays as it is.
        Assert.Equal(new byte[] { 27, 64, 0xD9, (byte)'@', (byte)'9', (byte)'9', (byte)'9' }, File.ReadAllBytes(Output).Take(7));
    }

    [Fact]
    public void AFailedRunLeavesTheOutputAlone()
    {
        // Pre-existing content shows that neither failed run truncates or replaces the output.
        File.WriteAllText(Output, "old");
        iFlex flex = new iFlex();
        string template = Write("flex.xml", "<flex><header><fixedlines>H</fixedlines></header></flex>");
        // A missing data file makes ProcessFile return false instead of throwing.
        Assert.False(flex.ProcessFile(template, Path.Combine(dir, "missing.xml"), Output));
        // Header case 2 has no fixedlines block.
        string data = Write("data.xml", "<Data><FlexInstructions><FIHeader case=\"2\"/></FlexInstructions></Data>");
        Assert.False(flex.ProcessFile(template, data, Output));
        Assert.Equal("old", File.ReadAllText(Output));
    }

    [Fact]
    public void FootersPrintCaseZeroThenTheChosenCase()
    {
        string template = "<flex pagelines=\"0\"><line max=\"1\">" + S("Item/Name", 1, 1) + "</line>" +
            "<footer><fixedlines>Sub</fixedlines><fixedlines case=\"1\">Carried</fixedlines></footer>" +
            "<reportfooter><fixedlines>Total</fixedlines><fixedlines case=\"1\">Grand</fixedlines></reportfooter></flex>";
        string items = "<Item><Name>a</Name></Item><Item><Name>b</Name></Item>";
        // Each item gets its own page. The footer follows the first page, and the last page ends
        // with the report footer only.
        Assert.Equal("a|Sub|b|Total", Report(template, "<Data>" + items + "</Data>"));
        string cases = "<FlexInstructions><FIFooter case=\"1\"/><FIReportFooter case=\"1\"/></FlexInstructions>";
        Assert.Equal("a|Sub|Carried|b|Total|Grand", Report(template, "<Data>" + cases + items + "</Data>"));
    }

    [Fact]
    public void AnItemsCaseChoosesItsBlockAndSpecs()
    {
        // The "!" spec carries CASE 1, so it prints only on items of case 1.
        string template = "<flex pagelines=\"0\"><line><fixedlines>-</fixedlines><fixedlines case=\"1\">*</fixedlines>" +
            S("Item/Name", 3, 1) + S("!", 5, 1, "<LIT>1</LIT><CASE>1</CASE>") + "</line></flex>";
        // Case 7 has no block, so its item takes case 0's.
        string data = "<Data><FlexInstructions><FILine keyField=\"Item\"/></FlexInstructions><Item><Name>a</Name></Item>" +
            "<Item case=\"1\"><Name>b</Name></Item><Item case=\"7\"><Name>c</Name></Item></Data>";
        Assert.Equal("- a|* b !|- c", Report(template, data));
    }

    [Fact]
    public void SpecsPlaceTheirValuesByTheirRules()
    {
        // MASK 2 blanks a zero, IDX picks the nth match, OFFSET skips leading characters and LIT
        // prints FIELD itself.
        string template = "<flex pagelines=\"0\"><reportheader><fixedlines>..........</fixedlines>" +
            S("V", 1, 2, "<NUM>1</NUM><MASK>2</MASK><IDX>1</IDX>") + S("V", 3, 2, "<NUM>1</NUM><MASK>2</MASK><IDX>2</IDX>") +
            S("T", 5, 3, "<OFFSET>2</OFFSET>") + S("Ok", 8, 2, "<LIT>1</LIT>") + "</reportheader></flex>";
        // V=0 with MASK 2 gives two blanks and the second V gives " 5". OFFSET 2 turns "abcdef"
        // into "cde" within width 3. Column 10 keeps the '.' from fixedlines, which the specs
        // overwrite elsewhere.
        Assert.Equal("   5cdeOk.", Report(template, "<Data><V>0</V><V>5</V><T>abcdef</T></Data>"));
    }

    [Fact]
    public void ReportsWithMissingPartsStillRun()
    {
        // {0} is filled with the line block, or with nothing.
        string template = "<flex pagelines=\"0\"><header><fixedlines>H</fixedlines></header>{0}" +
            "<reportfooter><fixedlines>R</fixedlines></reportfooter></flex>";
        string line = "<line max=\"1\">" + S("Item/Name", 1, 1) + S("Item/X", 3, 1) + "</line>";
        string keyed = "<Data><FlexInstructions><FILine keyField=\"Item\"/></FlexInstructions>{0}</Data>";
        Assert.Equal("H|R", Report(String.Format(template, ""), "<Data/>"));
        // A line block with no items still leaves one blank line between header and report footer.
        Assert.Equal("H||R", Report(String.Format(template, line), String.Format(keyed, "")));
        // The second item, on the second page, lacks X.
        string items = "<Item><Name>a</Name><X>1</X></Item><Item><Name>b</Name></Item>";
        // With max 1 the second item starts a new page with its header. Its missing X leaves the
        // line as just "b".
        Assert.Equal("H|a 1|H|b|R", Report(String.Format(template, line), String.Format(keyed, items)));
    }
}
