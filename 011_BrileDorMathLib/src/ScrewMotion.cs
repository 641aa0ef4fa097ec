/*
 * Represents a rigid motion as a screw: a rotation by an angle about an axis line plus a slide
 * along that line. The transform constructor extracts the angle, axis and axial displacement.
 * getXForm rebuilds a transform from the stored axis, and AccumulateMotion composes two screws by
 * multiplying their transforms and extracting a new screw. A pure translation is stored as a line
 * with zero direction, with its travel direction in Moment.
 */
using System;
namespace BrileDor.MathLib
{
    // This class contains screw motion definition and algebra.
    public class ScrewMotion
    {
        public ScrewMotion(XForm t)
        {
            // The trace of a rotation is 1 + 2cosθ, and clamping keeps rounding inside acos's
            // domain, so theta lies in [0, π].
            double cosa = (t[0, 0] + t[1, 1] + t[2, 2] - 1.0) / 2.0;
            cosa = Utilities.Clamp(cosa, -1, 1);
            theta = Math.Acos(cosa);
            if (theta != 0.0)
            {
                Matrix a = new Matrix(3, 3);
                Matrix b = new Matrix(3, 1);
                HVector axis = new HVector(0, 0, 0, 1);
                // compute the direction of the axis
                if (Math.Abs(Math.Sin(theta)) > Constants.SingleEpsilon)
                {
                    // This skew-symmetric difference equals 2 sinθ times the unit axis; it is
                    // normalized below.
                    axis = new HVector(t[2, 1] - t[1, 2], t[0, 2] - t[2, 0],
                                       t[1, 0] - t[0, 1], 1);
                }
                else
                {
                    // When sinθ is too small, the diagonal R_ii = cosθ + (1 − cosθ)n_i² gives each
                    // component's magnitude; the roots are nonnegative, so signs come from
                    // off-diagonal terms, which are about (1 − cosθ)n_i n_j near θ = π.
                    axis = new HVector(Math.Sqrt((t[0, 0] - cosa) / (1.0 - cosa)),
                                       Math.Sqrt((t[1, 1] - cosa) / (1.0 - cosa)),
                                       Math.Sqrt((t[2, 2] - cosa) / (1.0 - cosa)), 1);
                    // make axis pointing to the right direction
                    if (Math.Abs(t[0, 1]) > Constants.DoubleEpsilon && t[0, 1] < 0.0)
                    {
                        axis.Y = -axis.Y;
                    }
                    if (Math.Abs(t[0, 2]) > Constants.DoubleEpsilon && t[0, 2] < 0.0)
                    {
                        axis.Z = -axis.Z;
                    }
                    // With the X component zero, both row-0 terms vanish, so Z's sign is set
                    // relative to Y from t[1,2].
                    if (Math.Abs(t[0, 1]) <= Constants.DoubleEpsilon && Math.Abs(t[0, 2]) <= Constants.DoubleEpsilon &&
                        Math.Abs(t[1, 2]) > Constants.DoubleEpsilon && t[1, 2] < 0.0)
                    {
                        axis.Z = -axis.Z;
                    }
                }
                axis = axis.Normal;   // normalize the axis
                HVector foot;
                // The translation equals d·n + (I − R)c for a point c on the axis; c is free along
                // the axis, so one of its coordinates is fixed at 0 where the axis component is
                // nonzero, leaving a 3×3 system for d and c's other two coordinates.
                if (axis.X != 0.0)
                {
                    a[0, 0] = axis.X;
                    a[0, 1] = -t[0, 1];
                    a[0, 2] = -t[0, 2];
                    b[0, 0] = t[0, 3];
                    a[1, 0] = axis.Y;
                    a[1, 1] = (1 - t[1, 1]);
                    a[1, 2] = -t[1, 2];
                    b[1, 0] = t[1, 3];
                    a[2, 0] = axis.Z;
                    a[2, 1] = -t[2, 1];
                    a[2, 2] = (1 - t[2, 2]);
                    b[2, 0] = t[2, 3];
                    b = a.GetInverse() * b;
                    d = b[0, 0];
                    // Since n × (c × n) = c − (c·n)n for unit n, the first Line argument is the
                    // axis point nearest the origin.
                    foot = new HVector(0, b[1, 0], b[2, 0], 1).Cross(axis);
                    this.axis = new Line(axis.Cross(foot), axis);
                }
                else if (axis.Y != 0.0)
                {
                    // Same system with c's Y coordinate fixed at 0.
                    a[0, 0] = (1.0 - t[0, 0]);
                    a[0, 1] = axis.X;
                    a[0, 2] = -t[0, 2];
                    b[0, 0] = t[0, 3];
                    a[1, 0] = -t[1, 0];
                    a[1, 1] = axis.Y;
                    a[1, 2] = -t[1, 2];
                    b[1, 0] = t[1, 3];
                    a[2, 0] = -t[2, 0];
                    a[2, 1] = axis.Z;
                    a[2, 2] = (1 - t[2, 2]);
                    b[2, 0] = t[2, 3];
                    b = a.GetInverse() * b;
                    d = b[1, 0];
                    foot = new HVector(b[0, 0], 0, b[2, 0], 1).Cross(axis);
                    this.axis = new Line(axis.Cross(foot), axis);
                }
                else if (axis.Z != 0)
                {
                    // Same system with c's Z coordinate fixed at 0.
                    a[0, 0] = (1 - t[0, 0]);
                    a[0, 1] = -t[0, 1];
                    a[0, 2] = axis.X;
                    b[0, 0] = t[0, 3];
                    a[1, 0] = -t[1, 0];
                    a[1, 1] = (1 - t[1, 1]);
                    a[1, 2] = axis.Y;
                    b[1, 0] = t[1, 3];
                    a[2, 0] = -t[2, 0];
                    a[2, 1] = -t[2, 1];
                    a[2, 2] = axis.Z;
                    b[2, 0] = t[2, 3];
                    b = a.GetInverse() * b;
                    d = b[2, 0];
                    foot = new HVector(b[0, 0], b[1, 0], 0, 1).Cross(axis);
                    this.axis = new Line(axis.Cross(foot), axis);
                }
            }
            else  // theta==0, pure translation
            {
                // getXForm reads Moment as the travel direction when the line's direction has zero
                // length; d holds the travel distance.
                HVector a = new HVector(0, 0, 0, 0);
                HVector b = t.Translation;
                d = b.Length;
                HVector moment = b.Normal;
                this.axis = new Line(a.Cross(moment), a);
                this.axis.Moment = moment;
            }
        }

        public ScrewMotion(Line axis, double pitch)
        {
            this.axis = axis;
            d = pitch;
            // With one full turn as theta, Pitch returns 2π·pitch/2π, which is the given pitch.
            theta = 2 * Math.PI;
        }

        // Accumulate current motion with a new motion s23
        public ScrewMotion AccumulateMotion(ScrewMotion s23)
        {
            // Product order matters because matrix multiplication does not commute; the transform
            // constructor splits the product back into a screw.
            XForm t12 = getXForm(d, theta);
            XForm t23 = s23.getXForm(s23.d, s23.theta);
            return new ScrewMotion(t12 * t23);
        }

        // This function returns a transform based on this screw moiton
        // for a certain displacement and angle.
        public XForm getXForm(double displacement, double theta)
        {
            XForm t;
            if (axis.Direction.Length != 0.0)  // have an axis
            {
                // T(p)·R·T(−p) rotates about the axis line through p, and the last translation
                // slides along the direction; only column 3 of temp is rewritten each time.
                t = XForm.Rotate(axis.Direction, theta);
                XForm temp = new XForm();
                HVector aop = axis.PointOnLine;
                HVector axp = axis.Direction;
                temp[0, 3] = -aop.X;
                temp[1, 3] = -aop.Y;
                temp[2, 3] = -aop.Z;
                t *= temp;
                temp[0, 3] = aop.X;
                temp[1, 3] = aop.Y;
                temp[2, 3] = aop.Z;
                t = temp * t;
                temp[0, 3] = displacement * axp.X;
                temp[1, 3] = displacement * axp.Y;
                temp[2, 3] = displacement * axp.Z;
                t = temp * t;
            }
            else
            {
                t = XForm.Translate(displacement * axis.Moment.X,
                                    displacement * axis.Moment.Y,
                                    displacement * axis.Moment.Z);
            }
            return t;
        }

        // dir is unit vector pointing to the right direction.
        public HVector Normal
        {
            get { return axis.Direction; }
        }

        // Get the axial line from a screw motion.
        public Line AxialLine
        {
            get { return axis; }
        }

        // Get pitch of screw motion from given theta and displacement.
        public double Pitch
        {
            // Axial advance per full turn: d = 1 with theta = π/2 gives 2π/(π/2) = 4.
            get { return 2.0 * Math.PI * d / theta; }
        }

        // Get rotation angle.
        public double Angle
        {
            get { return theta; }
        }

        /// <summary>
        /// Direction is a unit vector for rotations and zero for a pure translation.
        /// </summary>
        private Line axis;
        /// <summary>
        /// theta is in [0, π] from a transform and 2π from the pitch constructor.
        /// </summary>
        private double d, theta;
    }
}
