#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;

using BrileDor.MathLib;

#endregion // Using directives

namespace BrileDor.Geometry.Dentition
{
    /// <summary>
    /// Data structure to represent some dental arch.
    /// </summary>
    internal struct DentalArch
    {
        #region Misc members

        /// <summary>
        /// The polynomial order of the cubic spline to be used with 'archDental'.
        /// </summary>
        internal static byte ArchNurbsOrder = 4;

        /// <summary>
        /// Default value for the midpoint between the dental crown tips.
        /// <para>This value is used at instantiation of this structure.</para>
        /// </summary>
        internal static Double DefaultMidpointValue = 0.5;

        /// <summary>
        /// Simulates a dental arch based on a list of points.
        /// </summary>
        /// <param name="ptsToSimulate">A collection of points to use as the basis in the simulation.</param>
        internal static NurbsCurve SimulateDentalArch(IList<HVector> ptsToSimulate)
        {
            // Order 4 gives a cubic curve, so at least four points are needed.
            return new NurbsCurve(DentalArch.ArchNurbsOrder, ptsToSimulate);
        }
        #endregion // Misc members

        #region Initialized data members

        /// <summary>
        /// The numerical value for the location of the crown tips middle point along the dental arch.
        /// </summary>
        private Double valMidpt;

        #endregion // Initialized data members

        #region General data members

        /// <summary>
        /// The center of the crown tips of the incisors of the dental arch.
        /// </summary>
        internal HVector centerTips;
        /// <summary>
        /// The occlusal direction of the dental arch.
        /// </summary>
        internal HVector dirOcclusal;

        /// <summary>
        /// The plane that is parallel to the '<seealso cref="dirOcclusal"/>' direction and passes 
        /// through the position on the '<see cref="archDental"/>' curve for which the parameter 
        /// is given by the '<see cref="IncisorMidpointValue"/>' property.
        /// <para>This plane is a local plane, that locally approximates the perpendicular bisector plane along 
        /// the symmetry direction between two opposite cusps in occlusion.</para>
        /// </summary>
        internal Plane plnApex;
        /// <summary>
        /// The plane passing through the incisor edges perpendicular to the occlusal direction of the full arch.
        /// </summary>
        internal Plane plnLevel;

        #endregion // General data members

        #region Constructors

        /// <summary>
        /// Constructs a new DentalArch instance, based on a list of points that served as the basis.
        /// </summary>
        /// <param name="archReference">A collection of points to use as reference for a dental arch,
        /// or a cubic NurbsCurve instance.</param>
        /// <param name="dirCrownRef">A reference direction that points to the direction of the crown of the tooth.</param>
        /// <param name="heightLeveling">The amount of elevation (or rather: dislevation) between the tips of the
        /// incisors as lower boundar for the leveling plane '<see cref="plnLevel"/>' that indicates how 
        /// high (or low) the crown tips are. Large positive values need to be provided when the alignment
        /// is performed for a lower arch, while large negative values need to be provided when an upper arch
        /// has to be aligned.</param>
        internal DentalArch(object archReference, HVector dirCrownRef, Double heightLeveling)
        {
            // Replaced in both recognised branches below, so it remains empty only for an
            // unrecognised reference.
            List<HVector> dataPtsArch = new List<HVector>();
            
            // initial simulation of dental arch:
            this.archDental = null;
            // Any IList of points, not only a List, takes this branch. A curve keeps its own data
            // points, so the plane fit below uses the same points in both cases. If archReference
            // is neither, archDental stays null and the next statement fails.
            if (archReference is IList<HVector>)
            {
                // Avoid copying when the input is already a List. In that case the caller's list
                // is shared rather than copied.
                dataPtsArch = archReference as List<HVector> ?? ((IList<HVector>)archReference).ToList();
                this.archDental = SimulateDentalArch(dataPtsArch);
            }
            else if (archReference is NurbsCurve)
            {
                this.archDental = archReference as NurbsCurve;
                dataPtsArch = this.archDental.DataPts.ToList();
            }
                        
            // center of the tips of the dental crowns of the incisors:
            this.centerTips = 0.5 * (this.archDental.Position(0.0) + this.archDental.Position(1.0));

            // occlusal direction:
            Plane ppArch = Plane.Approximate(dataPtsArch);
            // Flip the fitted plane's normal so that it points to the same side as the crown
            // reference direction. A fitted plane's normal can come out either way, and without
            // this flip the occlusal direction, and the levelling offset along it, could point
            // away from the crowns.
            if (ppArch.Normal.Dot(dirCrownRef) < 0.0)
                ppArch = ppArch.ReverseDirection();
            this.dirOcclusal = ppArch.Normal;

            // setup incisor midpoints:
            this.valMidpt = DentalArch.DefaultMidpointValue;

            // instantiating the planes:
            this.plnLevel = null;
            this.plnApex = null;
            // The occlusal direction must already be set here, because the apex plane is built
            // perpendicular to it.
            this.plnApex = this.RetrieveIncisorMidpointPlane(this.valMidpt);
            // The levelling plane is taken perpendicular to the occlusal direction. It is shifted
            // from the arch point at the midpoint value by heightLeveling along that direction.
            // For example, a height of 2 moves the plane 2 units toward the crowns.
            this.plnLevel = new Plane(this.dirOcclusal, this.archDental.Position(this.IncisorMidpointValue) +
                heightLeveling * this.dirOcclusal); 
        }
        #endregion // Constructors
        
        #region Methods

        /// <summary>
        /// Retrieves a plane passing through a position of the current dental arch '<see cref="archDental"/>'
        /// as given by parameterization value '<paramref name="val"/>', who's normal direction is 
        /// perpendicular to the occlusal direction.
        /// </summary>
        /// <param name="val">The parameterization value along the dental arch.
        /// <para>It is prefered that the value '<paramref name="val"/>' itself is located 
        /// between the midpoints of the incisors.</para></param>
        /// <returns>The plane determined by a position of the dental arch's middle point between
        /// incisor midpoints, and a normal direction perpendicular to the occlusal direction.
        /// <para>This plane is a local approximation of the perpendicular bisector plane along 
        /// the symmetry direction between two opposite cusps in occlusion.</para></returns>
        internal Plane RetrieveIncisorMidpointPlane(Double val)
        {
            HVector posMidInc, tanInc;
            // Evaluate both the position and the first derivative at the same parameter, so the
            // plane passes through the point whose tangent it uses.
            archDental.d1Position(val, out posMidInc, out tanInc);

            // make the normal direction perpendicular to the occlusal direction:
            tanInc -= tanInc.Dot(dirOcclusal) * dirOcclusal;
            
            return new Plane(tanInc, posMidInc);
        }

        #endregion // Methods

        #region Data access

        /// <summary>
        /// The Nurbs taken as reference to construct this dental arch structure.
        /// </summary>
        internal NurbsCurve archDental;

        /// <summary>
        /// Get/Set the required numerical value for the location of the crown tips middle point along 
        /// the dental arch '<see cref="archDental"/>'.
        /// </summary>
        /// <value>The required value that determines the midpoint location of the incisor crown tips
        /// along '<see cref="archDental"/>'.<para>Assigning a new value causes the update of 
        /// the plane '<see cref="plnApex"/>'.</para></value>
        internal Double IncisorMidpointValue
        {
            get { return this.valMidpt; }
            set
            {
                // Setting the current value again is a no-op and skips re-evaluating the curve.
                // The comparison is exact, so values that differ only by rounding still trigger a
                // rebuild.
                if (value == this.valMidpt)
                    return;
                this.valMidpt = value;
                // The apex plane depends only on the midpoint value, the arch curve and the
                // occlusal direction, so it is the only member rebuilt here. The levelling plane
                // keeps the position it got at construction.
                this.plnApex = this.RetrieveIncisorMidpointPlane(this.valMidpt);
            }
        }
        #endregion // Data access

        #region Overriden methods

        /// <summary>
        /// Retrieves a string representation of the current instance.
        /// </summary>
        /// <returns>A string representation of the current instance</returns>
        public override String ToString()
        {
           // Builds by repeated concatenation, one line per data point, followed by the derived
           // members.
           String strRep = String.Empty;

           strRep += "dental arch:" + Environment.NewLine;
           foreach (HVector pt in this.archDental.DataPts)
               strRep += pt.ToString() + Environment.NewLine;
               
           strRep += String.Format("centerTips: {0}", this.centerTips) + Environment.NewLine;
           strRep += String.Format("dirOcclusal: {0}", this.dirOcclusal) + Environment.NewLine;
           strRep += String.Format("plnApex: {0}", this.plnApex.ToString()) + Environment.NewLine;
           strRep += String.Format("plnLevel: {0}", this.plnLevel.ToString()) + Environment.NewLine;
           
           return strRep;
        }
        #endregion // Overriden methods
    } // class DentalArch
} // namespace BrileDor.Geometry.Dentition
