/*
 * Loads a mesh, prints its triangle count, area, volume and bad-edge count, reduces it by the
 * given ratio (0.5 by default) and saves it. It prints the same figures for the result.
 */
using System;
using System.Globalization;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Simplification;
using BrileDor.Geometry.Utilities;

// Loads a model, reports it, simplifies it and saves it: GeometryExample in.stl out.stl [ratio]
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: GeometryExample in.stl out.stl [ratio]");
            return 1;
        }
        // Parsing with the invariant culture means "0.3" is read the same whatever the system
        // locale.
        double ratio = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 0.5;
        var mesh = MeshFactory.MakeMesh(args[0], 1e-4f);
        var query = new TriSetQuery(mesh);
        Console.WriteLine($"triangles {mesh.NumOfTriangles}, area {query.SurfaceArea():F3}, volume {query.Volumn():F3}, bad edges {new MeshDiagnosis(mesh).GetNumOfBadEdges()}");
        var reduced = EdgeContraction.MeshReduction(mesh, ratio, 0.5);
        Console.WriteLine($"simplified to {reduced.NumOfTriangles} triangles, volume {new TriSetQuery(reduced).Volumn():F3}, bad edges {new MeshDiagnosis(reduced).GetNumOfBadEdges()}");
        // Returns 0 after a successful save, 2 if saving fails and 1 on missing arguments.
        return reduced.Save(args[1], "GeometryExample") ? 0 : 2;
    }
}
