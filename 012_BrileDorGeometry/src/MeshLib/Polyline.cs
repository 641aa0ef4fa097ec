using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Collections.Specialized;
using BrileDor.MathLib;
using BrileDor.MathLib.Collection;
using BrileDor.Geometry.DataAccess;

namespace BrileDor.Geometry.MeshLib
{
    /// <summary>
    /// Polyline class that represents a polyline, a collection of HVectors
    /// </summary>
    public class Polyline : IPolyline2, IList<HVector>, INotifyPropertyChanged
    {
        /// <summary>
        /// Data is a VectorList that contains the data of the vectors in the polyline
        /// </summary>
        private readonly VectorList data;

        /// <summary>
        /// The error tolerance of the polyline
        /// </summary>
        public double ErrorTolerance { get; set; } = 0.05;

        /// <summary>
        /// Constructor for the polyline class that takes in an IEnumerable of HVectors and a float tolerance
        /// </summary>
        /// <param name="data">The IEnumerable of HVectors</param>
        /// <param name="tolerance">The float tolerance</param>
        public Polyline(IEnumerable<HVector> data, float tolerance = 0)
        {
            // VectorList gets the tolerance, and Tolerance and IsLooped later read it back as
            // MinGap. The handlers are attached before the first calculation, so every later edit
            // made through the list recomputes Length, Area and Normal.
            this.data = new VectorList(data, tolerance);
            this.data.PropertyChanged += OnListContentChanged;
            this.data.CollectionChanged += OnListChanged;
            this.CalculateLength();
            this.CalculateArea();
        }

        /// <summary>
        /// Constructor for the polyline class that takes in an ICollection of HVectors and a float tolerance
        /// </summary>
        /// <param name="data">The ICollection of HVectors</param>
        /// <param name="tolerance">The float tolerance</param>
        public Polyline(ICollection<HVector> data, float tolerance)
        {
            // This does the same set-up as the IEnumerable constructor. C# picks this overload for
            // arrays and lists, for example the array built in Connect.
            this.data = new VectorList(data, tolerance);
            this.data.PropertyChanged += OnListContentChanged;
            this.data.CollectionChanged += OnListChanged;
            this.CalculateLength();
            this.CalculateArea();
        }

        /// <summary>
        /// A function that is called when the data list is changed
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The event arguments</param>
        private void OnListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.CalculateLength();
            this.CalculateArea();
        }

        /// <summary>
        /// A function that is called when the data list is changed within the list
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The event arguments</param>
        private void OnListContentChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a "Content" change touches the point data. Other notifications from the list
            // leave Length, Area and Normal as they are.
            if (e.PropertyName == "Content")
            {
                this.CalculateLength();
                this.CalculateArea();
            }

        }

        /// <summary>
        /// Occurs when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The calculated normal vector of the polyline
        /// </summary>
        public HVector Normal { get; private set; }

        /// <summary>
        /// A boolean to determine if the polyline is looped or not
        /// </summary>
        public bool IsLooped
        {
            get
            {
                // A loop stores its closing point twice, so the first and last points lie within
                // MinGap of each other. An empty polyline is never looped. GetNext, GetPrevious
                // and GetTangent skip that duplicate point.
                if (Count > 0)
                    return ((this[0] - this[Count - 1]).Length <= this.data.MinGap);
                return false;
            }
        }

        /// <summary>
        /// The tolerance of the polyline
        /// </summary>
        public float Tolerance
        {
            get { return (float)this.data.MinGap; }
        }

        /// <summary>
        /// The calculated length of the polyline
        /// </summary>
        public double Length { get; private set; }

        /// <summary>
        /// The calculated area of the polyline
        /// </summary>
        public double Area { get; private set; }

        /// <summary>
        /// The number of points in the polyline
        /// </summary>
        public int Count
        {
            get { return this.data.Count; }
        }

        /// <summary>
        /// Whether the polyline is read only
        /// </summary>
        public bool IsReadOnly
        {
            get { return this.data.IsReadOnly; }
            set { this.data.IsReadOnly = value; }
        }

        /// <summary>
        /// Gets or sets the point at the given index
        /// </summary>
        /// <param name="index">The index of the point</param>
        /// <returns>The point at the index</returns>
        public HVector this[int index]
        {
            get { return this.data[index]; }
            set { this.data[index] = value; }
        }

        /// <summary>
        /// A function that calculates the area of the polyline
        /// </summary>
        private void CalculateArea()
        {
            // This is a fan triangulation from vertex 0. The half cross products add up to the
            // vector area of the chain, treated as closed. Its length becomes Area and its
            // direction becomes Normal, oriented so the points run counter-clockwise around it.
            // Example: the unit square (0,0),(1,0),(1,1),(0,1) gives two triangles of (0,0,0.5),
            // so Area is 1 and Normal is +Z. With fewer than three points, or with all points
            // collinear, the sum stays zero.
            HVector res = new HVector(0, 0, 0, 1); // initialize return vector
            for (int i = 1; i < Count - 1; i++)    // for every edge attached to the first vertex
            {
                res += 0.5 * (this[i] - this[0]).Cross(this[i + 1] - this[0]); // add the cross product of the two edges
            }
            this.Area = res.Length;
            this.Normal = res.Normal;
        }

        /// <summary>
        /// A function that calculates the length of the polyline
        /// </summary>
        private void CalculateLength()
        {
            // This is the open length. For a loop, the repeated closing point makes the closing
            // edge count.
            this.Length = 0;
            for (int i = 1; i < Count; i++)
            {
                this.Length += (this.data[i] - this.data[i - 1]).Length;
            }

        }

        #region Load and Save

        /// <summary>
        /// A function that loads a polyline from an XML stream
        /// </summary>
        /// <param name="stream">The XML stream</param>
        /// <returns>A list of the polylines in the stream</returns>
        public static IList<IPolyline2> Load(Stream stream)
        {
            // Generate return list
            List<IPolyline2> res = new List<IPolyline2>();

            // Load data into xml doc
            XmlDocument doc = new XmlDocument();
            // Only "Polyline" elements directly under a root "Polylines" element are read. The
            // result keeps document order.
            doc.Load(stream);

            // Select all polylines from the document, parse, and store in res
            foreach (XmlElement element in doc.SelectNodes("Polylines/Polyline"))
            {
                res.Add(LoadPolylineElement(element));
            }

            // return
            return res;
        }

        /// <summary>
        /// A function that loads a polyline from an XML element
        /// </summary>
        /// <param name="element">The XML element to load polyline from</param>
        /// <returns>The polyline represented in the element</returns>
        public static IPolyline2 LoadPolylineElement(XmlElement element)
        {
            // Ensure it is a polyline node
            if (element.Name != "Polyline")
                return null;

            // query for attributes
            string mode = element.GetAttribute("Mode");
            // A missing or unparsable Tolerance leaves tol at 0. Parsing uses the current culture,
            // and so does the writer in GeneratePolylineElement. A file therefore reads back
            // correctly only under the same number format.
            float.TryParse(element.GetAttribute("Tolerance"), out float tol);

            // query for "Point" child nodes from node
            XmlNodeList pts = element.SelectNodes("Point");
            List<HVector> verts = new List<HVector>();

            // parse each node into a HVector
            foreach (XmlElement pt in pts)
            {
                if (pt.Name != "Point")
                    continue;

                // A missing Mode attribute reads as an empty string and takes the ASCII branch.
                // Mode is read once per polyline, so all points of one element share one encoding.
                switch (mode.ToLower())
                {
                    case "base64":
                        // The Base64 text holds the bytes produced by the (byte[]) conversion in
                        // GeneratePolylineElement.
                        verts.Add(new HVector(MathLib.Utilities.GetDoubles(Convert.FromBase64String(pt.InnerText))));
                        break;
                    case "ascii":
                    default:
                        verts.Add(HVector.Parse(pt.InnerText));
                        break;
                }

            }

            // return new polyline
            return new Polyline(verts, tol);
        }

        /// <summary>
        /// A function that saves a collection of polylines to an XML stream
        /// </summary>
        /// <param name="stream">The XML stream to save polylines to</param>
        /// <param name="elementName">The name of the element to save the polylines under</param>
        /// <param name="mode">The mode specified as "Ascii" or "Base64"</param>
        /// <param name="polylines">The collection of polylines to save</param>
        public static void Save(Stream stream, string elementName, string mode, IEnumerable<IPolyline2> polylines)
        {
            // Generate doc/root
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Polylines");
            root.SetAttribute("Name", elementName);
            // Count is written for readers only; LoadPolylineElement ignores it. ToList enumerates
            // polylines here and the foreach enumerates them again, so the sequence must yield the
            // same items both times.
            root.SetAttribute("Count", $"{polylines.ToList().Count}");

            // For each polyline...
            foreach (IPolyline2 polyline in polylines)
            {
                // Generate the node
                XmlElement polylineElement = polyline.GeneratePolylineElement(doc, mode);

                // append to root
                root.AppendChild(polylineElement);

            } // end foreach polyline

            // append root to doc
            doc.AppendChild(root);

            // save doc using written mode
            using (XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8))
            {
                // Disposing the XmlTextWriter also closes the underlying stream, so the caller
                // cannot write to it afterwards.
                writer.Formatting = Formatting.Indented;
                doc.Save(writer);
            }

        }

        /// <summary>
        /// A function that generates the polyline element
        /// </summary>
        /// <param name="doc">The document to save the polyline to</param>
        /// <param name="mode">The mode specified as "Ascii" or "Base64"</param>
        /// <returns></returns>
        public XmlElement GeneratePolylineElement(XmlDocument doc, string mode)
        {
            // create element and set attributes
            XmlElement polylineElement = doc.CreateElement("Polyline");

            // Unknown modes are written as ASCII, which matches the reader's default, so any mode
            // string produces a loadable file.
            switch (mode.ToLower())
            {
                case "base64":
                    polylineElement.SetAttribute("Mode", "Base64");
                    break;
                case "ascii":
                default:
                    polylineElement.SetAttribute("Mode", "ASCII");
                    break;
            }

            polylineElement.SetAttribute("Count", $"{this.Count}");
            // Tolerance is MinGap as a float, formatted with the current culture.
            polylineElement.SetAttribute("Tolerance", $"{Tolerance}");

            // For each point, serialize it as element and attribute, character delimited string is in element, order is x,y,z
            foreach (HVector point in this)
            {
                // Create element
                XmlElement pointNode = doc.CreateElement("Point");

                // parse as appropriate and assign to innertext
                switch (mode.ToLower())
                {
                    case "base64":
                        pointNode.InnerText = Convert.ToBase64String((byte[])point);
                        break;
                    case "ascii":
                    default:
                        pointNode.InnerText = point.ToString();
                        break;
                }

                // append node to root
                polylineElement.AppendChild(pointNode);
            }

            return polylineElement;
        }

        #endregion

        #region Properties

        /// <summary>
        /// A function that calculates the approximate curvature of the polyline
        /// </summary>
        /// <param name="i">The index of the vertex</param>
        /// <param name="nor">The normal vector of the polyline</param>
        /// <returns></returns>
        public double ApproximateCurvature(int i, HVector nor)
        {
            // get the tangents of the first segment
            HVector t1 = (this[i] - this[(i - 1 + Count) % Count]).Normal;
            // and the second 
            HVector t2 = (this[(i + 1) % Count] - this[i]).Normal;

            // nomalizing length
            double l = ((this[(i + 1) % Count] - this[(i - 1 + Count) % Count]) * 0.5).Length;

            // curvature is equal to the change in the tangents divided by the length, applied on the normal vector
            return ((t2 - t1) / l).Dot(nor);
        }

        /// <summary>
        /// A function that retrieves the closest vertex index to a given point
        /// </summary>
        /// <param name="point">The point being tested</param>
        /// <returns>The index of the closest point</returns>
        public int GetClosestIndex(HVector point)
        {
            // Ties keep the lower index because the comparison is strict. An empty polyline
            // returns 0, which is not a valid index there.
            int idx = 0;
            double ttlMin = float.MaxValue;

            for (int i = 0; i < Count; i++)
            {
                double curd = (this[i] - point).Length;
                if (ttlMin > curd)
                {
                    ttlMin = curd;
                    idx = i;
                }
            }

            return idx;
        }

        /// <summary>
        /// A function that returns a new polyline with the points in reverse order
        /// </summary>
        /// <returns>The reversed polyline</returns>
        public IPolyline2 GetReversePolyline()
        {
            // new list to contain reversed order
            List<HVector> reversed = new List<HVector>();

            // Add each point in reverse order
            for (int i = Count - 1; i >= 0; i--)
            {
                // The points go into a new polyline with the same tolerance. This polyline is left
                // unchanged, unlike Reverse, which reorders in place.
                reversed.Add(this[i]);
            }

            // return as a new polyline
            return new Polyline(reversed, this.Tolerance);
        }

        /// <summary>
        /// A function that calculates the angle threshold used for the polyline offset
        /// </summary>
        /// <returns></returns>
        private double GetAngleThreshold()
        {
            // This bisects for the turning angle θ at which a mitre overshoots the offset by
            // ErrorTolerance. The expression 2·sin(θ/2)/sin θ − 1 equals 1/cos(θ/2) − 1, the
            // relative excess of a mitre point's distance over the offset amount. Example:
            // ErrorTolerance 0.05 gives cos(θ/2) = 1/1.05, so θ is about 0.62 rad (about 35.5°).
            double final;

            // The bracket stays strictly inside (0, π) because sin θ is zero at both ends.
            double obId = (Math.PI - Constants.SingleEpsilon);
            double obIa = (Constants.SingleEpsilon);

            final = 0.5 * (obId + obIa);
            double obM = 2.0 * Math.Sin(0.5 * final) / Math.Sin(final) - 1;
            double obMi = 2.0 * Math.Sin(0.5 * obId) / Math.Sin(obId) - 1;

            // The loop stops when the value is within 0.01 % of ErrorTolerance. This is a relative
            // test that divides by ErrorTolerance, so ErrorTolerance must be non-zero.
            while (Math.Abs((obM - ErrorTolerance) / ErrorTolerance) > (0.0001))
            {
                final = 0.5 * (obId + obIa);
                obM = 2.0 * Math.Sin(0.5 * final) / Math.Sin(final) - 1;
                // The excess grows with θ. If the midpoint's value has the same sign as the upper
                // end's, the root lies below final, so the upper end moves down.
                if ((obMi - ErrorTolerance) * (obM - ErrorTolerance) > 0)
                {
                    obId = final;
                    obMi = obM;
                }
                else
                {
                    obIa = final;
                }
            }

            return final;
        }

        #region Single Offset

        /// <summary>
        /// A function that creates the offset polyline at a given amount for a single file
        /// </summary>
        /// <param name="amount">The offset amount, generally same as tolerance.</param>
        /// <returns>The offset polyline</returns>
        public IPolyline2 SingleOffset(double amount)
        {
            // Value Tuples to store distance parameter, index properly, and value
            List<(double dist, HVector vert)> tempOffset = new List<(double dist, HVector vert)>();

            // For each point, calculate and add valid offset to order and point list
            for (int i = 0; i < Count; i++)
            {
                // get tangent at point
                HVector t = this.GetTangent(i);

                // get normal vector at point
                HVector norm = t.Cross(this.Normal).Normal;

                // calculate offset point using above and amount
                HVector offset = this[i] + (amount * norm);

                // check distance param
                (double distParam, double dist) = this.CheckDistanceParam(offset);

                // if point is within the error tolerance...
                if (-0.25 * ErrorTolerance <= (dist / amount - 1) && (dist / amount - 1) < ErrorTolerance)
                {
                    // add point to list
                    tempOffset.Add((distParam, offset));
                }

            }

            // store the ordered list of points into our offset list
            List<HVector> offsetPoints = tempOffset.OrderBy(o => o.dist).Select(o => o.vert).ToList();

            // if we are a looped polyline, add the first point again to close the loop.
            if (IsLooped)
                offsetPoints.Add(offsetPoints.First());

            // Return a new polyline using this list
            return new Polyline(offsetPoints, this.Tolerance);
        }

        #endregion

        #region OffsetV2

        /// <summary>
        /// A function that returns a new offset with self intersections removed
        /// </summary>
        /// <param name="amount">Amount to offset</param>
        /// <returns>Offset line with no intersections</returns>
        public IList<IPolyline2> Offset(double amount)
        {
            // Declare the list that stores points
            List<LineSeg> data = new List<LineSeg>();

            // Determines number of iterations within the for loop for checking
            int curr = Count - 1;

            // stores the angle threshold value to determine if two values are of the same type
            double angleThreshold = Math.PI - GetAngleThreshold();

            // Calculate the average length
            double avgLen = Length / (Count - 1);

            // Calculate main plane using normal and first point
            Plane MainPlane = new Plane(this.Normal, this[0]);

            // Stores minimum offset length
            float minLength = float.MaxValue;

            // Similar to the z value in the python file, stores the previously calculated point for the third offset vector otherwise known as the mitre offset
            HVector offset0 = OffsetCalc(0, "head");

            // Stores the previous offset calc point
            HVector offset1;

            // We loop through all but the last point, since the last point is the tail in every instance, not within an optimized function.
            for (int i = 0; i < (curr); i++)
            {

                // If this is an interior angle... determine this by checking the angle at index and ensure that it exceeds the threshold OR it matches the condition and has been set up properly for the mitre. Also that the function's amount is greater than 0.
                double angle = this.GetAngle(i);
                // GetAngle is the signed angle between the two arms. It is positive at a convex
                // corner of a counter-clockwise loop, negative at a concave one, and ±π on a
                // straight run. Edge × Normal points outward there, so a positive amount offsets
                // outward. Since angleThreshold is π − θ, this test picks corners on the offset
                // side that turn by more than θ, and they get an arc instead of a mitre. Example:
                // a square corner has angle π/2, which is below π − 0.62. The arc uses ceil(turn /
                // (θ/3)) steps, so each step turns at most θ/3. A 90° turn gives 8 steps and 7 arc
                // points.
                if ((0 < angle && angle < angleThreshold && amount > 0) || (0 > angle && angle > -angleThreshold && amount < 0))
                {
                    // offset1 = the offset of the previous step
                    offset0 = OffsetCalc(i, "tail");

                    // Vector of our current point - the previous point
                    HVector fa = this[i] - this.GetPrevious(i);

                    // Calculate fa normal
                    HVector na = fa.Cross(this.Normal).Normal;

                    // Vector of the next point compared to our current point
                    HVector fb = this.GetNext(i) - this[i];

                    // Used to calculate number of points to generate the arc.
                    double f = Math.Ceiling(fa.IncludedAngle(fb) / (((Math.PI) - angleThreshold) / 3));

                    // Generate arc as needed. f-1 is added to loop so that max number of segements is always reached. Zero To Two Pi is also applied since Z is the normal of the plane.
                    for (int k = 1; k < f; k++)
                    {
                        // Apply transform using plane normal and angle/f. 
                        XForm xForm = XForm.Rotate(this.Normal, k * (angle > 0 ? 1 : -1) * (fa.IncludedAngle(fb) / f));

                        // offsetB is calculated by taking the plan origin and adding the normal vector times the amount. The vector is then transformed by the xform and the result is added to the origin.
                        offset1 = this[i] + amount * (xForm * na);

                        // Now that we've create our vectors, throw it through our checker function that calculates the line segment
                        Add(new LineSeg(offset0, offset1));

                        // and we need to set our temp variable for the next iteration
                        offset0 = offset1;

                    }


                }

                // This joins the current point (the last arc point or the previous offset) to the
                // tail offset of the next vertex, which then becomes the new start.
                Get(i);
            }

            // Generate polyline and close the linework
            IList<IPolyline2> cleanUpped = new PolylineFactory(data, .5f * minLength).Close();

            // Second pass over the polylines
            List<LineSeg> nextdata = new List<LineSeg>();

            // for every polyline output by the factory earlier...
            for (int i = 0; i < cleanUpped.Count; i++)
            {

                // neighbor segments
                for (int j = 1; j < cleanUpped[i].Count; j++)

                    // ... store each segment in sequence
                    nextdata.Add(new LineSeg(cleanUpped[i][j - 1], cleanUpped[i][j]));

                // check if not looped...
                if (!(cleanUpped[i].IsLooped))
                {
                    // Second pass: each open chain is linked from its end to the nearest start of
                    // an open chain. It may link to itself only if it has at least three points.
                    // These links let the factory bridge gaps left where Add dropped segments.
                    double minDist = double.MaxValue;

                    // new polyline placeholder
                    IPolyline2 outsidePoly = null;

                    // for every other
                    for (int j = 0; j < cleanUpped.Count; j++)
                    {
                        //...if both are not looped
                        if (!(cleanUpped[j].IsLooped))
                        {
                            // if i is not j, or the list is at least 3 long
                            if (i != j || cleanUpped[j].Count >= 3)
                            {
                                // calculate distance
                                double dist = (cleanUpped[i].Last() - cleanUpped[j].First()).Length;

                                // if the minimum is bigger than the calculated distance...
                                if (minDist > dist)
                                {
                                    minDist = dist;
                                    outsidePoly = cleanUpped[j];
                                }
                            }
                        }
                    }

                    // if we found just such a polyline...
                    if (outsidePoly != null)

                        // ... add the seg
                        nextdata.Add(new LineSeg(cleanUpped[i].Last(), outsidePoly.First()));
                }
            }

            // Close the second pass data
            cleanUpped = new PolylineFactory(nextdata, 0.5f * minLength).Close();

            // Third pass: each chain's points are reordered by their arc-length position on this
            // polyline, so the output follows the original direction. Every result is closed by
            // repeating its first point, even when this polyline is open.
            List<IPolyline2> res = new List<IPolyline2>();

            foreach (IPolyline2 item in cleanUpped)
            {

                // SortedDictionary keeps the keys ascending. Points that project to the same
                // parameter keep their chain order inside one list.
                SortedDictionary<double, List<HVector>> sorted = new SortedDictionary<double, List<HVector>>();
                // The last point is skipped because a closed chain repeats its first point there.
                // It is added again after sorting.
                for (int i = 0; i < item.Count - 1; i++)
                {
                    // calculate distance parameter and test value
                    (double param, _) = this.CheckDistanceParam(item[i]);


                    // if the sorted dictionary does not contain this key yet...
                    if (!(sorted.ContainsKey(param)))

                        // ... place an empty list at that location
                        sorted.Add(param, new List<HVector>());

                    // add the point to the corresponding vectorlist
                    sorted[param].Add(item[i]);

                }

                // create a new list
                List<HVector> closedPoly = new List<HVector>();

                // for each key in the dict...
                foreach (double key in sorted.Keys)

                    // ... add the elements of the corresponding key to the polyline list
                    closedPoly.AddRange(sorted[key]);

                // Add the first point again
                closedPoly.Add(closedPoly.First());

                // Add this polyline to res
                res.Add(new Polyline(closedPoly, 0.5f * minLength));
            }

            // The output tolerance is half the shortest accepted segment, the same value given to
            // the factory. If Add accepted nothing, minLength is still float.MaxValue.
            return res;

            // A function that gets the offset of a point
            // i: The point location in the polyline
            // mode: Either for tail or head
            HVector OffsetCalc(int i, string mode)
            {
                // Calculate the angle between the two edges at the current vertex
                double angle = GetAngle(i);

                // This is the same corner test as in the main loop. At such a corner, the point
                // lies on the offset of one adjacent edge only. "head" uses the outgoing edge and
                // serves the start of the chain. "tail" uses the incoming edge and serves where
                // the previous run ends and the arc begins.
                if ((0 < angle && angle < angleThreshold && amount > 0) || (0 > angle && angle > -angleThreshold && amount < 0))
                {
                    HVector flb, nlb;
                    if (mode == "head")
                    {
                        flb = GetNext(i) - this[i];
                        nlb = flb.Normal;
                    }
                    else
                    {
                        flb = this[i] - GetPrevious(i);
                        nlb = flb.Normal;
                    }

                    return this[i] + amount * nlb.Cross(Normal).Normal;
                }
                // Elsewhere the point is the mitre. It is the intersection of the two offset
                // edges, each taken as a plane containing Normal, with the plane of the polyline.
                HVector fa = this[i] - GetPrevious(i);
                HVector na = fa.Cross(Normal).Normal;
                HVector fb = GetNext(i) - this[i];
                HVector nb = fb.Cross(Normal).Normal;

                HVector offsetB;
                // Below about 0.001 rad between the edges, the two planes are nearly parallel and
                // their intersection is unstable, so the tangent-normal offset is used instead.
                if (fa.IncludedAngle(fb) > 0.001)
                {
                    Plane planeA = new Plane(GetPrevious(i) + (amount * na), this[i] + (amount * na), this[i] + Normal + (amount * na));
                    Plane planeB = new Plane(this[i] + (amount * nb), this[i] + Normal + (amount * nb), GetNext(i) + (amount * nb));
                    offsetB = (HVector)Plane.GetIntersectPt(planeA, planeB, MainPlane);
                }
                else
                    offsetB = this[i] + amount * GetTangent(i).Cross(Normal).Normal;

                return offsetB;
            }

            // A function that analyzes a linesegment
            // seg: The line segment to analyze
            void Add(LineSeg seg)
            {
                // CheckDistance is signed, so a point on the wrong side gives a negative ratio and
                // fails the test. With amount 2 and ErrorTolerance 0.05, both ends must lie
                // between 1.96 and 2.1 from the polyline. Segments that come closer, such as loops
                // from overlapping offsets, are dropped.
                double dist1 = CheckDistance(seg.Org);
                double dist2 = CheckDistance(seg.Dest);
                bool f1 = -0.4 * ErrorTolerance < ((dist1 / amount) - 1) && (dist1 / amount - 1) < ErrorTolerance;
                bool f2 = -0.4 * ErrorTolerance < ((dist2 / amount) - 1) && (dist2 / amount - 1) < ErrorTolerance;

                // Check that the distance is less than the tolerance and if so add to data set
                if (f1 && f2 && !(seg.Length <= 10 * Constants.SingleEpsilon))
                {
                    data.Add(seg);
                    // minLength records the shortest accepted segment and later sets the factory's
                    // joining tolerance.
                    minLength = (float)Math.Min(minLength, seg.Length);
                }
            }

            // A function that connects the current offset point to the offset of the next vertex,
            // subdividing the connection when it is long compared to the average segment length
            // idx: The index of the current vertex
            void Get(int idx)
            {
                // The tail offset of the next vertex matches where its arc starts if that corner
                // is rounded.
                offset1 = OffsetCalc(idx + 1, "tail");
                // Add tests only the segment ends. So a connection of two or more average edge
                // lengths is split into round(length / avgLen) pieces, and each piece is accepted
                // or dropped on its own. Example: avgLen 1 and a gap of 3.4 give 3 pieces of about
                // 1.13.
                if ((offset1 - offset0).Length >= 2 * avgLen)
                {
                    var num_of_divisions = (int)Math.Round((offset1 - offset0).Length / avgLen, 0);
                    var dividedvec = (offset1 - offset0) / num_of_divisions;
                    for (int i = 0; i < num_of_divisions; i++)
                    {
                        Add(new LineSeg(offset0 + i * dividedvec, offset0 + (i + 1) * dividedvec));
                    }
                }
                else
                    Add(new LineSeg(offset0, offset1));

                // offset0 carries over so the next iteration starts where this one ended.
                offset0 = offset1;
            }
        }

        /// <summary>
        /// Converted file of python function getTangent, returns the tangential vector (not normalized) at a given vertex of the polyline.
        /// </summary>
        /// <param name="i">The index of the vertex</param>
        /// <returns></returns>
        public HVector GetTangent(int i)
        {
            HVector vec;

            // This is a central difference, not normalized; only its direction is used. At the
            // ends of a loop the duplicated closing point is skipped, so index 0 and index Count−1
            // get the same tangent across the seam. At least two points are needed.
            if (i == 0)
            {
                if (IsLooped)
                    vec = this[1] - this[Count - 2];
                else
                    vec = this[1] - this[0];
            }
            else if (i == Count - 1)
            {
                if (IsLooped)
                    vec = this[1] - this[Count - 2];
                else
                    vec = this[Count - 1] - this[Count - 2];
            }
            else
            {
                vec = this[i + 1] - this[i - 1];
            }


            return vec;
        }

        /// <summary>
        /// Converted file of python function checkDistance, returns outside/conc/on(0 = on) and distance to given point
        /// </summary>
        /// <param name="point">Given point.</param>
        /// <returns></returns>
        public double CheckDistance(HVector point)
        {
            // The result is the signed distance to the nearest segment. It is positive on the side
            // that edge × Normal points to, which is outside a counter-clockwise loop. With fewer
            // than two points it stays float.MaxValue.
            double mindist = float.MaxValue;
            double ret = float.MaxValue;

            for (int i = 1; i < Count; i++)
            {
                // Calculate cross value for direction calculation.
                HVector cross = (this[i] - this.GetPrevious(i)).Cross(this.Normal);

                // if (point - tOriginalPoints[i]) dot cross < 0 then our point is outside otherwise it is concave
                int a = (point - this[i]).Dot(cross) > 0 ? 1 : -1;

                // Used to calculate shortest distance to edge.
                HVector closest = new LineSeg(this.GetPrevious(i), this[i]).GetClosestConnection(point).Dest;

                // We consider the case of a vertex being closest. Additional checking is need to determine direction in this case.
                if (closest == this.GetPrevious(i))
                {
                    // When a segment's end is nearest, the segment's own side test is not enough.
                    // At a convex vertex (angle > 0) the point is outside if it is outside either
                    // adjoining edge. At a concave vertex it is outside only if it is outside
                    // both.
                    double angle1 = this.GetAngle((i - 1 + Count) % Count);
                    HVector cross1 = (this.GetPrevious(i) - this.GetPrevious((i - 1 + Count) % Count)).Cross(this.Normal);
                    if (angle1 > 0)
                        a = (point - this[i]).Dot(cross) > 0 || (point - this[i]).Dot(cross1) > 0 ? 1 : -1;
                    else if (angle1 < 0)
                        a = (point - this[i]).Dot(cross) > 0 && (point - this[i]).Dot(cross1) > 0 ? 1 : -1;
                }
                else if (closest == this[i])// If the second point of this line segment is closest.
                {
                    double angle2 = this.GetAngle(i);
                    HVector cross2 = (this.GetNext(i) - this[i]).Cross(this.Normal);
                    if (angle2 > 0)
                        a = (point - this[i]).Dot(cross) > 0 || (point - this[i]).Dot(cross2) > 0 ? 1 : -1;
                    else if (angle2 < 0)
                        a = (point - this[i]).Dot(cross) > 0 && (point - this[i]).Dot(cross2) > 0 ? 1 : -1;
                }
                else
                    a = (point - closest).Dot(cross) > 0 ? 1 : -1;

                double temp = (closest - point).Length;
                // On a tie between segments the earlier one is kept, because the comparison is
                // strict.
                if (mindist > temp)
                {
                    mindist = temp;

                    // Store result, return
                    ret = a * temp;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the distance parameter along the polyline of the closest point and the signed distance to a given point
        /// </summary>
        /// <param name="point">Given point.</param>
        /// <returns></returns>
        public (double distParam, double dist) CheckDistanceParam(HVector point)
        {
            // This is the same nearest-segment search as CheckDistance, with two differences. The
            // sign checks only the side of the segment's own line. It also returns the arc length
            // from the first point to the closest point.
            double mindist = float.MaxValue;
            double ret = float.MaxValue;
            double distParam = 0;

            // the total length of all of the segments analyzed up to (and not including) the ith segment.
            double lastSegTotal = 0;

            for (int i = 1; i < Count; i++)
            {
                // Calculate cross value for direction calculation.
                HVector cross = (this[i] - this.GetPrevious(i)).Cross(this.Normal);

                // if (point - tOriginalPoints[i]) dot cross < 0 then our point is outside otherwise it is concave
                int a = (point - this[i]).Dot(cross) > 0 ? 1 : -1;

                // Get current line segment
                LineSeg currLine = new LineSeg(this.GetPrevious(i), this[i]);

                // Used to calculate shortest distance to edge.
                LineSeg currClosest = currLine.GetClosestConnection(point);

                var temp = currClosest.Length;

                if (mindist > temp)
                {
                    mindist = temp;

                    // Store result, return
                    ret = a * temp;

                    // Example: segments of length 3 and 4, with the closest point 1 along the
                    // second, give a parameter of 4.
                    var prevPoint = lastSegTotal + (currClosest.Dest - currLine.Org).Length;
                    distParam = prevPoint;
                }

                // update lastSegTotal to be the current segment total
                lastSegTotal += currLine.Length;
            }

            return (distParam, ret);
        }

        #endregion

        #endregion

        #region List Methods

        /// <summary>
        /// A function that reverses the order of the polyline
        /// </summary>
        public void Reverse()
        {
            // This reorders the polyline in place. GetReversePolyline instead returns a reordered
            // copy.
            this.data.Reverse();
        }

        /// <summary>
        /// A function that returns the position of an item in the polyline list
        /// </summary>
        /// <param name="item">The vector to perform the search on </param>
        /// <returns></returns>
        public int IndexOf(HVector item)
        {
            return this.data.IndexOf(item);
        }

        /// <summary>
        /// A function that inserts an item at a specific index
        /// </summary>
        /// <param name="index">The desired index of the item</param>
        /// <param name="item">The item (a Vector) to insert</param>
        public void Insert(int index, HVector item)
        {
            this.data.Insert(index, item);
        }

        /// <summary>
        /// The function that removes an item at a specific index
        /// </summary>
        /// <param name="index"></param>
        public void RemoveAt(int index)
        {
            this.data.RemoveAt(index);
        }

        /// <summary>
        /// A function that adds a point to the end of the list
        /// </summary>
        /// <param name="item">The HVector to add</param>
        public void Add(HVector item)
        {
            this.data.Add(item);
        }

        /// <summary>
        /// A function that clears the list of a polyline
        /// </summary>
        public void Clear()
        {
            this.data.Clear();
        }

        /// <summary>
        /// A function that checks if an HVector is in the polyline
        /// </summary>
        /// <param name="item">The item to look for</param>
        /// <returns></returns>
        public bool Contains(HVector item)
        {
            return this.data.Contains(item);
        }

        /// <summary>
        /// A funciton that copies a polyline to an array
        /// </summary>
        /// <param name="array">The array to move to</param>
        /// <param name="arrayIndex">The index of the polyline list to start copying to</param>
        public void CopyTo(HVector[] array, int arrayIndex)
        {
            this.data.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// A function that removes an item from the list
        /// </summary>
        /// <param name="item">The HVector to remove</param>
        /// <returns></returns>
        public bool Remove(HVector item)
        {
            return this.data.Remove(item);
        }

        /// <summary>
        /// A function that returns the enumerator for the polyline
        /// </summary>
        /// <returns></returns>
        public IEnumerator<HVector> GetEnumerator()
        {
            return ((IEnumerable<HVector>)this.data).GetEnumerator();
        }

        /// <summary>
        /// A function that returns the enumerator for the polyline
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)this.data).GetEnumerator();
        }

        #endregion

        #region Utility

        /// <summary>
        /// A function that connects two polylines together
        /// </summary>
        /// <param name="seg1"></param>
        /// <param name="seg2"></param>
        /// <returns></returns>
        public static IPolyline2 Connect(IPolyline2 seg1, IPolyline2 seg2)
        {
            int size = seg1.Count + seg2.Count;
            // The result uses the larger of the two tolerances. If seg1 ends where seg2 starts,
            // seg2's first point is dropped so the joint is not doubled: 4 and 3 points that touch
            // give 6. The same test is repeated below, so the array size and the fill always
            // agree.
            if ((seg1.Last() - seg2.First()).Length < Math.Max(seg1.Tolerance, seg2.Tolerance))
                size--;

            HVector[] defpts = new HVector[size];
            // seg1 fills indices 0 to seg1.Count−1, and seg2 follows from there.
            seg1.CopyTo(defpts, 0);

            if ((seg1.Last() - seg2.First()).Length < Math.Max(seg1.Tolerance, seg2.Tolerance))
            {
                for (int i = 1; i < seg2.Count; i++)
                    defpts[seg1.Count + i - 1] = seg2[i];
            }
            else
                seg2.CopyTo(defpts, seg1.Count);

            return new Polyline(defpts, Math.Max(seg1.Tolerance, seg2.Tolerance));
        }

        /// <summary>
        /// A function that tests if a polyline has any self intersections
        /// </summary>
        /// <returns></returns>
        public bool Selfintersection()
        {
            // The test runs in the XY plane only, and Z is dropped whatever Normal is. Each
            // segment is shortened by SingleEpsilon at both ends, so segments that share a vertex
            // do not count as crossing; this includes the first and last segments of a loop.
            // Direct neighbours are skipped because j starts at i + 2.
            for (int i = 0; i < Count - 1; i++)
            {
                // Normal vector of length
                HVector dir = (this[i + 1] - this[i]).Normal;

                // Create line
                LineSeg2D line1 = new LineSeg2D(
                    new Point2D(this[i].X, this[i].Y) + Constants.SingleEpsilon * dir,
                    new Point2D(this[i + 1].X, this[i + 1].Y) - Constants.SingleEpsilon * dir);

                // For every two after that one...
                for (int j = i + 2; j < Count - 1; j++)
                {
                    // Normal vector of length
                    dir = (this[j + 1] - this[j]).Normal;

                    // Create line
                    LineSeg2D line2 = new LineSeg2D(
                        new Point2D(this[j].X, this[j].Y) + Constants.SingleEpsilon * dir,
                        new Point2D(this[j + 1].X, this[j + 1].Y) - Constants.SingleEpsilon * dir);

                    // if they intersect... we located our answer
                    if (line1.Collided(line2))
                        // Return true
                        return true;
                }
            }

            // return false by default
            return false;
        }

        /// <summary>
        /// A function that gets the angle of two arms off of a given point
        /// </summary>
        /// <param name="idx">The index of the point location in the line</param>
        /// <returns>The angle of z in (x, y, z)</returns>
        public double GetAngle(int idx)
        {
            // Neighbours come from GetPrevious and GetNext, so on a loop the duplicate closing
            // point is skipped. At the ends of an open line one arm has zero length.
            HVector prev = GetPrevious(idx);
            HVector next = GetNext(idx);

            HVector normToPrev = (prev - this[idx]).Normal;
            HVector normToNext = (next - this[idx]).Normal;
            HVector cross = normToNext.Cross(normToPrev);

            // The result lies in (−π, π] and is signed by Normal. On a counter-clockwise loop, a
            // square corner gives +π/2, a 270° reflex corner gives −π/2, and a straight vertex
            // gives ±π.
            return Math.Atan2(cross.Dot(this.Normal), normToPrev.Dot(normToNext));
        }

        /// <summary>
        /// A function that returns the next item in the pline
        /// </summary>
        /// <param name="idx">The location of the reference point</param>
        /// <returns>The next point</returns>
        public HVector GetNext(int idx)
        {
            if (IsLooped)
            {
                if (idx != Count - 1)
                    return this[(idx + 1) % Count];
                else
                    return this[1]; // Skip 0 since they overlap in a looped line
            }
            else
            {
                if (idx != Count - 1)
                    return this[(idx + 1) % Count];
                else
                    return this[idx]; // The last point has no successor in an open line
            }
        }

        /// <summary>
        /// A function that returns the previous item in the pline
        /// </summary>
        /// <param name="idx">The location of the reference point</param>
        /// <returns>The previous point</returns>
        public HVector GetPrevious(int idx)
        {
            if (IsLooped)
            {
                if (idx != 0)
                    return this[(idx - 1) % Count];
                else
                    return this[Count - 2]; // Skip same reason as get next
            }
            else
            {
                // At the start of an open line the vertex itself is returned, mirroring GetNext at
                // the end.
                if (idx != 0)
                    return this[(idx - 1 + Count) % Count];
                else
                    return this[0];
            }
        }

        #endregion
    }
}
