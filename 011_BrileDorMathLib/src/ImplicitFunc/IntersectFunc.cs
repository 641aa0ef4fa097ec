/*
 * Combines two scalar fields by taking the larger value at each point, over the intersection of
 * their domains. This is the usual intersection when negative values mean inside.
 */
using System;


namespace BrileDor.MathLib.ImplicitFunc
{
    public class IntersectFunc : AbstractScalarField
    {
        private IScalarField func1, func2;
        public IntersectFunc(IScalarField func1, IScalarField func2)
            : base(func1.Domain.Intersect(func2.Domain))
        {
            this.func1 = func1;
            this.func2 = func2;
        }

        public override double GetValue(Point3D pos)
        {
            return Math.Max(func1.GetValue(pos), func2.GetValue(pos));
        }

        public override double GetValue(HVector pos)
        {
            return GetValue((Point3D)pos);
        }


        /// <summary>
        /// Reports good quality unconditionally and ignores assignments.
        /// </summary>
        public override bool GoodQuality { get { return true; } protected set { } }
    }
}
