using System;
using System.IO;
using com.bratanix.ZaltalinControls;

// Writes a report from a template and a data file:
//   Example.exe [template] [data] [codes] [output]
// By default it uses the sample files beside this program and writes report.txt there.
class Program
{
    static int Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string template = args.Length > 0 ? args[0] : Path.Combine(dir, "template.xml");
        string data = args.Length > 1 ? args[1] : Path.Combine(dir, "data.xml");
        string codes = args.Length > 2 ? args[2] : Path.Combine(dir, "codes.xml");
        string output = Path.GetFullPath(args.Length > 3 ? args[3] : Path.Combine(dir, "report.txt"));

        iFlex flex = new iFlex();
        flex.CodesFile = codes;
        bool ok = flex.ProcessFile(template, data, output);
        Console.WriteLine(ok ? "Report written to " + output : "The report failed; " + output + " was not written.");
        return ok ? 0 : 1;
    }
}
