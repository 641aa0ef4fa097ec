using System;
using BrileDor.MathLib;

namespace BrileDor.Geometry
{
    public class BoxInterference
    {
        public static HVector GetMostProtrudingPoint(BoundingBox boxToExamine, HVector dirToExamine)
        {
            dirToExamine = dirToExamine.Normal;
            // Starting at MinValue makes corner 0 always win the first comparison.
            double mostProtOverCenter = double.MinValue;
            HVector mostProt = default(HVector);
            for (Byte i = 0; i < 8; i++)
            {
                // project that over the dir to get the protrusion
                var protrusion = dirToExamine.Dot(boxToExamine[i] - boxToExamine.Center);
                // Strict comparison keeps the lowest-index corner on ties.
                if (protrusion > mostProtOverCenter)
                {
                    mostProtOverCenter = protrusion;
                    mostProt = boxToExamine[i];
                }
            }
            return mostProt;
        }
        public static bool IfBoxesInterfere(BoundingBox boxA, BoundingBox boxB)
        {
            // a dir that connects the centers
            LineSeg dir = new LineSeg(boxA.Center, boxB.Center);
            // project boxA to that dir
            HVector mostProtA = GetMostProtrudingPoint(boxA, dir.Direction);
            // B's corner is taken against the reversed direction, so each box reaches towards the
            // other.
            HVector mostProtB = GetMostProtrudingPoint(boxB, -dir.Direction);

            // Compares the centre distance with the projections of the centre-to-corner offsets
            // onto the centre line.
            HVector unitDir = dir.Direction.Normal;
            return dir.Length <= unitDir.Dot(mostProtA - boxA.Center) + (-unitDir).Dot(mostProtB - boxB.Center);
        }
    }
}
