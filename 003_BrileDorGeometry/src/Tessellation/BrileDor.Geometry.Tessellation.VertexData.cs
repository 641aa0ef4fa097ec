/*
 * Describes one label on a triangle's perimeter, either a corner or one end of a section strip,
 * with its position along the perimeter. Labels sort by position, then by type, and can tell
 * whether they share a strip and which way a cycle of them turns.
 */
namespace BrileDor.Geometry.Tessellation
{
using System;
using System.Collections.Generic;
using System.Linq;
using MathLib;
using BrileDor.Geometry.MeshLib;

public class VertexData : IComparable
{
    /// <summary>
    /// END -> TRIANGLE, PATH, IND
    /// TRIANGLE -> END, PATH
    /// PATH -> TRIANGLE, END
    /// </summary>
    public enum VertexType : byte
    {
        END = 0, TRIANGLE = 1, START = 2
    }

    public double Pos { get; }
    public VertexType Type { get; }
    public IPolyline2 SectionLine { get; }
    /// <summary>
    /// Corner number 0 to 2, or -1 for strip labels.
    /// </summary>
    public sbyte CornerIndex { get; }

    // triangle
    public VertexData(sbyte index, double pos)
    {
        if (index < 0 || index >= 3)
        {
            throw new ArgumentException("VertexData index should be [0,3)");
        }

        CornerIndex = index;
        SectionLine = null;
        Pos = pos;
        Type = VertexType.TRIANGLE;
    }

    // cross the plane
    public VertexData(IPolyline2 strip, VertexType type, double pos)
    {
        if (type == VertexType.TRIANGLE)
            throw new ArgumentException("VertexData type should not be TRIANGLE when using this constructor");

        CornerIndex = -1;
        SectionLine = strip;
        Pos = pos;
        Type = type;
    }

    /// <summary>
    /// Positions within tolerance fall back to type order END, corner, START; a non-VertexData
    /// argument throws on the cast.
    /// </summary>
    public int CompareTo(object obj)
    {
        VertexData rhs = (VertexData)obj;
        if (!OnSamePos(rhs)) return Pos.CompareTo(rhs.Pos);
        return Type.CompareTo(rhs.Type);
    }

    public bool OnSamePos(VertexData rhs)
    {
        // Tolerance is relative to the larger magnitude of both positions, and never smaller than at 1.
        return Math.Abs(Pos - rhs.Pos) <= Math.Max(1.0, Math.Max(Math.Abs(Pos), Math.Abs(rhs.Pos))) * Constants.DoubleEpsilon;
    }

    public bool SameSeg(VertexData l2)
    {
        // Corners have no strip, so they never share one.
        return SectionLine != null && SectionLine == l2.SectionLine;
    }

    /// <summary>
    /// A cycle with strip labels at both ends turns counter-clockwise when it ends in a START.
    /// Otherwise, an END followed directly by its own strip's next label marks a clockwise cycle.
    /// </summary>
    public static bool IsCCW(IList<VertexData> loop)
    {
        // process circular loopback sit on the plane
        if (loop.First().Type != VertexData.VertexType.TRIANGLE &&
            loop.Last().Type != VertexData.VertexType.TRIANGLE)
        {
            if (loop.Last().Type == VertexData.VertexType.START) return true;
            return false;
        }

        for (int i = 0; i < loop.Count; i++)
        {
            int j = i + 1;
            if (j < loop.Count && loop[i].SectionLine == loop[j].SectionLine && loop[i].Type == VertexData.VertexType.END)
            {
                return false;
            }
        }

        return true;
    }
}
}
