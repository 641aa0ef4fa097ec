using System;

namespace BrileDor.MathLib.ImplicitFunc
{
	public abstract class AbstractScalarField : IScalarField
	{
		BoundingBox domain;
		/// <summary>
		/// Calculate the value of a certain position.
		/// Note: this function overrides the one defined in Point3D, because this one holds an 
		/// independent and identity meaning from Point3D
		/// </summary>
		/// <param name="pos"></param>
		/// <returns></returns>
		public abstract double GetValue(HVector pos);
        public abstract double GetValue(Point3D pos);
        
        /// <summary>
        /// Get the quality of the current scalar field.
        /// For example, if it is an empty cloud of points, then its quality would be 0, since it does not represents any valid surface
        /// If the object is a circle, then it quality is relative to the number of points we used to fit the circle
        /// </summary>
		public abstract bool GoodQuality { get; protected set; }

	    protected AbstractScalarField(BoundingBox domain)
		{
			// Copies the two corners into a new box so later changes to the caller's box do not
			// reach this field.
			this.domain = new BoundingBox();
            this.domain.AddPoint(domain.LowerLeft);
            this.domain.AddPoint(domain.UpperRight);
		}
        /// <summary>
        /// Returns the weight of a given position based on a C1 bjecting function
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public double Weight(HVector pos)
	    {
	        // The weight is 0 outside the domain. Domain returns a clone, so every use here works
	        // on a fresh copy.
	        if (!Domain.Contains(pos)) 
                return 0;

	        var dim = Domain.Dimension;
	        dim.X *= dim.X;
            dim.Y *= dim.Y;
            dim.Z *= dim.Z;

            var A = Domain.GetCorner(0);
	        var B = Domain.GetCorner(7);
	        // The product of the six corner distances, scaled by 64 over the squared extents, is 1
	        // at the center and 0 on the faces. So tmp runs from 0 at the center to 1 on the
	        // boundary.
	        var tmp = 1 - (64 * (A.X - pos.X) * (pos.X - B.X) * (A.Y - pos.Y) *
	                       (pos.Y - B.Y) * (A.Z - pos.Z) * (pos.Z - B.Z))/(dim.X * dim.Y * dim.Z);
	        var tmp2 = tmp*tmp;

	        // This is 1 - smoothstep(tmp) with -6t⁵+15t⁴-10t³: worked example, tmp = 0 gives 1 and
	        // tmp = 1 gives 0, with zero slope at both ends.
	        return -6 * tmp2 * tmp2 * tmp + 15 * tmp2 * tmp2 - 10 * tmp2 * tmp + 1;
	    }
        /// <summary>
        /// The domain of this ScalarField. 
        /// </summary>
		public BoundingBox Domain
		{
			get { return (BoundingBox)domain.Clone(); }
		}

	}	
}
