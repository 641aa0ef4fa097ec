/*
 * Holds a planar displacement as a rotation angle plus a translation vector; the plus operator
 * adds two of them part by part, and equality requires both parts to match exactly.
 */
using System;
using BrileDor.MathLib;

namespace BrileDor.Geometry
{
    internal class DisplacementOrganizer : IEquatable<DisplacementOrganizer>
    {
        internal double angRot;
        internal HVector trans;

        internal DisplacementOrganizer(double angGiven = 0.0, HVector transGiven = new HVector())
        {
            angRot = angGiven;
            trans = transGiven;
        }

        public static DisplacementOrganizer operator +(DisplacementOrganizer dispA, DisplacementOrganizer dispB)
        {
            // Angles and translations are summed separately, e.g. 0.1 rad plus 0.2 rad gives 0.3
            // rad; no matrix composition happens.
            return new DisplacementOrganizer(dispA.angRot + dispB.angRot, dispA.trans + dispB.trans);
        }
        public override string ToString()
        {
            return String.Format("{0:0.000} rad, translation {1}", angRot, trans);
        }
        public bool Equals(DisplacementOrganizer other)
        {
            // double.Equals has no tolerance, so near-equal angles differ, though two NaN angles
            // compare equal.
            return angRot.Equals(other.angRot) && trans.Equals(other.trans);
        }
        public override bool Equals(object obj)
        {
            DisplacementOrganizer other = obj as DisplacementOrganizer;
            if (other == null) return false;
            return this.Equals(other);
        }
    }
}
