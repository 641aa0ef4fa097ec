/*
 * Combines two scalar fields as a union: the value at a point is the smaller of the two, and the
 * domain is the union of both bounding boxes. Under the inside-negative convention that
 * SphereicalFunc uses, a point is inside if it is inside either field.
 */
using System;

namespace BrileDor.MathLib.ImplicitFunc
{
    public class UnionFunc : AbstractScalarField
    {
        #region Private Field
        private IScalarField _func1;
        private IScalarField _func2;
        #endregion

        public UnionFunc(IScalarField func1, IScalarField func2) : base(func1.Domain.Union(func2.Domain))
        {
            _func1 = func1;
            _func2 = func2;
        }

        public override double GetValue(Point3D pos)
        {
            return Math.Min(_func1.GetValue(pos), _func2.GetValue(pos));
        }

        public override double GetValue(HVector pos)
        {
            return GetValue((Point3D)pos);
        }

        /// <summary>
        /// Reports true whatever the quality of either input, and the setter discards any
        /// assignment.
        /// </summary>
        public override bool GoodQuality
        {
            get
            {
                return true;
            }
            protected set
            {
            }
        }
    }
}
