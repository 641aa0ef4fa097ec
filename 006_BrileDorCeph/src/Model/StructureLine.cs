/*
 * Keeps a named curve through a list of landmarks and turns it into a polyline of sampled NURBS
 * points for display. Landmarks enter through AddDataPt. Once at least four exist, a change to the
 * collection or to a subscribed landmark's Pos rebuilds SamplePts. With IsForceRenew set, the
 * second and third landmarks are first moved onto the straight line between the first and fourth.
 * The renewing flag is shared between OnDataPtChanged and its own re-entry.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;
using BrileDor.Tools;

namespace BrileDor.Ceph.Model
{
    public class StructureLine : CommonBase
    {
        /// <summary>
        /// Landmarks in insertion order, with names kept unique by AddDataPt; each item's
        /// PropertyChanged subscription is added in AddDataPt and removed in ClearDataPts.
        /// </summary>
        private ObservableCollection<Landmark> dataPts = new ObservableCollection<Landmark>();

        private PointCollection samplePts;

        /// <summary>
        /// True while OnDataPtChanged moves landmarks 1 and 2, so the change events those moves
        /// raise skip the repositioning step.
        /// </summary>
        private bool renewing;

        public StructureLine(string name, bool isLoop = false, bool isForceRenew = false)
        {
            this.Name = name;
            this.IsLoop = isLoop;
            this.IsForceRenew = isForceRenew;
            this.dataPts.CollectionChanged += this.OnDataCollectionChanged;
        }

        /// <summary>
        /// Rebuilds on any add or remove; with fewer than four landmarks nothing runs and SamplePts
        /// keeps its last value. Positions become HVectors with z 0 and last component 1. The
        /// summed segment length stops a curve from being built through coincident points: four
        /// landmarks all at (5,5) give length 0, and SamplePts becomes an empty collection.
        /// </summary>
        private void OnDataCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (this.dataPts.Count >=4)
            {
                List<HVector> nurbsPts = new List<HVector>();

                foreach (var pt in this.DataPts)
                {
                    nurbsPts.Add(new HVector(pt.Pos.X, pt.Pos.Y, 0, 1));
                }

                double length = 0;
                for (int i = 1; i < nurbsPts.Count; ++i)
                {
                    length += (nurbsPts[i] - nurbsPts[i - 1]).Length;
                }

                PointCollection samples = new PointCollection();
                if (length > 0)
                {
                    NurbsCurve nurbs;
                    if (this.IsLoop)
                    {
                        nurbs = new NurbsCurve(4, nurbsPts, true);
                    }
                    else
                    {
                        nurbs = new NurbsCurve(4, nurbsPts);
                    }

                    // Evaluates the curve in steps of 0.01 from 0 to 1; whether the last step
                    // reaches exactly 1 depends on the repeated floating-point addition.
                    for (double t = 0.0; t <= 1.0; t += 0.01)
                    {
                        System.Windows.Point p = new System.Windows.Point(nurbs.Position(t).X, nurbs.Position(t).Y);
                        samples.Add(p);
                    }

                    // For a loop, the t=0 point is appended again so the polyline ends where it
                    // started.
                    if (this.IsLoop)
                    {
                        System.Windows.Point p = new System.Windows.Point(nurbs.Position(0).X, nurbs.Position(0).Y);
                        samples.Add(p);
                    }
                }
                this.SamplePts = samples;
            }
        }

        public IReadOnlyList<Landmark> DataPts => this.dataPts;

        public string Name { get; } 

        public bool IsLoop { get; }

        public bool IsForceRenew { get; private set; }

        public bool Initialized { get; set; } = false;

        /// <summary>
        /// The setter compares references, so every rebuild notifies, because each rebuild creates
        /// a new collection.
        /// </summary>
        public PointCollection SamplePts
        {
            get
            {
                return this.samplePts;
            }
            set
            {
                if (this.samplePts != value)
                {
                    this.samplePts = value;
                    this.NotifyPropertyChanged("SamplePts");
                }
            }
        }

        /// <summary>
        /// A new name is appended first, which rebuilds the curve through OnDataCollectionChanged,
        /// and is only then subscribed. A repeated name copies the position to the stored landmark
        /// with that name; the passed object is not kept or subscribed.
        /// </summary>
        public void AddDataPt(Landmark pt)
        {
            if(this.dataPts.Any(o => o.Name == pt.Name) == false)
            {
                this.dataPts.Add(pt);
                pt.PropertyChanged += this.OnDataPtChanged;
            }
            else
            {
                this.dataPts.First(p => p.Name == pt.Name).Pos = pt.Pos;
            }
        }

        /// <summary>
        /// Unsubscribes and removes from the front one at a time; each removal still rebuilds while
        /// four or more remain. The samples are reset explicitly because the collection handler
        /// does nothing once fewer than four are left.
        /// </summary>
        public void ClearDataPts()
        {
            while (this.dataPts.Count > 0)
            {
                this.dataPts.First().PropertyChanged -= this.OnDataPtChanged;
                this.dataPts.RemoveAt(0);
            }
            this.SamplePts = new PointCollection();
        }

        private void OnDataPtChanged(object sender, PropertyChangedEventArgs e)
        {
            // With forced renewal, points 1 and 2 are put at 0.33 and 0.66 of the way from point 0
            // to point 3; e.g. ends at (0,0) and (100,0) give (33,0) and (66,0). The change events
            // raised by placing them come back here and only rebuild the curve.
            if (this.IsForceRenew && this.dataPts.Count >= 4 && !this.renewing)
            {
                this.renewing = true;
                Point left = this.DataPts[0].Pos;
                Point right = this.DataPts[3].Pos;

                Vector direction = this.DataPts[3].Pos - this.DataPts[0].Pos;
                // If both ends coincide, direction stays unnormalized, but distance is then 0, so
                // landmarks 1 and 2 land on landmark 0.
                if (direction.Length > 0)
                {
                    direction.Normalize();
                }

                double distance = (right - left).Length;

                this.DataPts[1].Pos = left + direction * distance * 0.33;
                this.DataPts[2].Pos = left + direction * distance * 0.66;
                this.renewing = false;
            }

            switch (e.PropertyName)
            {
                // Only Pos changes rebuild the samples; any other property name leaves them as
                // they are.
                case nameof(Landmark.Pos):
                    if (this.dataPts.Count >= 4)
                    {
                        List<HVector> nurbsPts = new List<HVector>();

                        foreach(var pt in this.DataPts)
                        {
                            nurbsPts.Add(new HVector(pt.Pos.X, pt.Pos.Y, 0, 1));
                        }

                        double length = 0;
                        for(int i = 1; i < nurbsPts.Count; ++i)
                        {
                            length += (nurbsPts[i] - nurbsPts[i - 1]).Length;
                        }

                        PointCollection samples = new PointCollection();
                        if (length > 0)
                        {
                            NurbsCurve nurbs = null;
                            if (this.IsLoop)
                            {
                                nurbs = new NurbsCurve(4, nurbsPts, true);
                            }
                            else
                            {
                                nurbs = new NurbsCurve(4, nurbsPts);
                            }

                            for (double t = 0.0; t <= 1.0; t += 0.01)
                            {
                                System.Windows.Point p = new System.Windows.Point(nurbs.Position(t).X, nurbs.Position(t).Y);
                                samples.Add(p);
                            }
                        }
                        this.SamplePts = samples;
                    }
                    break;
            }
        }
    }
}
