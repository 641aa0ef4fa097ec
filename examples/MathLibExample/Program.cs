/*
 * Reads points from a text file, fits a NURBS curve within a tolerance (0.01 by default), then
 * prints the curve's length and its position and curvature at five evenly spaced parameters.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BrileDor.MathLib;

// Fits a NURBS curve through the points of a text file (x y z per line) and prints its length and a few points.
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("usage: MathLibExample <points.txt> [tolerance]");
            return 1;
        }
        // Fields may be separated by spaces, tabs, commas or semicolons. Lines with fewer than
        // three fields are skipped, extra fields are ignored, and a non-numeric field throws.
        var points = File.ReadAllLines(args[0])
            .Select(l => l.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f.Length >= 3)
            .Select(f => new Point3D(double.Parse(f[0], CultureInfo.InvariantCulture), double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture)))
            .ToList();
        double tolerance = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 0.01;
        // The count passed first is half the points, at least 4; for example, 20 points give 10
        // and 6 points give 4.
        var curve = NurbsCurve.ApproximateCurve((ushort)Math.Max(4, points.Count / 2), points, tolerance);
        Console.WriteLine($"{points.Count} points, length {curve.GetLength(0, 1):0.####}");
        // Samples u at 0, 0.25, 0.5, 0.75 and 1.
        for (int i = 0; i <= 4; i++)
        {
            var p = curve.GetPoint(i / 4.0);
            Console.WriteLine(FormattableString.Invariant($"u={i / 4.0:0.00}  ({p.X:0.####}, {p.Y:0.####}, {p.Z:0.####})  curvature {curve.GetCurvature(i / 4.0):0.####}"));
        }
        return 0;
    }
}
