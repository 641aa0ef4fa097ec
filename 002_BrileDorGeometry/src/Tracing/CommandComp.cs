/*
 * Bundles one tracer command: X, Y and Z of the position and the C rotation (in W) share one
 * HVector, while A and B sit beside it. The indexer reads and writes any of these by
 * ComponentType. The implicit conversions to and from HVector carry only that vector, so A and B
 * are lost one way and zeroed the other. Equality compares positions with a tolerance but
 * rotations exactly.
 */
namespace BrileDor.Geometry.Tracing
{
    using MathLib;
    using System;

    /// <summary>
    /// Command for a tracer: position and C rotation in one vector, plus A and B rotations.
    /// </summary>
    public struct CommandComp
    {
        public HVector XYZ_C { get; internal set; }

        internal double A { get; set; }

        public double B { get; internal set; }

        public double X => this.XYZ_C.X;

        public double Y => this.XYZ_C.Y;

        public double Z => this.XYZ_C.Z;

        public double W => this.XYZ_C.W;

        internal double this[ComponentType type]
        {
            get
            {
                // A type whose numeric value is below the count of AxisDir names is read from the
                // vector by casting it to AxisDir; past that, only B has a value and every other
                // type reads as NaN.
                if ((int)type < Enum.GetNames(typeof(AxisDir)).Length)
                {
                    HVector xyzc = this.XYZ_C;
                    return xyzc[(AxisDir)type];
                }

                return (type == ComponentType.B) ? this.B : double.NaN;
            }

            set
            {
                // Only X, Y, Z, C and B can be set; any other type is ignored without error.
                if (type == ComponentType.X || type == ComponentType.Y || type == ComponentType.Z || type == ComponentType.C)
                {
                    // Read, change and write back through a local, so the change reaches the
                    // stored vector even if HVector is a value type whose property getter hands
                    // out a copy.
                    HVector xyzc = this.XYZ_C;
                    xyzc[(AxisDir)type] = value;
                    this.XYZ_C = xyzc;
                }
                else if (type == ComponentType.B)
                {
                    this.B = value;
                }
            }
        }

        public CommandComp(HVector cmdGiven, double bGiven = 0.0)
        {
            this.XYZ_C = new HVector(cmdGiven);
            this.A = 0.0;
            this.B = bGiven;
        }

        public static implicit operator HVector(CommandComp compToConvert)
        {
            // Only the vector survives the conversion; A and B are dropped.
            HVector xyzc = compToConvert.XYZ_C;
            return new HVector(xyzc.X, xyzc.Y, xyzc.Z, xyzc.W);
        }

        public static implicit operator CommandComp(HVector objToConvert)
        {
            // A and B both start at zero on this path.
            return new CommandComp(objToConvert, 0.0);
        }

        public override string ToString()
        {
            // B and W are each printed twice, first in radians and then multiplied by
            // RadianToDegree.
            return string.Format("(X, Y, Z): {0:0.00000}, {1:0.00000}, {2:0.00000}, (A, B, C): {3:0.00000}, {4:0.00000}/ {5:0.00000}, {6:0.00000}/ {7:0.00000}",
                this.X, this.Y, this.Z, this.A, this.B, this.B * Criteria.RadianToDegree, this.W, this.W * Criteria.RadianToDegree);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is CommandComp))
                return false;

            CommandComp other = (CommandComp)obj;
            // Positions match when their difference is shorter than Tracer.PrecisionInTranslation;
            // W and B must be exactly equal, and A is not compared.
            return (other.XYZ_C - this.XYZ_C).Length < Tracer.PrecisionInTranslation && other.W == this.W && other.B == this.B;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
