/*
 * Combines two scalar fields so that the first has the second taken away. The value at a point is
 * the larger of the first field and the negated second field, and the domain comes from the first
 * field.
 */
using System;
using System.Linq;

namespace BrileDor.MathLib.ImplicitFunc
{
    /// <summary>
    /// An implicit function representing the first function with the second one subtracted 
    /// </summary>
    public class SubtractFunc : AbstractScalarField
    {
        #region Data Members
        IScalarField _func1;
        IScalarField _func2;
        #endregion

        #region Public Members
        public SubtractFunc(IScalarField func1, IScalarField func2)
            : base(func1.Domain)
        {
            _func1 = func1;
            _func2 = func2;
        }

        public override double GetValue(Point3D pos)
        {
            // Example: f1 = −1 and f2 = 2 give −1; f1 = −1 and f2 = −3 give 3.
            return Math.Max(_func1.GetValue(pos), -_func2.GetValue(pos));
        }

        public override double GetValue(HVector pos)
        {
            return GetValue((Point3D)pos);
        }

        public override bool GoodQuality
        {
            get
            {
                // Always reports true; the setter discards any value.
                return true;
            }
            protected set { }
        }
        #endregion
    }
}
