/*
 * Demonstrates one call into the FormDll coder: it takes an STL path, or writes a one-triangle
 * sample, builds a three-point path with matching centre points and prints the result code and, on
 * success, the NC text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FormDll;

// Usage: FormDllExample.exe [tooth.stl]. Without an argument a one-triangle STL is written first.
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string stl = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example-tooth.stl");
        // The sample is written only when no path is given.
        if (args.Length == 0)
            File.WriteAllText(stl, "solid t\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 5 0 0\nvertex 0 5 0\nendloop\nendfacet\nendsolid t\n");
        var path = new List<GCoder.APoint3D> { new GCoder.APoint3D { X = 5 }, new GCoder.APoint3D { Y = 5 }, new GCoder.APoint3D { X = -5 } };
        var center = new List<GCoder.APoint3D> { new GCoder.APoint3D { X = 1 }, new GCoder.APoint3D { Y = 1 }, new GCoder.APoint3D { X = -1 } };
        // The using block disposes the coder after the call.
        using (var coder = new GCoder())
        {
            coder.DllCallNCOutput(new GCoder.ParStruct(), stl, path, center, out string nc, out int result);
            Console.WriteLine("DllCallNCOutput Result = " + result + (result < 0 ? " (refused at the KeyPro licence check)" : ""));
            // The NC text is printed only for a positive result.
            if (result > 0) Console.WriteLine(nc);
        }
    }
}
