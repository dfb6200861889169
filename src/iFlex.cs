/*
 * Renders a paged, fixed-width text report from two XML documents. The layout holds reportheader,
 * header, line, footer and reportfooter elements, each with fixedlines templates and spec
 * placements. The data document supplies the values, which the specs pick by tag path.
 * ProcessStream walks a FlexStage state machine through these sections page by page, splices
 * values into copies of the templates and writes the result into an in-memory buffer; fields such
 * as CurLine, CurPage, PgStartIdx, TotalLines and the accumulators carry state from one stage to
 * the next. Line items come either from one data list per spec field, read in parallel, or, when
 * the data names a key field, from one key element per item with its own case template. At the end
 * every @ followed by three digits is swapped for a string loaded through CodesFile, so CodesFile
 * must be set before processing for codes to be replaced, and the text is written to the output
 * file in code page 1253.
 */
namespace com.bratanix.ZaltalinControls
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;

    /// <summary>
    /// All progress of a run lives in instance fields that ProcessStream resets at its start, so
    /// one instance can render many reports in turn but calls on it must not overlap.
    /// </summary>
    public class iFlex : Component
    {
        #region Declarations

        /// <summary>
        /// Page height used when the layout gives no usable pagelines attribute; footers and the
        /// report footer are padded with blank lines up to the next multiple of it.
        /// </summary>
        private const int DEF_PAGELINES = 66;

        #region Private Constants

        /// <summary>
        /// Indexed by the FlexStage value, so the order must stay RHeader, Header, Line, Footer,
        /// RFooter to match the enum.
        /// </summary>
        private readonly string[] FlexTags = { "reportheader", "header", "line", "footer", "reportfooter" };

        #endregion

        private readonly int InstanceID;
        /// <summary>
        /// Shared by all instances and only changed under the lock on typeof(iFlex); the first
        /// instance gets ID 0.
        /// </summary>
        private static int NextInstanceID;
        /// <summary>
        /// Rises in the constructor and falls in the finalizer, so it counts instances not yet
        /// finalized, including unreachable ones still awaiting collection.
        /// </summary>
        private static long ClassInstanceCount = 0;
        /// <summary>
        /// Current section of the report; holds Undefined only before the first stage of a run is
        /// set.
        /// </summary>
        private FlexStage stage = FlexStage.Undefined;
        /// <summary>
        /// Thirty running totals created fresh for each run and set to null afterwards; a spec with
        /// accIdx n adds into slot n-1 and ##ACCn prints it, and slots are never reset between
        /// pages.
        /// </summary>
        private decimal[] accumulators;
        /// <summary>
        /// Maps a three-digit code to its replacement text; stays null until CodesFile is first
        /// assigned.
        /// </summary>
        private Dictionary<int, String> EscTable;
        private FlexInstructions fi;
        /// <summary>
        /// Items per page from the line element's max attribute; 0 means no cap, so every item
        /// lands on one page.
        /// </summary>
        private int MaxItems;
        private int CurPage;
        /// <summary>
        /// Counts lines written across the whole output, not per page; page padding works from
        /// CurLine modulo PageLines.
        /// </summary>
        private int CurLine;
        /// <summary>
        /// Index of the first item on the current page; it advances past the items printed on each
        /// Line pass.
        /// </summary>
        private int PgStartIdx;
        private int PageLines;
        /// <summary>
        /// Item count: the number of key elements in item mode, or the longest field list seen so
        /// far in list mode.
        /// </summary>
        private int TotalLines;
        /// <summary>
        /// Incremented once per item in item mode but once per Line pass in list mode; compared
        /// with TotalLines when the footer element is absent.
        /// </summary>
        private int ProcessedLines;
        private int TotalPages;
        /// <summary>
        /// Key elements for item mode, looked up once per run on the first Line pass and reused for
        /// later pages.
        /// </summary>
        private List<XmlNode> LinesNL;
        /// <summary>
        /// Set once the item window reaches TotalLines; after that the Line stage jumps to the
        /// report footer and the loop can end.
        /// </summary>
        private bool IsLastPage = false;
        /// <summary>
        /// Elements named after the current section; only the first one is read, the rest are
        /// ignored.
        /// </summary>
        private XmlNodeList curTagList;
        private string FCodesFile;

        /// <summary>
        /// Read once at construction; ReplaceDecimalSign uses these two separators to turn data
        /// written with the invariant separator into text Convert.ToDecimal accepts under the
        /// current culture.
        /// </summary>
        private readonly string currentDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        private readonly string invariantDecimalSeparator = System.Globalization.CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator;

        #endregion

        #region Constructor & Destructor

        public iFlex()
        {
            // Fields start at their per-run defaults here, and ProcessStream resets them again
            // before each run.
            InitializeComponent(); this.InitializeFields();

            lock (typeof(iFlex))
            {
                InstanceID = NextInstanceID++;

                ClassInstanceCount++;
            }
        }

        ~iFlex()
        {
            lock (typeof(iFlex))
            {
                ClassInstanceCount--;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Constructed instances minus finalized ones; an object only drops out of the count once
        /// the garbage collector runs its finalizer.
        /// </summary>
        public static long InstanceCount
        {
            get { return ClassInstanceCount; }
        }

        public string CodesFile
        {
            get { return FCodesFile; }
            // The table is loaded before the name is stored; load errors are swallowed, so a bad
            // file leaves an empty or partial table, and null just empties it.
            set
            {
                LoadCodes(value);
                FCodesFile = value;
            }
        }

        #endregion

        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Reads every code element with an x attribute (integer key) and a b attribute (decimal
        /// byte values) and stores the bytes as a string, one char per byte value.
        /// </summary>
        private void LoadCodes(string escfile)
        {
            // The table is created on first use and emptied on every later load, so codes from an
            // earlier file never remain.
            if (EscTable == null)
                this.EscTable = new Dictionary<int, string>();
            this.EscTable.Clear();

            if (escfile == null) return;

            char[] charsToTrim = { ' ', '\t', '\r', '\n' };
            try
            {
                XmlDocument xd = new XmlDocument();
                // Clearing the resolver stops external DTDs and entities from being fetched while
                // loading.
                xd.XmlResolver = null;
                xd.Load(escfile);
                foreach (XmlNode xx in xd.GetElementsByTagName("code"))
                {
                    if (xx.Attributes != null)
                    {
                        XmlNode xa = xx.Attributes["x"];
                        XmlNode xb = xx.Attributes["b"];
                        if ((null != xa) && (null != xb))
                        {
                            try
                            {
                                int ix = Convert.ToInt32(xa.Value);
                                // Keys already present are skipped, so the first code element with
                                // a given x wins.
                                if (!EscTable.ContainsKey(ix))
                                {
                                    // Values must be separated by single spaces, tabs or line
                                    // breaks with none at either end; a doubled separator yields
                                    // an empty piece, Convert.ToByte throws and the whole entry is
                                    // dropped.
                                    string[] b = xb.Value.Split(charsToTrim);
                                    StringBuilder sb = new StringBuilder();
                                    foreach (String byteText in b)
                                        sb.Append(Convert.ToChar(Convert.ToByte(byteText)));
                                    EscTable.Add(ix, sb.ToString());
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the layout file and hands it to ProcessStream; a null or empty path, or any
        /// exception while opening, returns false.
        /// </summary>
        public bool ProcessFile(string flex, string datafile, string outputfile)
        {
            bool res = false;
            if (String.IsNullOrEmpty(flex)) return res;
            try
            {
                FileStream f = new FileStream(flex, FileMode.Open, FileAccess.Read);
                res = this.ProcessStream(f, datafile, outputfile);
                f.Close();
            }
            catch { }

            return res;
        }

        /// <summary>
        /// Section elements of the stage being rendered; it changes as the run moves from stage to
        /// stage.
        /// </summary>
        public XmlNodeList CurTagList
        {
            get { return curTagList; }
        }

        /// <summary>
        /// Needs a layout stream and non-empty data and output paths; returns true only when the
        /// whole report was written.
        /// </summary>
        public bool ProcessStream(Stream flexstream, string datafile, string outputfile)
        {
            if ((flexstream == null) || String.IsNullOrEmpty(datafile) || String.IsNullOrEmpty(outputfile))
                return false;

            // The wait cursor is shown for the run and the previous cursor restored on both
            // success and failure.
            Cursor curr = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;

            this.InitializeFields();
            bool res = false;

            StreamWriter pf = null;
            StreamWriter dst = null;
            // Pages are built in memory first so codes can be replaced in one pass at the end and
            // the output file is created only after rendering succeeded.
            MemoryStream textpage = new MemoryStream();
            fi = null;
            stage = FlexStage.Undefined;
            accumulators = new decimal[30];
            try
            {
                pf = new StreamWriter(textpage);
                XmlDocument flex = new XmlDocument();
                flex.XmlResolver = null;
                // Whitespace is kept so fixedlines text keeps its column layout; the resulting
                // whitespace nodes are skipped later by the name checks on child nodes.
                flex.PreserveWhitespace = true;
                flex.Load(flexstream);
                try
                {
                    //get various additional attributes if exist
                    if (flex.DocumentElement != null &&
                        flex.DocumentElement.Attributes.Count > 0 &&
                        flex.DocumentElement.Attributes["pagelines"] != null &&
                        (!Int32.TryParse(flex.DocumentElement.Attributes["pagelines"].Value, out this.PageLines) ||
                        this.PageLines < 0))
                    {
                        // Reached only when pagelines is present but not a non-negative integer;
                        // TryParse wrote 0 on failure, so the default is restored, while
                        // pagelines="0" passes and turns page padding off.
                        this.PageLines = DEF_PAGELINES;
                    }
                }
                catch { }

                XmlDocument data = new XmlDocument();
                data.XmlResolver = null;
                data.Load(datafile);

                // Section case numbers and the line key field come from the data document, not
                // from the layout.
                this.fi = new FlexInstructions(data);

                this.stage = FlexStage.RHeader;
                // Pages are formed by moving stage back to RHeader after a footer; the loop ends
                // when stage moves past RFooter.
                while (this.stage <= FlexStage.RFooter)
                {
                    string flpart = this.FlexTags[(int)this.stage];
                    // True means item mode: the data names a key field and each key element
                    // becomes one item with its own case template.
                    bool IsNotList = (this.stage == FlexStage.Line) && (!String.IsNullOrEmpty(this.fi.LineKeyField));

                    //Dictionary with fixedlines and respective lines
                    Dictionary<int, List<String>> ht = new Dictionary<int, List<string>>();
                    List<string> hl = null;
                    curTagList = flex.GetElementsByTagName(flpart);
                    // ShouldContinueOnEmptyNL runs only when the section is missing and may move
                    // stage itself before the increment here.
                    if (((curTagList == null) || (curTagList.Count == 0)) && (ShouldContinueOnEmptyNL(flex, pf)))
                    {
                        this.stage++;
                        continue;
                    }
                    if (this.stage == FlexStage.Line)
                    {
                        // The max attribute is read only from the first line element and each time
                        // the Line stage runs; an unparsable value leaves the previous MaxItems,
                        // and negatives become 0.
                        if ((curTagList[0].Attributes.Count > 0) && (curTagList[0].Attributes["max"] != null))
                            Int32.TryParse(curTagList[0].Attributes["max"].Value.Trim(), out this.MaxItems);
                        if (this.MaxItems < 0) this.MaxItems = 0;
                    }

                    // Rebuilds the case-to-template map from the current section on every pass, so
                    // templates filled on an earlier page are not reused.
                    ProcessFixedLines(ht, out hl);
                    List<List<string>> outl = null;
                    if (IsNotList)
                    {
                        outl = OnNewCaseLine(data, ht, outl);
                    }
                    else
                    {
                        List<string> l;
                        if (this.stage == FlexStage.RHeader)
                        {
                            hl = ht[0];
                            l = ht[this.fi.ReportHeaderCase];
                            // The case-0 lines come first and the section's case block is
                            // appended, e.g. case 2 gives case-0 lines then case-2 lines; the case
                            // test stops ht[0] being appended to itself when the case is 0.
                            if ((this.fi.ReportHeaderCase != 0) && (l != null))
                                hl.AddRange(l);
                        }
                        else if (this.stage == FlexStage.Header)
                        {
                            hl = ht[0];
                            l = ht[this.fi.HeaderCase];
                            if ((this.fi.HeaderCase != 0) && (l != null))
                                hl.AddRange(l);
                        }
                        else if (this.stage == FlexStage.Line)
                        {
                            // In list mode this counts Line passes, not items.
                            ProcessedLines++;
                            if (outl != null) outl.Clear();
                            else outl = new List<List<string>>();

                            // List mode uses only the case-0 template; NotAccumulator clones it
                            // once per item on the page.
                            hl = ht[0];
                        }
                        else if (this.stage == FlexStage.Footer)
                        {
                            hl = ht[0];
                            l = ht[this.fi.FooterCase];
                            if ((this.fi.FooterCase != 0) && (l != null))
                                hl.AddRange(l);
                        }
                        else //FlexStage.RFooter
                        {
                            hl = ht[0];
                            l = ht[this.fi.ReportFooterCase];
                            if ((this.fi.ReportFooterCase != 0) && (l != null))
                                hl.AddRange(l);
                        }

                        if (hl == null) hl = new List<string>();
                        // Variables go first because in list mode they create the per-item copies
                        // in outl that the literal pass then fills.
                        ReplaceVariables(data, hl, outl);
                        ReplaceLiterals(hl, outl);
                        // Outside the Line stage a section adds its template line count; in the
                        // Line stage, item lines are counted below.
                        if (this.stage != FlexStage.Line) CurLine += hl.Count;
                        else
                        {
                            foreach (List<string> itemLines in outl)
                                CurLine += itemLines.Count;
                            // List mode moves its window on once every field spec has filled it.
                            this.PgStartIdx += outl.Count;
                            // With no items, outl is empty and TotalLines is 0, so 0 >= 0 marks
                            // the last page and the run goes on to the report footer.
                            this.IsLastPage = this.PgStartIdx >= this.TotalLines;
                        }
                    }

                    if (this.stage == FlexStage.Line)
                    {
                        // E.g. 25 items with max 10 → 3 pages. With no max, all items stand on one
                        // page.
                        this.TotalPages = (this.MaxItems > 0)
                            ? (int)Math.Ceiling((double)this.TotalLines / this.MaxItems) : 1;
                        // In item mode CurLine was already advanced by OnNewCaseLine, so only the
                        // padding below adds to it here.
                        int cnt = 0;
                        // Blank item slots take the first item's line count, or one line when the
                        // page has no items.
                        int linesPerItem = ((outl.Count > 0) && (outl[0].Count > 0)) ? outl[0].Count : 1;
                        foreach (List<String> itemLines in outl)
                        {
                            this.PrintListToFile(itemLines, pf);
                            cnt++;
                        }

                        // Pads unused slots with blank lines: max 10, 4 items of 3 lines each
                        // leaves 6 slots, so 18 blank lines, giving every page the same item-area
                        // height when items share a line count.
                        if (this.MaxItems > 0)
                        {
                            int x = this.MaxItems - cnt;
                            for (int k = 0; k < x; k++)
                                for (int kk = 0; kk < linesPerItem; kk++)
                                {
                                    pf.WriteLine();
                                    CurLine++;
                                }
                        }
                    }
                    else PrintListToFile(hl, pf);
                    //print remainder lines if min ph exists                    

                    if (this.PageLines > 0)
                    {
                        if ((this.stage == FlexStage.Footer) || (this.stage == FlexStage.RFooter))
                        {
                            // E.g. PageLines 66 and CurLine 150: 150 % 66 = 18, so 48 blank lines
                            // bring CurLine to 198; when CurLine is already a multiple, x equals
                            // PageLines and nothing is written.
                            int x = this.PageLines - (CurLine % this.PageLines);
                            if (x != this.PageLines)
                                for (int k = 0; k < x; k++)
                                {
                                    pf.WriteLine();
                                    CurLine++;
                                }
                        }
                    }
                    // On the last page the Line stage jumps to Footer and the increment below
                    // moves it to RFooter, so the report footer replaces the page footer; after a
                    // page footer, RHeader plus the increment restarts at Header, so the report
                    // header is printed only on the first page.
                    if ((this.stage == FlexStage.Line) && (this.IsLastPage))
                        this.stage = FlexStage.Footer;
                    else if (this.stage == FlexStage.Footer)
                    {
                        this.stage = FlexStage.RHeader;
                        this.CurPage++;
                    }

                    this.stage++;
                }
                pf.Flush();
                // Rewind for ReplaceCodes; pf stays open until after that step, because closing
                // the writer would also close textpage.
                pf.BaseStream.Position = 0;
                // The output file is opened only now, overwriting any existing file, and encoded
                // in code page 1253; the buffer itself was written with StreamWriter's default
                // UTF-8.
                dst = new StreamWriter(outputfile, false, Encoding.GetEncoding(1253));
                ReplaceCodes(textpage, dst);
                dst.Close();
                pf.Close();
                res = true;
            }
            catch (Exception)
            {
                if (pf != null) pf.Close();
                // Any failure makes the run return false, and a partly written output file is
                // deleted only if it had been opened.
                if (dst != null)
                {
                    dst.Close();
                    File.Delete(outputfile);
                }
            }

            Cursor.Current = curr;

            // Totals are dropped after the run; the next run allocates a new zeroed array.
            accumulators = null;
            return res;
        }

        /// <summary>
        /// Item mode: takes the next window of key elements, builds each item's lines from the
        /// template for its case, fills that item's specs and moves PgStartIdx past the window.
        /// </summary>
        private List<List<string>> OnNewCaseLine(XmlDocument xd, Dictionary<int, List<string>> ht, List<List<string>> outl)
        {
            if (this.LinesNL == null)
            {
                // Key elements are looked up on the first page only and their count becomes
                // TotalLines.
                this.LinesNL = FilterElements(xd, this.fi.LineKeyField);
                if (this.LinesNL != null)
                {
                    this.TotalLines = this.LinesNL.Count;
                }
            }

            if (outl == null) outl = new List<List<string>>();
            if (this.LinesNL != null)
            {
                // E.g. 25 items with max 10 and PgStartIdx 20 gives y = 30, capped to 25, and
                // marks the last page; with no max the whole list is one window.
                int y = (this.MaxItems > 0) ? (this.PgStartIdx + this.MaxItems) : this.TotalLines;
                if (y >= this.TotalLines)
                {
                    y = this.TotalLines;
                    this.IsLastPage = true;
                }
                for (int k = this.PgStartIdx; k < y; k++)
                {
                    int itemCase = 0;
                    this.ProcessedLines++;
                    XmlNode item = this.LinesNL[k];
                    if (item != null)
                    {
                        if (item.Attributes.Count > 0)
                        {
                            // A case attribute outside 0 to 99 or not a number selects case 0.
                            XmlAttribute cs = item.Attributes["case"];
                            if ((cs != null) && (Int32.TryParse(cs.Value.Trim(), out itemCase)))
                            {
                                if ((itemCase < 0) || (itemCase > 99)) itemCase = 0;
                            }
                        }
                        // An item whose case has no fixedlines block falls back to the case-0
                        // template; the lines are copied so the template stays unfilled for the
                        // next item.
                        List<String> caseLines = ((ht.ContainsKey(itemCase)) ? ht[itemCase] : null);
                        List<String> itemLines = new List<string>();
                        if (caseLines != null) itemLines.InsertRange(0, caseLines);
                        else
                        {
                            caseLines = ht[0];
                            itemLines.InsertRange(0, ((caseLines == null) ? new List<string>() : caseLines));
                        }
                        outl.Add(itemLines);
                        // Variables are filled before literals, and both work on the item just
                        // added at the end of outl.
                        ReplaceNewCaseLineVariables(k, xd, outl, itemCase);
                        ReplaceNewCaseLineLiterals(outl, itemCase);
                        // Each item's line count is added as soon as it is built.
                        CurLine += outl[outl.Count - 1].Count;
                    }
                }
                this.PgStartIdx = y;
            }
            return outl;
        }

        /// <summary>
        /// Writes literal specs into the last item; specs with case 0 apply to every item, others
        /// only to items of the same case.
        /// </summary>
        private void ReplaceNewCaseLineLiterals(List<List<string>> outl, int ccase)
        {
            int cnt = this.curTagList[0].ChildNodes.Count;
            for (int k = 0; k < cnt; k++)
            {
                XmlNode xn = curTagList[0].ChildNodes[k];
                if (xn.Name == "spec")
                {
                    iSpec x = new iSpec(xn);
                    if ((x.@case != ccase) && (x.@case != 0)) continue;
                    if (!x.literal) continue;
                    ReplaceVar(outl[outl.Count - 1], x, null, tab: 8);
                }
            }
        }

        /// <summary>
        /// Fills data specs for the item at itemIndex in the key list and adds numeric values into
        /// the accumulators as it goes.
        /// </summary>
        private void ReplaceNewCaseLineVariables(int itemIndex, XmlDocument xd, List<List<string>> outl, int ccase)
        {

            int cnt = this.curTagList[0].ChildNodes.Count;
            for (int k = 0; k < cnt; k++)
            {
                XmlNode xn = curTagList[0].ChildNodes[k];
                if (xn.Name == "spec")
                {
                    iSpec x = new iSpec(xn);
                    //low priority spec on NL are to be applied to all lines
                    if ((x.@case != ccase) && (x.@case != 0)) continue;
                    if (x.literal) continue;

                    XmlNode dataNode = null;
                    // Accumulator specs keep dataNode null, so ReplaceVar prints the running
                    // total, which already includes values added by earlier specs of this item.
                    if (IsAccumulator(x) == 0)
                    {
                        List<XmlNode> xl = this.FilterElements(xd, x.field);
                        // Each field list is indexed by the item's position in the key list, so
                        // the lists must run parallel to it. A list too short to reach this item
                        // is skipped.
                        if ((xl == null) || (xl.Count <= itemIndex))
                            continue;
                        dataNode = xl[itemIndex];
                        this.AccumulatorAdd(x, dataNode);
                    }
                    this.ReplaceVar(outl[outl.Count - 1], x, dataNode, tab: 8);
                }
            }
        }

        /// <summary>
        /// Collects fixedlines blocks by their case attribute, appending blocks that share a case,
        /// and expands tabs to 8-column stops; hl ends up as the last block touched.
        /// </summary>
        private void ProcessFixedLines(Dictionary<int, List<string>> ht, out List<string> hl)
        {
            hl = null;
            int l = this.curTagList[0].ChildNodes.Count;
            for (int k = 0; k < l; k++)
            {
                XmlNode xn = this.curTagList[0].ChildNodes[k];
                if (xn.Name == "fixedlines")
                {
                    int blockCase = 0;
                    try
                    {
                        if (xn.Attributes.Count > 0)
                            blockCase = Convert.ToInt32(xn.Attributes["case"].Value.Trim());
                        // Blocks with a case outside 0 to 99 are skipped entirely.
                        if ((blockCase < 0) || (blockCase > 99)) continue;
                    }
                    catch { }
                    if (!ht.ContainsKey(blockCase))
                    {
                        hl = new List<string>();
                        ht.Add(blockCase, hl);
                    }
                    else hl = ht[blockCase];


                    // Trailing spaces are removed from each line, and then one blank line is
                    // dropped at each end, which removes the break right after the opening tag and
                    // before the closing one.
                    StringReader strr = new StringReader(xn.InnerText);
                    string line;
                    while ((line = strr.ReadLine()) != null)
                        hl.Add(line.TrimEnd());
                    if ((hl.Count > 0) && (hl[hl.Count - 1].Trim() == String.Empty))
                        hl.RemoveAt(hl.Count - 1);
                    if ((hl.Count > 0) && (hl[0].Trim() == String.Empty))
                        hl.RemoveAt(0);
                }
            }

            // Guarantees a case-0 entry, which the callers read without checking, even when the
            // section has no fixedlines.
            if (ht.Count == 0)
                ht.Add(0, new List<string>());
            foreach (KeyValuePair<int, List<String>> kvp in ht)
            {
                ReplaceTabs(kvp.Value, 8);
            }
        }

        /// <summary>
        /// Per-run defaults; PageLines returns to 66 and item state is cleared so a new run starts
        /// on page 1.
        /// </summary>
        private void InitializeFields()
        {
            this.MaxItems = 0;
            this.CurPage = 1;
            this.CurLine = 0;
            this.PgStartIdx = 0;
            this.PageLines = DEF_PAGELINES;
            this.TotalLines = 0;
            this.ProcessedLines = 0;
            this.IsLastPage = false;
            this.curTagList = null;
            this.TotalPages = 0;
            this.LinesNL = null;
        }

        /// <summary>
        /// Reads the FlexInstructions element of the data document: a case number per section and
        /// the key field that switches the Line stage to item mode.
        /// </summary>
        private class FlexInstructions
        {
            private readonly string[] flextags = { "FIReportHeader", "FIHeader", "FILine", "FIFooter", "FIReportFooter" };

            public FlexInstructions(XmlDocument xd)
            {
                XmlNodeList xnl = xd.GetElementsByTagName("FlexInstructions");
                // Without the element every case stays 0 and LineKeyField stays null, which
                // selects list mode.
                if (xnl.Count <= 0) return;
                XmlNode specgroup = xnl[0];

                int l = this.flextags.Length;
                for (int k = 0; k < l; k++)
                {
                    String flt = this.flextags[k];
                    bool isrh = k == 0;
                    bool ish = k == 1;
                    bool islin = k == 2;
                    bool isf = k == 3;
                    // Only the first child with the matching name counts, because each branch ends
                    // with break.
                    foreach (XmlNode spec in specgroup.ChildNodes)
                    {
                        if (spec.Name != flt) continue;
                        if (islin)
                        {
                            String linekeyf = null;
                            if (spec.Attributes != null)
                            {
                                XmlAttribute xa = spec.Attributes["keyField"];
                                if ((xa != null) && (xa.Value != null))
                                    linekeyf = xa.Value.Trim();
                            }
                            // An FILine without a keyField attribute leaves LineKeyField null.
                            if (String.IsNullOrEmpty(linekeyf)) break;
                            this.LineKeyField = linekeyf;
                            break;
                        }
                        int ccase = 0;
                        if ((spec.Attributes != null) && (spec.Attributes.Count > 0))
                        {
                            XmlAttribute xa = spec.Attributes["case"];
                            // A case outside 0 to 99 or not a number becomes 0, which means only
                            // the section's case-0 template and specs are used.
                            if ((xa != null) && (Int32.TryParse(xa.Value, out ccase)))
                            {
                                if ((ccase < 0) || (ccase > 99)) ccase = 0;
                            }
                        }
                        if (isrh)
                            this.ReportHeaderCase = ccase;
                        else if (ish)
                            this.HeaderCase = ccase;
                        else if (isf)
                            this.FooterCase = ccase;
                        else
                            this.ReportFooterCase = ccase;
                        break;
                    }
                }
            }

            public int ReportHeaderCase { get; }
            public int HeaderCase { get; }
            public int FooterCase { get; }
            public string LineKeyField { get; }
            public int ReportFooterCase { get; }
        }

        /// <summary>
        /// One field placement parsed from the child elements of a spec node; negative numbers
        /// become 0, and only the ROW and COL values read from the node are shifted to 0-based.
        /// </summary>
        private class iSpec
        {
            #region Public Member Fields

            public readonly string field;

            public readonly int accIdx, idx, row, col, width, offset, mask, dec, @case;

            public readonly bool num, literal;

            #endregion

            #region Constructor


            ///<summary>
            ///Constructor that takes a reference to a dataset spec</summary>
            public iSpec(XmlNode specnode)
            {
                // These defaults are not shifted, so an absent COL leaves col at 1 while COL given
                // as 1 gives 0.
                this.field = String.Empty;
                this.col = 1;
                accIdx = row = width = offset = dec = @case = idx = 0;
                num = literal = false;
                this.mask = 1;
                foreach (XmlNode n in specnode.ChildNodes)
                {
                    // Names are compared in upper case, so child element names are
                    // case-insensitive; unknown names, text and whitespace nodes match no case and
                    // are ignored.
                    string pn = n.Name.ToUpper();
                    string tval = null;
                    int ival = 0;
                    switch (pn)
                    {
                        case "FIELD":
                        case "CASE":
                        case "ROW":
                        case "COL":
                        case "WIDTH":
                        case "OFFSET":
                        case "MASK":
                        case "DEC":
                        case "IDX":
                        case "NUM":
                        case "LIT":
                        case "ACCIDX":
                            tval = n.InnerText;
                            if ((pn != "FIELD") && (pn != "NUM") && (pn != "LIT"))
                            {
                                // A non-numeric value parses to 0, so DEC and every other numeric
                                // setting is never negative.
                                Int32.TryParse(tval, out ival);
                                if (ival < 0)
                                    ival = 0;
                                // ROW 1 and ROW 0 both become 0, so both hit the first template
                                // line.
                                if (((pn == "ROW") || (pn == "COL")) && (ival > 0))
                                    ival--; //1 based index for rows and cols
                            }
                            else if ((pn == "NUM") || (pn == "LIT"))
                            {
                                bool b;
                                // NUM and LIT accept true or false in any letter case or an
                                // unsigned integer, non-zero meaning true; anything else gives
                                // false.
                                if (!Boolean.TryParse(tval, out b))
                                {
                                    try
                                    {
                                        uint u;
                                        UInt32.TryParse(tval, out u);
                                        b = Convert.ToBoolean(u);
                                    }
                                    catch { }
                                }
                                if (pn == "NUM") this.num = b;
                                else this.literal = b;
                            }
                            break;
                    }
                    switch (pn)
                    {
                        case "CASE":
                            this.@case = ival;
                            break;
                        case "FIELD":
                            this.field = tval;
                            break;
                        case "ROW":
                            this.row = ival;
                            break;
                        case "COL":
                            this.col = ival;
                            break;
                        case "WIDTH":
                            this.width = ival;
                            break;
                        case "OFFSET":
                            this.offset = ival;
                            break;
                        case "MASK":
                            this.mask = ival;
                            break;
                        case "DEC":
                            this.dec = ival;
                            break;
                        case "IDX":
                            this.idx = ival;
                            break;
                        case "ACCIDX":
                            this.accIdx = ival;
                            break;
                    }
                }
                // A literal prints its FIELD text, and without WIDTH the field is as wide as that
                // text.
                if (this.literal)
                {
                    if (this.width == 0)
                        this.width = this.field.Length;
                    this.idx = 0;
                }
            }
            #endregion
        }

        /// <summary>
        /// The numeric values index FlexTags, and the stage loop and its jumps rely on this order.
        /// </summary>
        private enum FlexStage { Undefined = -1, RHeader = 0, Header = 1, Line = 2, Footer = 3, RFooter = 4 }

        #region Local Helper Methods

        /// <summary>
        /// E.g. under a culture with a comma separator "12.50" becomes "12,50" so that
        /// Convert.ToDecimal reads it under that culture.
        /// </summary>
        private string ReplaceDecimalSign(string num)
        {
            if (this.currentDecimalSeparator == this.invariantDecimalSeparator) return num;
            return num.Replace(this.invariantDecimalSeparator, this.currentDecimalSeparator);
        }

        /// <summary>
        /// Adds the node's value into slot accIdx-1 only for numeric specs with accIdx from 1 to
        /// 30; text that does not convert is ignored and adds nothing.
        /// </summary>
        private void AccumulatorAdd(iSpec sp, XmlNode dataNode)
        {
            if (sp.num && (sp.accIdx >= 1) && (sp.accIdx <= this.accumulators.Length))
            {
                try
                {
                    decimal num = Convert.ToDecimal(ReplaceDecimalSign(dataNode.InnerText));
                    // dec is never negative, so every value is rounded first, and with no DEC
                    // given it is rounded to a whole number before it is added.
                    if (sp.dec >= 0) num = Decimal.Round(num, sp.dec);
                    this.accumulators[sp.accIdx - 1] += num;
                }
                catch { return; }
            }
        }

        /// <summary>
        /// Copies the buffer line by line, replacing each @ followed by a three-digit code found in
        /// EscTable with its string; e.g. with entry 123 mapped to "xy", "A@123B" becomes "AxyB".
        /// </summary>
        private void ReplaceCodes(Stream src, StreamWriter dst)
        {
            StreamReader sr = new StreamReader(src);
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                int pos = 0;
                int now = 0;
                StringBuilder strb = new StringBuilder(line);
                while ((now = strb.ToString().IndexOf("@", pos)) != -1)
                {
                    // A @ needs three characters after it; in "ab@12" the @ is at index 2, past
                    // length-4, so scanning of the line stops.
                    if (now > strb.Length - 4) break;
                    string tmps = strb.ToString().Substring(now + 1, 3);
                    try
                    {
                        int ival = Convert.ToInt32(tmps);
                        // Unknown codes, non-numeric text and a table never loaded all throw here,
                        // and the catch leaves the text as is and moves one character on.
                        string escs = EscTable[ival];
                        if (escs != null)
                        {
                            strb.Remove(now, 4);
                            strb.Insert(now, escs);
                            // Scanning resumes after the inserted text, so any @ inside a
                            // replacement is never expanded again.
                            pos = now + escs.Length;
                        }
                        else
                            pos = now + 1;
                    }
                    catch { pos = now + 1; }
                }
                dst.WriteLine(strb.ToString());
            }
        }

        private void PrintListToFile(IEnumerable<string> l, StreamWriter sw)
        {
            foreach (string ss in l)
            {
                sw.WriteLine(ss);
            }
        }

        /// <summary>
        /// Returns n for a field "##ACCn" with n from 1 to the number of accumulators, and 0 for
        /// anything else.
        /// </summary>
        private int IsAccumulator(iSpec sp)
        {
            int ix = 0;
            try
            {
                string xs = sp.field.Trim();
                if (xs.StartsWith("##ACC"))
                {
                    Int32.TryParse(xs.Substring(5, xs.Length - 5), out ix);
                    if ((ix < 1) || (ix > this.accumulators.Length))
                        ix = 0;
                }
            }
            catch { }
            return ix;
        }

        /// <summary>
        /// Renders one spec into line sp.row of l: it builds a buffer of col spaces plus the field
        /// text, then copies exactly width characters at col over the line.
        /// </summary>
        private void ReplaceVar(List<string> l, iSpec sp, XmlNode n, uint tab)
        {
            int accIndex = 0;
            if (tab == 0) tab = 8;
            this.ExpandAsNeeded(l, sp);
            // Without a data node, a non-literal spec is printed only if it is an accumulator or a
            // numeric ## field such as ##PAGE.
            if ((n == null) && (!sp.literal))
            {
                accIndex = this.IsAccumulator(sp);
                if (accIndex == 0)
                {
                    if (!(sp.field.StartsWith("##") && sp.num))
                        return;
                }
            }
            StringBuilder strb = new StringBuilder();
            // The col-space prefix makes tabs in the value expand against the field's real column
            // in the line.
            if (sp.col > 0)
                strb.Append(new String(' ', sp.col));
            if (sp.literal || (!sp.num))
            {
                string xn = (sp.literal) ? sp.field : n.InnerText;
                // E.g. offset 2 turns "ABCDE" into "CDE"; offset 5 or more on that text gives an
                // empty string.
                if (sp.offset > 0)
                    xn = (sp.offset > xn.Length - 1) ? String.Empty : xn.Substring(sp.offset);
                strb.Append(xn);
                strb = new StringBuilder(ReplaceTabs(strb.ToString(), 8));
                // Short text is padded to col+width, and longer text is cut to width by the
                // Substring below.
                int spc = (sp.col + sp.width) - strb.Length;
                if (spc > 0) strb.Append(new String(' ', spc));
            }
            else
            {
                decimal nm = 0;
                try
                {
                    if (accIndex > 0)
                        nm = this.accumulators[accIndex - 1];
                    else if (sp.field == "##PAGE") nm = this.CurPage;
                    else if (sp.field == "##TOTALPAGES") nm = this.TotalPages;
                    else
                        nm = Convert.ToDecimal(ReplaceDecimalSign(n.InnerText));
                    // A value that does not convert stays 0.
                    if (sp.dec >= 0) nm = Decimal.Round(nm, sp.dec);
                }
                catch { }

                string numbstr;
                // Mask 1 prints the number with dec decimals under the current culture, mask 2
                // prints blanks for zero and any other mask blanks the field.
                if (sp.mask == 1)
                    numbstr = (sp.dec >= 0) ? nm.ToString("F" + sp.dec.ToString()) : nm.ToString();
                else if (sp.mask == 2)
                {
                    if (nm == 0) numbstr = new String(' ', sp.width);
                    else numbstr = (sp.dec >= 0) ? nm.ToString("F" + sp.dec.ToString()) : nm.ToString();
                }
                else numbstr = new String(' ', sp.width);

                // Numbers are right-aligned; one too wide keeps its rightmost width characters,
                // e.g. width 5 turns "123456" into "23456".
                int spc = sp.width - numbstr.Length;
                if (spc > 0) strb.Append(new String(' ', spc));
                strb.Append((spc < 0) ? numbstr.Substring(-spc) : numbstr);
            }
            // Splices the field into the line; ExpandAsNeeded has made the line at least col+width
            // long, so both substrings are in range.
            string s = l[sp.row];
            StringBuilder sb = new StringBuilder(s.Substring(0, sp.col));
            sb.Append(strb.ToString().Substring(sp.col, sp.width));
            sb.Append(s.Substring(sp.col + sp.width));
            l[sp.row] = sb.ToString();
        }

        /// <summary>
        /// Adds empty lines up to sp.row and pads that line with spaces to col+width, e.g. row 3 on
        /// a one-line list adds three empty lines.
        /// </summary>
        private void ExpandAsNeeded(List<string> l, iSpec sp)
        {
            if (sp.row >= l.Count)
            {
                for (int k = l.Count; k <= sp.row; k++)
                    l.Add(String.Empty);
            }
            string s = l[sp.row];
            int spc = sp.col + sp.width - s.Length;
            if (spc > 0)
            {
                StringBuilder sb = new StringBuilder(s);
                sb.Append(new String(' ', spc));
                l[sp.row] = sb.ToString();
            }
        }

        /// <summary>
        /// Expands tabs in every line of the list in place.
        /// </summary>
        private void ReplaceTabs(List<string> l, uint tab)
        {
            if (tab == 0) tab = 8;
            for (int x = 0; x < l.Count; x++)
            {
                l[x] = this.ReplaceTabs(l[x], tab);
            }
        }

        /// <summary>
        /// Returns the string unchanged when it has no tab.
        /// </summary>
        private string ReplaceTabs(string l, uint tab)
        {
            if (tab == 0) tab = 8;
            StringBuilder sb;
            int pos = 0;
            int now = 0;
            bool hastabs = false;
            sb = new StringBuilder();
            while ((now = l.IndexOf('\t', pos)) > -1)
            {
                hastabs = true;
                if (now > pos)
                    sb.Append(l.Substring(pos, now - pos));
                // The next stop is the next multiple of tab after the current output length, so a
                // tab always adds at least one space: "ab\tc" becomes "ab" plus 6 spaces plus "c",
                // and a tab at column 8 adds 8.
                long tobeins = ((sb.Length / tab) + 1) * tab;
                tobeins -= sb.Length;
                if (tobeins > 0) sb.Append(new String(' ', (int)tobeins));
                pos = now + 1;
            }
            if (hastabs)
            {
                sb.Append(l.Substring(pos));
                return sb.ToString();
            }
            else return l;
        }

        /// <summary>
        /// Treats tag as a slash path: returns, in document order, elements named by the last part
        /// whose ancestors match the earlier parts, with "*" matching any name.
        /// </summary>
        private List<XmlNode> FilterElements(XmlDocument doc, string tag)
        {
            List<string> path = new List<string>();
            int now;
            int pos = 0;
            bool haspath = false;
            tag = tag.Trim();
            while ((now = tag.IndexOf('/', pos)) > -1)
            {
                haspath = true;
                string part = tag.Substring(pos, now - pos);
                // A leading slash adds a "#document" step, so "/Invoice/Qty" needs Invoice to be
                // the root element.
                if (part == String.Empty) part = "#document";
                path.Add(part);
                pos = now + 1;
                // Repeated slashes count as one.
                while ((pos < tag.Length) && (tag[pos] == '/'))
                    pos++;
            }
            path.Add(haspath ? tag.Substring(pos) : tag);

            XmlNodeList candidates = doc.GetElementsByTagName(path[path.Count - 1]);
            List<XmlNode> res = new List<XmlNode>();
            for (int k = 0; k < candidates.Count; k++)
            {
                int lvl = path.Count - 1;
                XmlNode xn = candidates[k];
                bool match = true;
                while (lvl >= 1)
                {
                    XmlNode parent = xn.ParentNode;
                    // Ancestors are checked from the nearest parent outward, one path part per
                    // level.
                    if ((parent == null) || ((parent.Name != path[lvl - 1]) && ("*" != path[lvl - 1])))
                    {
                        match = false;
                        break;
                    }
                    lvl--;
                    xn = xn.ParentNode;
                }
                if (match) res.Add(candidates[k]);
            }
            return res;
        }

        /// <summary>
        /// Fills a data spec: outside the Line stage it prints one chosen node into hl; in the Line
        /// stage it fills this page's items in outl, cloning hl for items not yet created.
        /// </summary>
        private void NotAccumulator(XmlDocument xd, List<string> hl, List<List<string>> outl, iSpec sp)
        {
            // Page numbers need no data lookup; during the Line stage they land in hl, so they
            // reach only items cloned from hl afterwards.
            if (sp.field == "##PAGE" || sp.field == "##TOTALPAGES")
            {
                ReplaceVar(hl, sp, null, 8);
                return;
            }
            int num;
            List<XmlNode> xl = this.FilterElements(xd, sp.field);
            if (xl != null)
            {
                if ((num = xl.Count) > 0)
                {
                    if (this.stage != FlexStage.Line)
                    {
                        int nodeIndex;
                        // IDX is 1-based and picks that node, 0 picks the first, and an IDX beyond
                        // the list leaves the field empty.
                        if ((sp.idx > 0) && (sp.idx <= num))
                            nodeIndex = sp.idx - 1;
                        else if ((sp.idx < 0) || (sp.idx > num))
                            nodeIndex = -1;
                        else nodeIndex = 0;
                        if (nodeIndex >= 0)
                        {
                            this.ReplaceVar(hl, sp, xl[nodeIndex], 8);
                            return;
                        }
                    }
                    else //flex-line
                    {
                        // Window of items for this page: PgStartIdx up to max items further on,
                        // or all items when there is no cap. The longest list sets TotalLines.
                        int max = (this.MaxItems > 0) ? (this.PgStartIdx + this.MaxItems) : num;
                        // E.g. max 10, PgStartIdx 10 and a 14-node list fill items 10 to 13 into
                        // outl[0] to outl[3].
                        if (max > num) max = num;
                        if (num > this.TotalLines) this.TotalLines = num;
                        int xx = outl.Count;
                        // Items are cloned from hl only up to this page's window; items already
                        // created are kept, so later specs write into the same item copies.
                        for (; xx < max - this.PgStartIdx; xx++)
                            outl.Add(new List<string>(hl));

                        for (xx = this.PgStartIdx; xx < max; xx++)
                        {
                            XmlNode xn = xl[xx];
                            this.AccumulatorAdd(sp, xn);
                            this.ReplaceVar(outl[xx - this.PgStartIdx], sp, xn, 8);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a missing section element: it may move stage for the caller's increment, pads
        /// the page where a page ends, and returns false only for a missing reportfooter when a
        /// footer exists, in which case curTagList is left holding the footer so the report footer
        /// reuses that layout.
        /// </summary>
        private bool ShouldContinueOnEmptyNL(XmlDocument xf, StreamWriter sw)
        {
            bool todo = false, rpprinted = false;
            FlexStage prev = this.stage;
            switch (prev)
            {
                case FlexStage.RFooter:
                    this.curTagList = xf.GetElementsByTagName(this.FlexTags[(int)FlexStage.Footer]);
                    if ((this.curTagList == null) || (this.curTagList.Count == 0))
                        todo = true;
                    break;
                case FlexStage.Line:
                    // After the caller's increment this resumes at the report footer; rpprinted
                    // suppresses padding.
                    this.stage = FlexStage.Footer;//skip to footer due to empty Line NL
                    rpprinted = true;
                    todo = true;
                    break;
                case FlexStage.Footer:
                    // Without a footer, more items start a new page at Header after the increment;
                    // otherwise the Footer value plus the increment leads to the report footer.
                    if (this.ProcessedLines < this.TotalLines)
                    {
                        this.stage = FlexStage.RHeader;//skip to report header due to empty Footer NL
                    }
                    else
                        this.stage = FlexStage.Footer;
                    this.CurPage++;
                    rpprinted = this.stage == FlexStage.Footer;
                    todo = true;
                    break;
                default:
                    todo = true;
                    break;
            }
            if (todo)
            {
                if (this.PageLines > 0)
                {
                    // Padding happens only where a page ends: a footer stage that starts a new
                    // page, or the missing report footer.
                    if (((prev == FlexStage.Footer) && (!rpprinted)) || (prev == FlexStage.RFooter))
                    {
                        int x = this.PageLines - (this.CurLine % this.PageLines);
                        if (x != this.PageLines)
                            for (int k = 0; k < x; k++)
                            {
                                sw.WriteLine();
                                CurLine++;
                            }
                    }
                }
                return true;
            }
            return false;
        }


        /// <summary>
        /// Writes literal specs of the current section: into hl outside the Line stage, or into
        /// every item of outl in list mode.
        /// </summary>
        private void ReplaceLiterals(List<string> hl, List<List<string>> outl)
        {
            int cnt = curTagList[0].ChildNodes.Count;
            for (int k = 0; k < cnt; k++)
            {
                XmlNode xn = curTagList[0].ChildNodes[k];
                if (xn.Name == "spec")
                {
                    iSpec x = new iSpec(xn);
                    // Specs with case 0 always apply; other cases apply only when they equal the
                    // case FlexInstructions set for this section.
                    if ((this.stage == FlexStage.RHeader) && (x.@case != 0) && (x.@case != this.fi.ReportHeaderCase)) continue;
                    if ((this.stage == FlexStage.Header) && (x.@case != 0) && (x.@case != this.fi.HeaderCase)) continue;
                    if ((this.stage == FlexStage.Footer) && (x.@case != 0) && (x.@case != this.fi.FooterCase)) continue;
                    if ((this.stage == FlexStage.RFooter) && (x.@case != 0) && (x.@case != this.fi.ReportFooterCase)) continue;
                    // List-mode items use only case-0 specs, since they are all built from the
                    // case-0 template.
                    if ((this.stage == FlexStage.Line) && (x.@case != 0)) continue;
                    if (!x.literal) continue;
                    if (this.stage != FlexStage.Line)
                    {
                        ReplaceVar(hl, x, null, 8);
                    }
                    else //flex-line
                    {
                        foreach (List<string> itemLines in outl)
                            ReplaceVar(itemLines, x, null, 8);
                    }
                }
            }
        }
        #endregion


        /// <summary>
        /// Writes data specs of the current section with the same case filtering as
        /// ReplaceLiterals; accumulator specs print only outside the Line stage, and others go
        /// through NotAccumulator.
        /// </summary>
        private void ReplaceVariables(XmlDocument xd, List<string> hl, List<List<string>> outl)
        {
            int cnt = curTagList[0].ChildNodes.Count;
            for (int k = 0; k < cnt; k++)
            {
                XmlNode xn = curTagList[0].ChildNodes[k];
                if (xn.Name == "spec")
                {
                    iSpec x = new iSpec(xn);
                    if (x.literal) continue;
                    //rep hdr spec with same case as fi.rphdr are printed in here
                    if ((this.stage == FlexStage.RHeader) && (x.@case != 0) && (x.@case != this.fi.ReportHeaderCase)) continue;
                    if ((this.stage == FlexStage.Header) && (x.@case != 0) && (x.@case != this.fi.HeaderCase)) continue;
                    if ((this.stage == FlexStage.Footer) && (x.@case != 0) && (x.@case != this.fi.FooterCase)) continue;
                    if ((this.stage == FlexStage.RFooter) && (x.@case != 0) && (x.@case != this.fi.ReportFooterCase)) continue;
                    if ((this.stage == FlexStage.Line) && (x.@case != 0)) continue;

                    if (IsAccumulator(x) != 0)
                    {
                        if (this.stage != FlexStage.Line)
                        {
                            this.ReplaceVar(hl, x, null, 8);
                        }
                    }
                    else //not an accumulator
                    {
                        this.NotAccumulator(xd, hl, outl, x);
                    }
                }
            }
        }
    }
}
