namespace BrileDor.Geometry.MeshOps
{
	using MeshLib;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Geometry;
	using SurfaceCurve;
	
	/// <summary>
	/// The IMeshClipper interface defines a model that can be used for clipping a triangle mesh
	/// model with. 
	/// </summary>
	public interface IMeshClipper
	{
		/// <summary>
		/// The clipping polygon set. All polygons should be set, even if there is only a single polygon.
		/// </summary>
		/// <param name="polygons">Set of closed polygons, that will then represent the clipping polygon</param>
		void SetClippingPolygon(ICollection<IPolyline2> polygons);

		/// <summary>
		/// The curve factory is used to create the curve that is to be used to represent the clipped polygon. This polygon will then
		/// define the clipping plane
		/// </summary>
		ISurfaceCurveFactory CurveFactory { get; }

        /// <summary>
        /// The class type of the curve that is to be created.
        /// </summary>
        Type CurveType { get; set; }

		/// <summary>
		/// The inside part of the mesh, i.e. the part of the mesh that is inside the clipping polygon.
		/// </summary>
		IMesh Inside { get; }

		/// <summary>
		/// The outside part of the mesh, i.e. the part of the mesh that is outside the clipping polygon.
		/// </summary>
		IMesh Outside { get; }
	}
}
