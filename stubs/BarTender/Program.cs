// Stand-in for the BarTender label printer program (bartend.exe). It prints nothing: it appends
// its command line to bartend.log beside itself, so a print request can be checked.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bartend.log");
        File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
