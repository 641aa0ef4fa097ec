/*
 * Builds a cephalometric analysis on top of one patient's landmark dictionary. The constructor
 * derives helper points (an intersection, projections and empty placeholders), reference lines and
 * measurement objects, and sorts the measurements into named group dictionaries whose means and
 * SDs come from the supplied standard. Derived points with no geometry of their own are moved by
 * handlers subscribed to the PropertyChanged events of the landmarks they depend on. Each handler
 * is run once at the end of construction so those points start out consistent. A DotPerMM change
 * on the patient is re-raised as a Scale notification.
 */
using System;
using System.Collections.Generic;
using BrileDor.Tools;

namespace BrileDor.CephLib.Model
{
    public class BasicCephProject : CommonBase, IBasicCephProject
    {
        #region Private members
        /// <summary>
        /// Line from the palatal–mandibular intersection to the bisector point, built over the two
        /// supplement landmarks that OnPalatalMandibularIntersectChanged positions.
        /// </summary>
        protected Line palatalMandibularBisect;
        /// <summary>
        /// pfh, afh and uafh are the lengths S–Go, N–Me and N–ANS, built with mean and SD of 0 and
        /// kept in fields rather than in any group dictionary.
        /// </summary>
        protected LengthMeasurement pfh;
        protected LengthMeasurement afh;
        protected LengthMeasurement uafh;
        #endregion

        #region Construction
        /// <summary>
        /// Initialises a data structure that fully specifies an Analysis.
        /// 
        /// All measurements are divided into groups (see https://en.wikipedia.org/wiki/Cephalometric_analysis#Types_of_analysis_used_in_Cephalometrics)
        /// - Maxillary and Mandibular groups: SNA, SNB, ANB, BS index
        /// - Growth and Vertical measurements: SN-MP, PP-MP, Gonial angle
        /// - Dentition AP measurements: U1-SN, U1-NA, L1-MP, L1-APog, L1-NB, Pog-NB, U1-L1
        /// - Dentition Vert measurements: U1-PP, U6-PP, ls-me, L1-MP, L6-MP
        /// - SoftProfile: NLA, E-Line Up(mm), E-Line Low(mm)
        /// 
        /// </summary>
        public BasicCephProject(PatientEntry patient, StandardMeasurements standard)
        {
            // Patient must be set first: Landmarks reads Patient.SelectedData.Landmarks, so every
            // landmark lookup below depends on it. The subscription lets OnPatientChanged re-raise
            // DotPerMM as Scale.
            Patient = patient;
            Patient.PropertyChanged += OnPatientChanged;
            // Both supplement dictionaries must exist before the Adds below. Dictionary.Add throws
            // ArgumentException on a repeated key, so each supplement name may be added only once.
            SupplementLandmarks = new Dictionary<string, Landmark2D>();
            SupplementMeasurements = new Dictionary<string, IMeasurement>();

            string name = "PalatalMandibularIntersect";
            // Built from the Go–Gn and ANS–PNS lines; the bisector point, the BS projections and
            // the two BS length measurements all read this point's position.
            IntersectionPt pt = new IntersectionPt(name,
                                                    new Line(Landmarks[LandmarkName.Go], Landmarks[LandmarkName.Gn]),
                                                    new Line(Landmarks[LandmarkName.ANS], Landmarks[LandmarkName.PNS]));
            SupplementLandmarks.Add(name, pt);

            name = "PalatalMandibularBisectPt";
            // Placeholders with an empty name have no geometry of their own, and the handlers
            // wired at the end of the constructor give them their positions. No handler below sets
            // refVert0.
            SupplementLandmarks.Add(name, new Landmark2D(String.Empty));

            name = "ProjectedAOnBisect";
            SupplementLandmarks.Add(name, new Landmark2D(String.Empty));

            name = "ProjectedBOnBisect";
            SupplementLandmarks.Add(name, new Landmark2D(String.Empty));

            name = "refVert0";
            SupplementLandmarks.Add(name, new Landmark2D(String.Empty));

            // Each ProjectionPt pairs a line with the landmark it projects. The length
            // measurements further down use the landmark and its projection as endpoints, so every
            // name added here must match the later SupplementLandmarks lookups exactly.
            ProjectionPt propt;
            // Dentition AP
            propt = new ProjectionPt("ProjectedU1", new Line(Landmarks[LandmarkName.N], Landmarks[LandmarkName.A]), Landmarks[LandmarkName.U1]);
            SupplementLandmarks.Add(propt.Name, propt);
            propt = new ProjectionPt("ProjectedL1APog", new Line(Landmarks[LandmarkName.A], Landmarks[LandmarkName.Pog]), Landmarks[LandmarkName.L1]);
            SupplementLandmarks.Add(propt.Name, propt);
            propt = new ProjectionPt("ProjectedL1NB", new Line(Landmarks[LandmarkName.N], Landmarks[LandmarkName.B]), Landmarks[LandmarkName.L1]);
            SupplementLandmarks.Add(propt.Name, propt);
            propt = new ProjectionPt("ProjectedPogNB", new Line(Landmarks[LandmarkName.N], Landmarks[LandmarkName.B]), Landmarks[LandmarkName.Pog]);
            SupplementLandmarks.Add(propt.Name, propt);
            // Dentition Vert
            propt = new ProjectionPt("ProjectedU1onPP", new Line(Landmarks[LandmarkName.ANS], Landmarks[LandmarkName.PNS]), Landmarks[LandmarkName.U1]);
            SupplementLandmarks.Add(propt.Name, propt);
            propt = new ProjectionPt("ProjectedU6onPP", new Line(Landmarks[LandmarkName.ANS], Landmarks[LandmarkName.PNS]), Landmarks[LandmarkName.U6]);
            SupplementLandmarks.Add(propt.Name, propt);
            propt = new ProjectionPt("ProjectedL1onMP", new Line(Landmarks[LandmarkName.Go], Landmarks[LandmarkName.Gn]), Landmarks[LandmarkName.L1]);
            SupplementLandmarks.Add(propt.Name, propt);
            propt = new ProjectionPt("ProjectedL6onMP", new Line(Landmarks[LandmarkName.Go], Landmarks[LandmarkName.Gn]), Landmarks[LandmarkName.L6]);
            SupplementLandmarks.Add(propt.Name, propt);

            // NVertExt and snVertExt must be in the dictionary before the NVert and snVert lines
            // below are built from them.
            name = "NVertExt";
            SupplementLandmarks.Add(name, new Landmark2D(String.Empty));

            name = "snVertExt";
            SupplementLandmarks.Add(name, new Landmark2D(String.Empty));

            ELine = new Line(Landmarks[LandmarkName.pog_], Landmarks[LandmarkName.Prn]);

            NVert = new Line(Landmarks[LandmarkName.N], SupplementLandmarks["NVertExt"]);
            snVert = new Line(SupplementLandmarks["snVertExt"], Landmarks[LandmarkName.sn]);

            // Po–Or; the same Po→Or direction drives OnNVertChanged, OnsnVertChanged and GetFhExt.
            fhLine = new Line(Landmarks[LandmarkName.Po], Landmarks[LandmarkName.Or]);

            // Reference stays empty in this constructor; the other five groups are filled below.
            this.Reference = new Dictionary<string, IMeasurement>();
            this.MAX_MAND = new Dictionary<string, IMeasurement>();
            this.Growth_VERTICAL = new Dictionary<string, IMeasurement>();
            this.Dentition_AP = new Dictionary<string, IMeasurement>();
            this.Dentition_Vert = new Dictionary<string, IMeasurement>();
            this.SoftTissueProfile = new Dictionary<string, IMeasurement>();

            // Distances from each BS projection to the intersection, with mean and SD 0. They must
            // exist before the BS index entry that combines them.
            SupplementMeasurements.Add("ProjectedAOnBisect", new LengthMeasurement(SupplementLandmarks["ProjectedAOnBisect"],
                SupplementLandmarks["PalatalMandibularIntersect"], 0, 0));
            SupplementMeasurements.Add("ProjectedBOnBisect", new LengthMeasurement(SupplementLandmarks["ProjectedBOnBisect"],
                SupplementLandmarks["PalatalMandibularIntersect"], 0, 0));

            // MAX-MAND
            name = "SNA";
            // Each group entry takes its mean and SD from standard.Groups[group][name], so group
            // and measurement keys must match the standard's keys exactly, spaces, case and "(mm)"
            // suffixes included.
            MAX_MAND.Add(name, new AngularMeasurement(Landmarks[LandmarkName.S], Landmarks[LandmarkName.N], Landmarks[LandmarkName.A],
                standard.Groups["MAX_MAND"][name].Mean, standard.Groups["MAX_MAND"][name].SD));
            name = "SNB";
            MAX_MAND.Add(name, new AngularMeasurement(Landmarks[LandmarkName.S], Landmarks[LandmarkName.N], Landmarks[LandmarkName.B],
               standard.Groups["MAX_MAND"][name].Mean, standard.Groups["MAX_MAND"][name].SD));
            name = "ANB";
            // ANB reads the SNA and SNB entries already in MAX_MAND, so those two must be added
            // first.
            MAX_MAND.Add(name, new RelativeValueMeasurement(MAX_MAND["SNA"], MAX_MAND["SNB"],
                standard.Groups["MAX_MAND"][name].Mean, standard.Groups["MAX_MAND"][name].SD));
            name = "BS index(mm)";
            MAX_MAND.Add(name, new RelativeValueMeasurement(SupplementMeasurements["ProjectedAOnBisect"], SupplementMeasurements["ProjectedBOnBisect"],
                standard.Groups["MAX_MAND"][name].Mean, standard.Groups["MAX_MAND"][name].SD));

            // Dentition AP
            name = "U1-SN";
            Dentition_AP.Add(name, new AngularMeasurement(new Line(Landmarks[LandmarkName.U1], Landmarks[LandmarkName.U1r]), new Line(Landmarks[LandmarkName.S], Landmarks[LandmarkName.N]),
               standard.Groups["Dentition_AP"][name].Mean, standard.Groups["Dentition_AP"][name].SD));
            name = "U1-NA(mm)";
            Dentition_AP.Add(name, new LengthMeasurement(Landmarks[LandmarkName.U1], SupplementLandmarks["ProjectedU1"],
               standard.Groups["Dentition_AP"][name].Mean, standard.Groups["Dentition_AP"][name].SD));
            name = "L1-MP";
            Dentition_AP.Add(name, new AngularMeasurement(new Line(Landmarks[LandmarkName.L1], Landmarks[LandmarkName.L1r]), new Line(Landmarks[LandmarkName.Me], Landmarks[LandmarkName.Go]),
               standard.Groups["Dentition_AP"][name].Mean, standard.Groups["Dentition_AP"][name].SD));
            name = "L1-Apog(mm)";
            Dentition_AP.Add(name, new LengthMeasurement(Landmarks[LandmarkName.L1], SupplementLandmarks["ProjectedL1APog"],
               standard.Groups["Dentition_AP"][name].Mean, standard.Groups["Dentition_AP"][name].SD));
            name = "L1-NB(mm)";
            Dentition_AP.Add(name, new LengthMeasurement(Landmarks[LandmarkName.L1], SupplementLandmarks["ProjectedL1NB"],
               standard.Groups["Dentition_AP"][name].Mean, standard.Groups["Dentition_AP"][name].SD));
            name = "Pog-NB(mm)";
            Dentition_AP.Add(name, new LengthMeasurement(Landmarks[LandmarkName.Pog], SupplementLandmarks["ProjectedPogNB"],
               standard.Groups["Dentition_AP"][name].Mean, standard.Groups["Dentition_AP"][name].SD));
            name = "U1-L1";
            Dentition_AP.Add(name, new AngularMeasurement(new Line(Landmarks[LandmarkName.U1], Landmarks[LandmarkName.U1r]), new Line(Landmarks[LandmarkName.L1], Landmarks[LandmarkName.L1r]),
               standard.Groups["Dentition_AP"][name].Mean, standard.Groups["Dentition_AP"][name].SD));


            pfh = new LengthMeasurement(Landmarks[LandmarkName.S], Landmarks[LandmarkName.Go], 0, 0);
            afh = new LengthMeasurement(Landmarks[LandmarkName.N], Landmarks[LandmarkName.Me], 0, 0);
            uafh = new LengthMeasurement(Landmarks[LandmarkName.N], Landmarks[LandmarkName.ANS], 0, 0);

            // Growth-Vertical groups
            name = "SN-MP";
            Growth_VERTICAL.Add(name, new AngularMeasurement(new Line(Landmarks[LandmarkName.N], Landmarks[LandmarkName.S]), new Line(Landmarks[LandmarkName.Gn], Landmarks[LandmarkName.Go]),
               standard.Groups["Growth_VERTICAL"][name].Mean, standard.Groups["Growth_VERTICAL"][name].SD));
            name = "PP-MP";
            Growth_VERTICAL.Add(name, new AngularMeasurement(new Line(Landmarks[LandmarkName.ANS], Landmarks[LandmarkName.PNS]), new Line(Landmarks[LandmarkName.Gn], Landmarks[LandmarkName.Go]),
               standard.Groups["Growth_VERTICAL"][name].Mean, standard.Groups["Growth_VERTICAL"][name].SD));
            // Gonial Angle has no standard entry of its own. Its mean is the sum of the upper and
            // lower gonial means and its SD is 0, so means of 50 and 70 give 120. The two keys are
            // looked up exactly as written, with differing case.
            string name1 = "Upper Gonial Angle";
            float mean1 = standard.Groups["Growth_VERTICAL"][name1].Mean;
            string name2 = "Lower Gonial angle";
            float mean2 = standard.Groups["Growth_VERTICAL"][name2].Mean;
            name = "Gonial Angle";
            Growth_VERTICAL.Add(name, new AngularMeasurement(Landmarks[LandmarkName.Gn], Landmarks[LandmarkName.Go], Landmarks[LandmarkName.Ar],
               mean1 + mean2, 0));

            // Dentition - Vert
            name = "U1-PP";
            Dentition_Vert.Add(name, new LengthMeasurement(Landmarks[LandmarkName.U1], SupplementLandmarks["ProjectedU1onPP"], standard.Groups["Dentition_Vert"][name].Mean, standard.Groups["Dentition_Vert"][name].SD));
            name = "U6-PP";
            Dentition_Vert.Add(name, new LengthMeasurement(Landmarks[LandmarkName.U6], SupplementLandmarks["ProjectedU6onPP"], standard.Groups["Dentition_Vert"][name].Mean, standard.Groups["Dentition_Vert"][name].SD));
            name = "ls-me";
            Dentition_Vert.Add(name, new LengthMeasurement(Landmarks[LandmarkName.ls], Landmarks[LandmarkName.me_], standard.Groups["Dentition_Vert"][name].Mean, standard.Groups["Dentition_Vert"][name].SD));
            name = "L1-MP";
            Dentition_Vert.Add(name, new LengthMeasurement(Landmarks[LandmarkName.L1], SupplementLandmarks["ProjectedL1onMP"], standard.Groups["Dentition_Vert"][name].Mean, standard.Groups["Dentition_Vert"][name].SD));
            name = "L6-MP";
            Dentition_Vert.Add(name, new LengthMeasurement(Landmarks[LandmarkName.L6], SupplementLandmarks["ProjectedL6onMP"], standard.Groups["Dentition_Vert"][name].Mean, standard.Groups["Dentition_Vert"][name].SD));

            // Soft tissue profile
            name = "NLA";
            SoftTissueProfile.Add(name, new AngularMeasurement(Landmarks[LandmarkName.Col], Landmarks[LandmarkName.sn], Landmarks[LandmarkName.ul], standard.Groups["SoftTissueProfile"][name].Mean, standard.Groups["SoftTissueProfile"][name].SD));
            name = "Upper lip -Eline(mm)";
            // Both lip measurements share the single ELine built from pog_ and Prn.
            SoftTissueProfile.Add(name, new DistanceToPlaneMeasurement(ELine, Landmarks[LandmarkName.ul], standard.Groups["SoftTissueProfile"][name].Mean, standard.Groups["SoftTissueProfile"][name].SD));
            name = "Lower lip -Eline(mm)";
            SoftTissueProfile.Add(name, new DistanceToPlaneMeasurement(ELine, Landmarks[LandmarkName.ll], standard.Groups["SoftTissueProfile"][name].Mean, standard.Groups["SoftTissueProfile"][name].SD));

            // Event handlers
            Landmarks[LandmarkName.N].PropertyChanged += OnNVertChanged;
            // NVertExt depends on N and on the Po→Or direction, so all three landmarks are
            // subscribed. The direct call with null arguments places the point now; the handler
            // reads neither argument.
            Landmarks[LandmarkName.Or].PropertyChanged += OnNVertChanged;
            Landmarks[LandmarkName.Po].PropertyChanged += OnNVertChanged;
            OnNVertChanged(null, null);


            // Same wiring for snVertExt, anchored at sn instead of N.
            Landmarks[LandmarkName.sn].PropertyChanged += OnsnVertChanged;
            Landmarks[LandmarkName.Or].PropertyChanged += OnsnVertChanged;
            Landmarks[LandmarkName.Po].PropertyChanged += OnsnVertChanged;
            OnsnVertChanged(null, null);


            palatalMandibularBisect = new Line(SupplementLandmarks["PalatalMandibularIntersect"], SupplementLandmarks["PalatalMandibularBisectPt"]);
            // Go, Gn, ANS and PNS define both the intersection and the two unit directions
            // averaged in the handler. The initial call positions the bisector point and, through
            // its trailing OnBsIndexChanged call, the BS projections.
            Landmarks[LandmarkName.ANS].PropertyChanged += OnPalatalMandibularIntersectChanged;
            Landmarks[LandmarkName.PNS].PropertyChanged += OnPalatalMandibularIntersectChanged;
            Landmarks[LandmarkName.Go].PropertyChanged += OnPalatalMandibularIntersectChanged;
            Landmarks[LandmarkName.Gn].PropertyChanged += OnPalatalMandibularIntersectChanged;
            OnPalatalMandibularIntersectChanged(null, null);

            // OnPalatalMandibularIntersectChanged refreshes the BS projections once the bisector
            // point is placed, so moving ANS, PNS, Go or Gn keeps them current.
            SupplementLandmarks["PalatalMandibularIntersect"].PropertyChanged += OnBsIndexChanged;
            // A and B are subscribed because their projections onto the bisector depend on them.
            // The direct call positions both projections before any measurement is read.
            Landmarks[LandmarkName.A].PropertyChanged += OnBsIndexChanged;
            Landmarks[LandmarkName.B].PropertyChanged += OnBsIndexChanged;
            OnBsIndexChanged(null, null);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Only DotPerMM is acted on, re-raised as Scale; other property names are ignored. Unlike
        /// the landmark handlers it dereferences e, so it must only be invoked through the event.
        /// </summary>
        protected void OnPatientChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "DotPerMM":
                    NotifyPropertyChanged("Scale");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Places snVertExt at sn plus Po→Or rotated 90°, so sn–snVertExt is perpendicular to FH
        /// and as long as Po–Or. For example, Po (0,0) and Or (10,2) give v=(10,2) and offset
        /// (−2,10); with sn at (5,5) the point is (3,15).
        /// </summary>
        protected void OnsnVertChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            System.Windows.Vector v = Landmarks[LandmarkName.Or].Pos - Landmarks[LandmarkName.Po].Pos;
            SupplementLandmarks["snVertExt"].Pos = Landmarks[LandmarkName.sn].Pos + new System.Windows.Vector(-v.Y, v.X); // A vector at 90 degrees.
        }

        /// <summary>
        /// Same construction as OnsnVertChanged, anchored at N to place NVertExt.
        /// </summary>
        protected void OnNVertChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            System.Windows.Vector v = Landmarks[LandmarkName.Or].Pos - Landmarks[LandmarkName.Po].Pos;
            SupplementLandmarks["NVertExt"].Pos = Landmarks[LandmarkName.N].Pos + new System.Windows.Vector(-v.Y, v.X); // A vector at 90 degrees.
        }

        protected void OnBsIndexChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            System.Windows.Vector v = SupplementLandmarks["PalatalMandibularBisectPt"].Pos - SupplementLandmarks["PalatalMandibularIntersect"].Pos;
            v = v / v.Length;
            double dotA = Landmarks[LandmarkName.A].Pos.X * v.X + Landmarks[LandmarkName.A].Pos.Y * v.Y -
                (SupplementLandmarks["PalatalMandibularIntersect"].Pos.X * v.X + SupplementLandmarks["PalatalMandibularIntersect"].Pos.Y * v.Y);
            SupplementLandmarks["ProjectedAOnBisect"].Pos = SupplementLandmarks["PalatalMandibularIntersect"].Pos + v * dotA;
            double dotB = Landmarks[LandmarkName.B].Pos.X * v.X + Landmarks[LandmarkName.B].Pos.Y * v.Y -
                (SupplementLandmarks["PalatalMandibularIntersect"].Pos.X * v.X + SupplementLandmarks["PalatalMandibularIntersect"].Pos.Y * v.Y);
            SupplementLandmarks["ProjectedBOnBisect"].Pos = SupplementLandmarks["PalatalMandibularIntersect"].Pos + v * dotB;
            NotifyPropertyChanged("BsIndex");
        }

        /// <summary>
        /// Averages the unit directions Go→Gn and PNS→ANS. Their sum points along the bisector of
        /// the angle between them but is shorter than 1 unless they coincide. The point is set at
        /// the intersection plus that vector times (intersection–U1 distance + 15.0). For example,
        /// e1=(1,0) and e2=(0,1) give bisect (0.5,0.5), and a distance of 20 gives l=35 and offset
        /// (17.5,17.5). It raises PalatalBisect and then recomputes the projections, whose
        /// direction just changed.
        /// </summary>
        protected void OnPalatalMandibularIntersectChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            System.Windows.Point p = this.Landmarks[LandmarkName.Go].Pos;
            System.Windows.Point r = this.Landmarks[LandmarkName.Gn].Pos;
            double l = Math.Sqrt((r.X - p.X) * (r.X - p.X) + (r.Y - p.Y) * (r.Y - p.Y));
            System.Windows.Vector e1 = new System.Windows.Vector((r.X - p.X) / l, (r.Y - p.Y) / l);

            p = Landmarks[LandmarkName.PNS].Pos;
            r = Landmarks[LandmarkName.ANS].Pos;
            l = Math.Sqrt((r.X - p.X) * (r.X - p.X) + (r.Y - p.Y) * (r.Y - p.Y));
            System.Windows.Vector e2 = new System.Windows.Vector((r.X - p.X) / l, (r.Y - p.Y) / l);
            System.Windows.Vector bisect = 0.5 * (e1 + e2);
            l = (SupplementLandmarks["PalatalMandibularIntersect"].Pos - Landmarks[LandmarkName.U1].Pos).Length + 15.0;
            SupplementLandmarks["PalatalMandibularBisectPt"].Pos = SupplementLandmarks["PalatalMandibularIntersect"].Pos + bisect * l;
            NotifyPropertyChanged("PalatalBisect");
            OnBsIndexChanged(null, null);
        }

        /// <summary>
        /// Returns the point reached from Go along the unit Po→Or direction by the Go–U1 distance:
        /// a segment from Go parallel to FH and as long as Go–U1. For example, Go (0,0) and U1
        /// (30,40) give l1 = 50; Po (0,0) and Or (10,0) give e=(1,0); the result is (50,0).
        /// </summary>
        public System.Windows.Point GetFhExt()
        {
            System.Windows.Point p = this.Landmarks[LandmarkName.Go].Pos;
            System.Windows.Point r = this.Landmarks[LandmarkName.U1].Pos;
            double l1 = Math.Sqrt((r.X - p.X) * (r.X - p.X) + (r.Y - p.Y) * (r.Y - p.Y));
            p = this.Landmarks[LandmarkName.Po].Pos;
            r = this.Landmarks[LandmarkName.Or].Pos;
            double l = Math.Sqrt((r.X - p.X) * (r.X - p.X) + (r.Y - p.Y) * (r.Y - p.Y));
            System.Windows.Vector e = new System.Windows.Vector((r.X - p.X) / l, (r.Y - p.Y) / l);
            p = Landmarks[LandmarkName.Go].Pos;
            return p + e * l1;
        }
        #endregion

        /// <summary>
        /// These read through Patient.SelectedData on each access, so they follow whichever data is
        /// selected at read time.
        /// </summary>
        public System.Drawing.Image CephImage { get { return Patient.SelectedData.CephImage; } }
        public string PatientName { get { return Patient.Name; } }
        public string PatientID { get { return Patient.PatientId; } }
        public double Scale
        {
            get { return this.Patient.SelectedData.PixelSpacing; }
            set
            {
                // Writes through to the selected data's PixelSpacing and raises Scale itself; a
                // DotPerMM change from the patient side arrives via OnPatientChanged instead.
                Patient.SelectedData.PixelSpacing = value;
                NotifyPropertyChanged("Scale");
            }
        }
        public string Sex { get { return Patient.Sex; } }
        public float Age { get { return this.Patient.SelectedData.Age; } }
        public PatientEntry Patient { get; }
        /// <summary>
        /// Not cached: each access re-reads Patient.SelectedData. The handlers, however, were
        /// subscribed to the landmark objects present when the constructor ran.
        /// </summary>
        public IDictionary<LandmarkName, Landmark2D> Landmarks { get { return Patient.SelectedData.Landmarks; } }

        public IDictionary<string, Landmark2D> SupplementLandmarks { get; }
        public Dictionary<string, IMeasurement> Reference { get; protected set; }
        public Dictionary<string, IMeasurement> MAX_MAND { get; protected set; }
        public Dictionary<string, IMeasurement> Dentition_AP { get; protected set; }
        public Dictionary<string, IMeasurement> Growth_VERTICAL { get; protected set; }
        public Dictionary<string, IMeasurement> Dentition_Vert { get; protected set; }
        public Dictionary<string, IMeasurement> SoftTissueProfile { get; protected set; }
        /// <summary>
        /// Holds the BS projection distances that feed the BS index entry; not exposed publicly.
        /// </summary>
        protected IDictionary<string, IMeasurement> SupplementMeasurements { get; }
        public Line fhLine { get; protected set; }
        protected Line ELine { get; }
        protected Line NVert { get; }
        protected Line snVert { get; }
    }
}
