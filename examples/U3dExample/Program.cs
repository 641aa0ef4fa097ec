/*
 * Converts an STL mesh into a U3D file, adding a material, the default view and light, a geometry
 * node and a model node that refers to them by name. It then flushes the writer and closes the
 * file. It reads the file back and lists each block's tag, type and name, then prints the base
 * face and position counts from the first ClodBaseMeshContinuation block.
 */
using System;
using System.IO;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.U3dLibrary;
using BrileDor.U3dLibrary.GeometryGenerator;
using BrileDor.U3dLibrary.Resource;

// Writes an STL mesh as a U3D scene, reads the file back and prints its blocks.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: U3dExample in.stl out.u3d");
            return 1;
        }
        var mesh = MeshFactory.MakeMesh(args[0]);
        // Closing the stream at the end of the using block lets the file length below be read in
        // full.
        using (var output = new FileStream(args[1], FileMode.Create))
        {
            var writer = new U3dWriter(new BinaryWriter(output));
            writer.AddMaterial("Material", new FColor(0.9f, 0.9f, 0.8f));
            writer.AddDefaultView();
            writer.AddDefaultLight(new FColor(1, 1, 1));
            writer.AddGeometryNode("Model", mesh);
            // The model node links the geometry "Model" with the material "Material" by name.
            writer.AddModelNode("Model", "", "Material");
            writer.Flush();
        }
        Console.WriteLine($"wrote {args[1]}: {mesh.NumOfTriangles} triangles, {mesh.NumOfPoints} points, {new FileInfo(args[1]).Length} bytes");
        using (var input = File.OpenRead(args[1]))
        {
            var reader = new U3dReader(input);
            reader.Load();
            foreach (var block in reader.BlockList)
                Console.WriteLine($"{block.Tag:X8} {block.GetType().Name} '{block.Name}'");
            // First throws if the file holds no ClodBaseMeshContinuation block.
            var baseMesh = reader.BlockList.OfType<ClodBaseMeshContinuation>().First();
            Console.WriteLine($"read {reader.BlockList.Count} blocks, {reader.ModifierChains.Count} chains, {baseMesh.BaseFaceCount} faces, {baseMesh.BasePosCount} positions");
        }
        return 0;
    }
}
