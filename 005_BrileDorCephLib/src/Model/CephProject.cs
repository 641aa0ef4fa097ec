/*
 * Builds a set of grouped measurements over the landmark dictionary of the patient's selected
 * data, each paired with a mean and SD looked up by group and key in the supplied standard. Some
 * measurements depend on supplement landmarks that are computed from real ones: projections onto
 * lines, points that extend perpendiculars to the Po–Or line, and the intersection and bisector of
 * the Go–Gn and ANS–PNS lines. The constructor attaches a PropertyChanged handler to each source
 * landmark, then calls each handler once with null arguments, so every supplement landmark has a
 * position before any measurement reads it. The handlers rewrite the positions of the shared
 * supplement landmark objects. The bisector handler also raises "PalatalBisect" and the BS index
 * handler raises "BsIndex".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using BrileDor.Tools;

namespace BrileDor.CephLib.Model
{
	/// <summary>
	/// Exposes the measurement groups and the derived landmarks of one patient. Derived positions
	/// are refreshed by its own event handlers rather than recomputed on read.
	/// </summary>
	public class CephProject : CommonBase, IBasicCephProject
	{
		/// <summary>
		/// Line joining the derived intersection point and the bisector point. Both are supplement
		/// landmarks repositioned by OnPalatalMandibularIntersectChanged.
		/// </summary>
		private Line palatalMandibularBisect;
		/// <summary>
		/// Helper lengths with zero mean and SD. They are not listed in any group and serve only as
		/// operands of the Growth_VERTICAL ratios.
		/// </summary>
		private LengthMeasurement pfh;
		private LengthMeasurement afh;
		private LengthMeasurement uafh;

		/// <summary>
		/// Every LandmarkName used below must be present in Patient.SelectedData.Landmarks. Every
		/// group name and key used below must be present in standard.Groups, or construction stops
		/// at that lookup.
		/// </summary>
		public CephProject(PatientEntry patient, StandardMeasurements standard)
		{
			Patient = patient;
			// Lets a change of DotPerMM on the patient reach listeners of this object as a "Scale"
			// notification.
			Patient.PropertyChanged += OnPatientChanged;

			// The supplement landmarks must be added before the lines and measurements that index
			// them. Their empty-named positions are filled in by the handler calls at the end of
			// this constructor.
			SupplementLandmarks = new Dictionary<string, Landmark2D>();
			SupplementMeasurements = new Dictionary<string, IMeasurement>();

			var key = "PalatalMandibularIntersect";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "PalatalMandibularBisectPt";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "ProjectedAOnBisect";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "ProjectedBOnBisect";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "ProjectedU1";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "ProjectedL1APog";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "ProjectedL1NB";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "ProjectedPogNB";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "ProjectedU1onPP";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "ProjectedU6onPP";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "ProjectedL1onMP";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "ProjectedL6onMP";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "NVertExt";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));
			key = "snVertExt";
			SupplementLandmarks.Add(key, new Landmark2D(string.Empty));

			// NVert and snVert are built on the landmark objects NVertExt and snVertExt. Those
			// objects are positioned later by OnNVertChanged and OnsnVertChanged, which move the
			// same instances these lines hold.
			ELine = new Line(Landmarks[LandmarkName.pog_], Landmarks[LandmarkName.Prn]);
			NVert = new Line(Landmarks[LandmarkName.N], SupplementLandmarks["NVertExt"]);
			snVert = new Line(SupplementLandmarks["snVertExt"], Landmarks[LandmarkName.sn]);

			// fhLine runs from Po to Or. It is shared by Vert-FH, SN-FH and Y-axis.
			fhLine = new Line(Landmarks[LandmarkName.Po], Landmarks[LandmarkName.Or]);
			// Fixed vertical reference from (0,100) to (0,0) in image coordinates. It is not tied
			// to any landmark, so it does not move when landmarks change.
			var vertLine = new Line(new Landmark2D("Vert0") { Pos = new Point(0, 100) }, new Landmark2D("Vert1") { Pos = new Point(0, 0) });

			Reference = new Dictionary<string, IMeasurement>();
			MAX_MAND = new Dictionary<string, IMeasurement>();
			Growth_VERTICAL = new Dictionary<string, IMeasurement>();
			Dentition_AP = new Dictionary<string, IMeasurement>();
			Dentition_Vert = new Dictionary<string, IMeasurement>();
			SoftTissueProfile = new Dictionary<string, IMeasurement>();

			key = "Vert-FH";
			// Each entry takes its mean and SD from the standard group of the same name under the
			// same key. This is why key is reassigned before each Add.
			Reference.Add(key, new AngularMeasurement(fhLine, vertLine, standard.Groups["Reference"][key].Mean, standard.Groups["Reference"][key].SD));
			key = "SN-FH";
			Reference.Add(key, new AngularMeasurement(fhLine, new Line(Landmarks[LandmarkName.S], Landmarks[LandmarkName.N]), standard.Groups["Reference"][key].Mean, standard.Groups["Reference"][key].SD));
			key = "S-N(mm)";
			Reference.Add(key, new LengthMeasurement(Landmarks[LandmarkName.S], Landmarks[LandmarkName.N], standard.Groups["Reference"][key].Mean, standard.Groups["Reference"][key].SD));
			key = "Ar-S-N";
			Reference.Add(key, new AngularMeasurement(Landmarks[LandmarkName.Ar], Landmarks[LandmarkName.S], Landmarks[LandmarkName.N], standard.Groups["Reference"][key].Mean, standard.Groups["Reference"][key].SD));

			// Distances from the projections of A and B on the bisector to the intersection point.
			// They have zero mean and SD because they only feed "BS index(mm)".
			SupplementMeasurements.Add("ProjectedAOnBisect", new LengthMeasurement(SupplementLandmarks["ProjectedAOnBisect"], SupplementLandmarks["PalatalMandibularIntersect"], 0, 0));
			SupplementMeasurements.Add("ProjectedBOnBisect", new LengthMeasurement(SupplementLandmarks["ProjectedBOnBisect"], SupplementLandmarks["PalatalMandibularIntersect"], 0, 0));

			key = "SNA";
			MAX_MAND.Add(key, new AngularMeasurement(Landmarks[LandmarkName.S], Landmarks[LandmarkName.N], Landmarks[LandmarkName.A], standard.Groups["MAX_MAND"][key].Mean, standard.Groups["MAX_MAND"][key].SD));
			key = "SNB";
			MAX_MAND.Add(key, new AngularMeasurement(Landmarks[LandmarkName.S], Landmarks[LandmarkName.N], Landmarks[LandmarkName.B], standard.Groups["MAX_MAND"][key].Mean, standard.Groups["MAX_MAND"][key].SD));
			key = "ANB";
			// ANB is built from the SNA and SNB measurement objects already in MAX_MAND. Those two
			// must therefore be added first, or the indexer throws.
			MAX_MAND.Add(key, new RelativeValueMeasurement(MAX_MAND["SNA"], MAX_MAND["SNB"], standard.Groups["MAX_MAND"][key].Mean, standard.Groups["MAX_MAND"][key].SD));
			key = "BS index(mm)";
			MAX_MAND.Add(key, new RelativeValueMeasurement(SupplementMeasurements["ProjectedAOnBisect"], SupplementMeasurements["ProjectedBOnBisect"], standard.Groups["MAX_MAND"][key].Mean, standard.Groups["MAX_MAND"][key].SD));
			key = "Mx. Length(Ar-A)(mm)";
			MAX_MAND.Add(key, new LengthMeasurement(Landmarks[LandmarkName.Ar], Landmarks[LandmarkName.A], standard.Groups["MAX_MAND"][key].Mean, standard.Groups["MAX_MAND"][key].SD));
			key = "Md. Length(Ar-B)(mm)";
			MAX_MAND.Add(key, new LengthMeasurement(Landmarks[LandmarkName.Ar], Landmarks[LandmarkName.B], standard.Groups["MAX_MAND"][key].Mean, standard.Groups["MAX_MAND"][key].SD));
			key = "Md-Mx. Diff.(mm)";
			// Operand order is Md first, then Mx, the reverse of the two entries above.
			MAX_MAND.Add(key, new RelativeValueMeasurement(MAX_MAND["Md. Length(Ar-B)(mm)"], MAX_MAND["Mx. Length(Ar-A)(mm)"], standard.Groups["MAX_MAND"][key].Mean, standard.Groups["MAX_MAND"][key].SD));
			key = "A-NVert.(mm)";
			// Distance of A from the line through N perpendicular to the Po–Or direction.
			MAX_MAND.Add(key, new DistanceToPlaneMeasurement(NVert, Landmarks[LandmarkName.A], standard.Groups["MAX_MAND"][key].Mean, standard.Groups["MAX_MAND"][key].SD));
			key = "Pog-NVert.(mm)";
			MAX_MAND.Add(key, new DistanceToPlaneMeasurement(NVert, Landmarks[LandmarkName.Pog], standard.Groups["MAX_MAND"][key].Mean, standard.Groups["MAX_MAND"][key].SD));

			key = "U1-SN";
			// U1-SN uses the U1→U1r direction, while U1-NA below uses U1r→U1. The direction of
			// each line is part of what each AngularMeasurement receives.
			Dentition_AP.Add(key, new AngularMeasurement(new Line(Landmarks[LandmarkName.U1], Landmarks[LandmarkName.U1r]), new Line(Landmarks[LandmarkName.S], Landmarks[LandmarkName.N]), standard.Groups["Dentition_AP"][key].Mean, standard.Groups["Dentition_AP"][key].SD));
			key = "U1-NA";
			Dentition_AP.Add(key, new AngularMeasurement(new Line(Landmarks[LandmarkName.U1r], Landmarks[LandmarkName.U1]), new Line(Landmarks[LandmarkName.N], Landmarks[LandmarkName.A]), standard.Groups["Dentition_AP"][key].Mean, standard.Groups["Dentition_AP"][key].SD));
			key = "U1-NA(mm)";
			// Length from U1 to its projection on the N–A line, which OnU1NaChanged maintains.
			Dentition_AP.Add(key, new LengthMeasurement(Landmarks[LandmarkName.U1], SupplementLandmarks["ProjectedU1"], standard.Groups["Dentition_AP"][key].Mean, standard.Groups["Dentition_AP"][key].SD));
			key = "L1-MP";
			Dentition_AP.Add(key, new AngularMeasurement(new Line(Landmarks[LandmarkName.L1], Landmarks[LandmarkName.L1r]), new Line(Landmarks[LandmarkName.Me], Landmarks[LandmarkName.Go]), standard.Groups["Dentition_AP"][key].Mean, standard.Groups["Dentition_AP"][key].SD));
			key = "L1-Apog(mm)";
			Dentition_AP.Add(key, new LengthMeasurement(Landmarks[LandmarkName.L1], SupplementLandmarks["ProjectedL1APog"], standard.Groups["Dentition_AP"][key].Mean, standard.Groups["Dentition_AP"][key].SD));
			key = "L1-NB";
			Dentition_AP.Add(key, new AngularMeasurement(new Line(Landmarks[LandmarkName.L1], Landmarks[LandmarkName.L1r]), new Line(Landmarks[LandmarkName.N], Landmarks[LandmarkName.B]), standard.Groups["Dentition_AP"][key].Mean, standard.Groups["Dentition_AP"][key].SD));
			key = "L1-NB(mm)";
			Dentition_AP.Add(key, new LengthMeasurement(Landmarks[LandmarkName.L1], SupplementLandmarks["ProjectedL1NB"], standard.Groups["Dentition_AP"][key].Mean, standard.Groups["Dentition_AP"][key].SD));
			key = "Pog-NB(mm)";
			Dentition_AP.Add(key, new LengthMeasurement(Landmarks[LandmarkName.Pog], SupplementLandmarks["ProjectedPogNB"], standard.Groups["Dentition_AP"][key].Mean, standard.Groups["Dentition_AP"][key].SD));
			key = "U1-L1";
			Dentition_AP.Add(key, new AngularMeasurement(new Line(Landmarks[LandmarkName.U1], Landmarks[LandmarkName.U1r]), new Line(Landmarks[LandmarkName.L1], Landmarks[LandmarkName.L1r]), standard.Groups["Dentition_AP"][key].Mean, standard.Groups["Dentition_AP"][key].SD));

			// Posterior and anterior lengths S–Go and N–Me and the upper length N–ANS, used only
			// inside ratios.
			pfh = new LengthMeasurement(Landmarks[LandmarkName.S], Landmarks[LandmarkName.Go], 0, 0);
			afh = new LengthMeasurement(Landmarks[LandmarkName.N], Landmarks[LandmarkName.Me], 0, 0);
			uafh = new LengthMeasurement(Landmarks[LandmarkName.N], Landmarks[LandmarkName.ANS], 0, 0);

			key = "LAFH";
			// lafh is created before the ratios so that the same object is both the denominator
			// operand of "UAFH/LAFH ratio" and the listed "LAFH" entry.
			var lafh = new LengthMeasurement(Landmarks[LandmarkName.ANS], Landmarks[LandmarkName.Me], standard.Groups["Growth_VERTICAL"][key].Mean, standard.Groups["Growth_VERTICAL"][key].SD);
			key = "PFH/AFH ratio";
			Growth_VERTICAL.Add(key, new RatioMeasurement(pfh, afh, standard.Groups["Growth_VERTICAL"][key].Mean, standard.Groups["Growth_VERTICAL"][key].SD));
			key = "UAFH/LAFH ratio";
			Growth_VERTICAL.Add(key, new RatioMeasurement(uafh, lafh, standard.Groups["Growth_VERTICAL"][key].Mean, standard.Groups["Growth_VERTICAL"][key].SD));
			key = "LAFH";
			Growth_VERTICAL.Add(key, lafh);
			key = "Y-axis";
			Growth_VERTICAL.Add(key, new AngularMeasurement(fhLine, new Line(Landmarks[LandmarkName.S], Landmarks[LandmarkName.Gn]), standard.Groups["Growth_VERTICAL"][key].Mean, standard.Groups["Growth_VERTICAL"][key].SD));
			key = "SN-MP";
			Growth_VERTICAL.Add(key, new AngularMeasurement(new Line(Landmarks[LandmarkName.N], Landmarks[LandmarkName.S]), new Line(Landmarks[LandmarkName.Gn], Landmarks[LandmarkName.Go]), standard.Groups["Growth_VERTICAL"][key].Mean, standard.Groups["Growth_VERTICAL"][key].SD));
			key = "PP-MP";
			Growth_VERTICAL.Add(key, new AngularMeasurement(new Line(Landmarks[LandmarkName.ANS], Landmarks[LandmarkName.PNS]), new Line(Landmarks[LandmarkName.Gn], Landmarks[LandmarkName.Go]), standard.Groups["Growth_VERTICAL"][key].Mean, standard.Groups["Growth_VERTICAL"][key].SD));
			key = "Upper Gonial Angle";
			Growth_VERTICAL.Add(key, new AngularMeasurement(Landmarks[LandmarkName.N], Landmarks[LandmarkName.Go], Landmarks[LandmarkName.Ar], standard.Groups["Growth_VERTICAL"][key].Mean, standard.Groups["Growth_VERTICAL"][key].SD));
			key = "Lower Gonial angle";
			Growth_VERTICAL.Add(key, new AngularMeasurement(Landmarks[LandmarkName.N], Landmarks[LandmarkName.Go], Landmarks[LandmarkName.Gn], standard.Groups["Growth_VERTICAL"][key].Mean, standard.Groups["Growth_VERTICAL"][key].SD));

			key = "sn-ss";
			// Vertical dentition distances. Most of them measure from a tooth landmark to its
			// projection on the ANS–PNS or Go–Gn line.
			Dentition_Vert.Add(key, new LengthMeasurement(Landmarks[LandmarkName.sn], Landmarks[LandmarkName.ss], standard.Groups["Dentition_Vert"][key].Mean, standard.Groups["Dentition_Vert"][key].SD));
			key = "U1-PP";
			Dentition_Vert.Add(key, new LengthMeasurement(Landmarks[LandmarkName.U1], SupplementLandmarks["ProjectedU1onPP"], standard.Groups["Dentition_Vert"][key].Mean, standard.Groups["Dentition_Vert"][key].SD));
			key = "U6-PP";
			Dentition_Vert.Add(key, new LengthMeasurement(Landmarks[LandmarkName.U6], SupplementLandmarks["ProjectedU6onPP"], standard.Groups["Dentition_Vert"][key].Mean, standard.Groups["Dentition_Vert"][key].SD));
			key = "ls-me";
			Dentition_Vert.Add(key, new LengthMeasurement(Landmarks[LandmarkName.ls], Landmarks[LandmarkName.me_], standard.Groups["Dentition_Vert"][key].Mean, standard.Groups["Dentition_Vert"][key].SD));
			key = "L1-MP";
			Dentition_Vert.Add(key, new LengthMeasurement(Landmarks[LandmarkName.L1], SupplementLandmarks["ProjectedL1onMP"], standard.Groups["Dentition_Vert"][key].Mean, standard.Groups["Dentition_Vert"][key].SD));
			key = "L6-MP";
			Dentition_Vert.Add(key, new LengthMeasurement(Landmarks[LandmarkName.L6], SupplementLandmarks["ProjectedL6onMP"], standard.Groups["Dentition_Vert"][key].Mean, standard.Groups["Dentition_Vert"][key].SD));

			key = "NLA";
			SoftTissueProfile.Add(key, new AngularMeasurement(Landmarks[LandmarkName.Col], Landmarks[LandmarkName.sn], Landmarks[LandmarkName.ul], standard.Groups["SoftTissueProfile"][key].Mean, standard.Groups["SoftTissueProfile"][key].SD));
			key = "Upper lip -Eline(mm)";
			// Signed or unsigned, the E-line distances use ELine from pog_ to Prn.
			SoftTissueProfile.Add(key, new DistanceToPlaneMeasurement(ELine, Landmarks[LandmarkName.ul], standard.Groups["SoftTissueProfile"][key].Mean, standard.Groups["SoftTissueProfile"][key].SD));
			key = "Lower lip -Eline(mm)";
			SoftTissueProfile.Add(key, new DistanceToPlaneMeasurement(ELine, Landmarks[LandmarkName.ll], standard.Groups["SoftTissueProfile"][key].Mean, standard.Groups["SoftTissueProfile"][key].SD));
			key = "sls-snVert(mm)";
			// These distances are taken to snVert, the line through sn perpendicular to the Po–Or
			// direction.
			SoftTissueProfile.Add(key, new DistanceToPlaneMeasurement(snVert, Landmarks[LandmarkName.sls], standard.Groups["SoftTissueProfile"][key].Mean, standard.Groups["SoftTissueProfile"][key].SD));
			key = "ul-snVert(mm)";
			SoftTissueProfile.Add(key, new DistanceToPlaneMeasurement(snVert, Landmarks[LandmarkName.ul], standard.Groups["SoftTissueProfile"][key].Mean, standard.Groups["SoftTissueProfile"][key].SD));
			key = "ll-snVert(mm)";
			SoftTissueProfile.Add(key, new DistanceToPlaneMeasurement(snVert, Landmarks[LandmarkName.ll], standard.Groups["SoftTissueProfile"][key].Mean, standard.Groups["SoftTissueProfile"][key].SD));
			key = "ils-snVert(mm)";
			SoftTissueProfile.Add(key, new DistanceToPlaneMeasurement(snVert, Landmarks[LandmarkName.ils], standard.Groups["SoftTissueProfile"][key].Mean, standard.Groups["SoftTissueProfile"][key].SD));
			key = "pog-snVert(mm)";
			SoftTissueProfile.Add(key, new DistanceToPlaneMeasurement(snVert, Landmarks[LandmarkName.pog_], standard.Groups["SoftTissueProfile"][key].Mean, standard.Groups["SoftTissueProfile"][key].SD));

			#region supplements evaluations

			// Each block subscribes one handler to every landmark its result depends on, then
			// calls it once. The handlers ignore sender and e, so the null arguments are harmless.
			// Go, Gn, ANS, PNS, N, A, B, L1 and U1 each carry several handlers.
			Landmarks[LandmarkName.Go].PropertyChanged += OnL1MpChanged;
			Landmarks[LandmarkName.Gn].PropertyChanged += OnL1MpChanged;
			Landmarks[LandmarkName.L1].PropertyChanged += OnL1MpChanged;
			OnL1MpChanged(null, null );

			Landmarks[LandmarkName.Go].PropertyChanged += OnL6MpChanged;
			Landmarks[LandmarkName.Gn].PropertyChanged += OnL6MpChanged;
			Landmarks[LandmarkName.L6].PropertyChanged += OnL6MpChanged;
			OnL6MpChanged(null, null);

			Landmarks[LandmarkName.ANS].PropertyChanged += OnU6PpChanged;
			Landmarks[LandmarkName.PNS].PropertyChanged += OnU6PpChanged;
			Landmarks[LandmarkName.U6].PropertyChanged += OnU6PpChanged;
			OnU6PpChanged(null, null);

			Landmarks[LandmarkName.ANS].PropertyChanged += OnU1PpChanged;
			Landmarks[LandmarkName.PNS].PropertyChanged += OnU1PpChanged;
			Landmarks[LandmarkName.U1].PropertyChanged += OnU1PpChanged;
			OnU1PpChanged(null, null);

			Landmarks[LandmarkName.N].PropertyChanged += OnNVertChanged;
			Landmarks[LandmarkName.Or].PropertyChanged += OnNVertChanged;
			Landmarks[LandmarkName.Po].PropertyChanged += OnNVertChanged;
			OnNVertChanged(null, null);

			Landmarks[LandmarkName.sn].PropertyChanged += OnsnVertChanged;
			Landmarks[LandmarkName.Or].PropertyChanged += OnsnVertChanged;
			Landmarks[LandmarkName.Po].PropertyChanged += OnsnVertChanged;
			OnsnVertChanged(null, null);

			// Created before the first call below, on the same two supplement landmark objects
			// that the call repositions.
			palatalMandibularBisect = new Line(SupplementLandmarks["PalatalMandibularIntersect"], SupplementLandmarks["PalatalMandibularBisectPt"]);
			Landmarks[LandmarkName.ANS].PropertyChanged += OnPalatalMandibularIntersectChanged;
			Landmarks[LandmarkName.PNS].PropertyChanged += OnPalatalMandibularIntersectChanged;
			Landmarks[LandmarkName.Go].PropertyChanged += OnPalatalMandibularIntersectChanged;
			Landmarks[LandmarkName.Gn].PropertyChanged += OnPalatalMandibularIntersectChanged;
			// Sets the intersection first and the bisector point last. The BS index subscription
			// below relies on that ordering.
			OnPalatalMandibularIntersectChanged(null, null);

			// Listening to the derived bisector point chains the BS index to any change of ANS,
			// PNS, Go or Gn. A and B are listened to directly.
			SupplementLandmarks["PalatalMandibularBisectPt"].PropertyChanged += OnBsIndexChanged;
			Landmarks[LandmarkName.A].PropertyChanged += OnBsIndexChanged;
			Landmarks[LandmarkName.B].PropertyChanged += OnBsIndexChanged;
			OnBsIndexChanged(null, null);

			// U1, N and A changes re-project U1 onto the N–A line, which feeds "U1-NA(mm)".
			Landmarks[LandmarkName.U1].PropertyChanged += OnU1NaChanged;
			Landmarks[LandmarkName.N].PropertyChanged += OnU1NaChanged;
			Landmarks[LandmarkName.A].PropertyChanged += OnU1NaChanged;
			OnU1NaChanged(null, null);

			// Projection of L1 on the A–Pog line, which feeds "L1-Apog(mm)".
			Landmarks[LandmarkName.L1].PropertyChanged += OnL1APogChanged;
			Landmarks[LandmarkName.A].PropertyChanged += OnL1APogChanged;
			Landmarks[LandmarkName.Pog].PropertyChanged += OnL1APogChanged;
			OnL1APogChanged(null, null);

			Landmarks[LandmarkName.L1].PropertyChanged += OnL1NBChanged;
			Landmarks[LandmarkName.N].PropertyChanged += OnL1NBChanged;
			Landmarks[LandmarkName.B].PropertyChanged += OnL1NBChanged;
			OnL1NBChanged(null, null);

			Landmarks[LandmarkName.Pog].PropertyChanged += OnPogNBChanged;
			Landmarks[LandmarkName.N].PropertyChanged += OnPogNBChanged;
			Landmarks[LandmarkName.B].PropertyChanged += OnPogNBChanged;
			OnPogNBChanged(null, null);
			#endregion
		}

		/// <summary>
		/// Only DotPerMM is forwarded, as "Scale". Every other patient property is ignored here.
		/// </summary>
		private void OnPatientChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "DotPerMM":
					NotifyPropertyChanged("Scale");
					break;
			}
		}

		/// <summary>
		/// Rotates the Po→Or vector by 90° with (x, y) → (−y, x) and adds it to sn. For example, a
		/// vector of (10, 0) places snVertExt at sn + (0, 10). The offset's length equals the Po–Or
		/// distance, and if Po equals Or, snVertExt lands on sn.
		/// </summary>
		private void OnsnVertChanged(object sender, PropertyChangedEventArgs e)
		{
			var vec = Landmarks[LandmarkName.Or].Pos - Landmarks[LandmarkName.Po].Pos;
			SupplementLandmarks["snVertExt"].Pos = Landmarks[LandmarkName.sn].Pos + new Vector(-vec.Y, vec.X);
		}

		/// <summary>
		/// Same construction as OnsnVertChanged, anchored at N to define NVert.
		/// </summary>
		private void OnNVertChanged(object sender, PropertyChangedEventArgs e)
		{
			var vec = Landmarks[LandmarkName.Or].Pos - Landmarks[LandmarkName.Po].Pos;
			SupplementLandmarks["NVertExt"].Pos = Landmarks[LandmarkName.N].Pos + new Vector(-vec.Y, vec.X);
		}

		/// <summary>
		/// Foot of the perpendicular from L6 to the Go–Gn line.
		/// </summary>
		private void OnL6MpChanged(object sender, PropertyChangedEventArgs e)
		{
			SupplementLandmarks["ProjectedL6onMP"].Pos = GetProjectPoint(Landmarks[LandmarkName.Go].Pos, Landmarks[LandmarkName.Gn].Pos, Landmarks[LandmarkName.L6].Pos);
		}

		private void OnL1MpChanged(object sender, PropertyChangedEventArgs e)
		{
			SupplementLandmarks["ProjectedL1onMP"].Pos = GetProjectPoint(Landmarks[LandmarkName.Go].Pos, Landmarks[LandmarkName.Gn].Pos, Landmarks[LandmarkName.L1].Pos);
		}

		/// <summary>
		/// Foot of the perpendicular from U6 to the ANS–PNS line.
		/// </summary>
		private void OnU6PpChanged(object sender, PropertyChangedEventArgs e)
		{
			SupplementLandmarks["ProjectedU6onPP"].Pos = GetProjectPoint(Landmarks[LandmarkName.ANS].Pos, Landmarks[LandmarkName.PNS].Pos, Landmarks[LandmarkName.U6].Pos);
		}

		private void OnU1PpChanged(object sender, PropertyChangedEventArgs e)
		{
			SupplementLandmarks["ProjectedU1onPP"].Pos = GetProjectPoint(Landmarks[LandmarkName.ANS].Pos, Landmarks[LandmarkName.PNS].Pos, Landmarks[LandmarkName.U1].Pos);
		}

		/// <summary>
		/// Foot of the perpendicular from Pog to the N–B line, which feeds "Pog-NB(mm)".
		/// </summary>
		private void OnPogNBChanged(object sender, PropertyChangedEventArgs e)
		{
			SupplementLandmarks["ProjectedPogNB"].Pos = GetProjectPoint(Landmarks[LandmarkName.N].Pos, Landmarks[LandmarkName.B].Pos, Landmarks[LandmarkName.Pog].Pos);
		}

		private void OnL1NBChanged(object sender, PropertyChangedEventArgs e)
		{
			SupplementLandmarks["ProjectedL1NB"].Pos = GetProjectPoint(Landmarks[LandmarkName.N].Pos, Landmarks[LandmarkName.B].Pos, Landmarks[LandmarkName.L1].Pos);
		}

		private void OnL1APogChanged(object sender, PropertyChangedEventArgs e)
		{
			SupplementLandmarks["ProjectedL1APog"].Pos = GetProjectPoint(Landmarks[LandmarkName.A].Pos, Landmarks[LandmarkName.Pog].Pos, Landmarks[LandmarkName.L1].Pos);
		}

		private void OnU1NaChanged(object sender, PropertyChangedEventArgs e)
		{
			SupplementLandmarks["ProjectedU1"].Pos = GetProjectPoint(Landmarks[LandmarkName.N].Pos, Landmarks[LandmarkName.A].Pos, Landmarks[LandmarkName.U1].Pos);
		}

		/// <summary>
		/// Normalises the line direction, then takes the dot product of pt − line0 with it to get
		/// the signed distance along the line. For line0 (0,0), line1 (10,0) and pt (3,4): vec is
		/// (1,0), len is 3, and the result is (3,0). Coincident line0 and line1 give a zero-length
		/// vector, so the division yields NaN coordinates.
		/// </summary>
		private Point GetProjectPoint(Point line0, Point line1, Point pt)
		{
			var vec = line1 - line0;
			vec /= vec.Length;
			var len = pt.X * vec.X + pt.Y * vec.Y - (line0.X * vec.X + line0.Y * vec.Y);
			return line0 + len * vec;
		}

		/// <summary>
		/// Projects A and B onto the palatal-mandibular bisector. This must run after
		/// OnPalatalMandibularIntersectChanged, which is why the handler is also attached to the
		/// bisector point, set last there. Coincident intersect and bisector points give a zero vector
		/// and NaN positions.
		/// </summary>
		private void OnBsIndexChanged(object sender, PropertyChangedEventArgs e)
		{
			// Unit direction of the bisector, from the intersection point toward the bisector
			// point.
			var vec = SupplementLandmarks["PalatalMandibularBisectPt"].Pos - SupplementLandmarks["PalatalMandibularIntersect"].Pos;
			vec /= vec.Length;
			// Signed offset of A along the bisector from the intersection. It is negative when A
			// lies behind the intersection point.
			var len = Landmarks[LandmarkName.A].Pos.X * vec.X + Landmarks[LandmarkName.A].Pos.Y * vec.Y - (SupplementLandmarks["PalatalMandibularIntersect"].Pos.X * vec.X + SupplementLandmarks["PalatalMandibularIntersect"].Pos.Y * vec.Y);
			SupplementLandmarks["ProjectedAOnBisect"].Pos = SupplementLandmarks["PalatalMandibularIntersect"].Pos + vec * len;
			var len2 = Landmarks[LandmarkName.B].Pos.X * vec.X + Landmarks[LandmarkName.B].Pos.Y * vec.Y - (SupplementLandmarks["PalatalMandibularIntersect"].Pos.X * vec.X + SupplementLandmarks["PalatalMandibularIntersect"].Pos.Y * vec.Y);
			SupplementLandmarks["ProjectedBOnBisect"].Pos = SupplementLandmarks["PalatalMandibularIntersect"].Pos + vec * len2;

			// Raised after both projections are stored, so listeners read a consistent pair.
			NotifyPropertyChanged("BsIndex");
		}

		/// <summary>
		/// Computes unit vectors of Go→Gn and PNS→ANS and intersects the two lines. The bisector
		/// direction is half the sum of the unit vectors. For (1,0) and (0,1), the average is
		/// (0.5,0.5), which has length about 0.707 and is not normalised. Parallel lines make the
		/// intersection infinite or NaN. Opposite unit vectors give a zero average, which puts the
		/// bisector point on the intersection.
		/// </summary>
		private void OnPalatalMandibularIntersectChanged(object sender, PropertyChangedEventArgs e)
		{
			var a = Landmarks[LandmarkName.Go].Pos;
			var b = Landmarks[LandmarkName.Gn].Pos;
			var lenMp = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

			var vecMp = new Vector((b.X - a.X) / lenMp, (b.Y - a.Y) / lenMp);

			//look at PP
			a = Landmarks[LandmarkName.PNS].Pos;
			b = Landmarks[LandmarkName.ANS].Pos;
			var lenPp = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

			var vecPp = new Vector((b.X - a.X) / lenPp, (b.Y - a.Y) / lenPp);

			// The intersection is written before the bisector point. Writing the bisector point
			// triggers OnBsIndexChanged, which must see the new intersection.
			SupplementLandmarks["PalatalMandibularIntersect"].Pos = GetIntersection(Landmarks[LandmarkName.Go].Pos, Landmarks[LandmarkName.Gn].Pos, Landmarks[LandmarkName.ANS].Pos, Landmarks[LandmarkName.PNS].Pos);

			var vecAverage = 0.5 * (vecMp + vecPp);

			// lenMp is reused here. It now holds the distance from the intersection to U1 plus 15,
			// and it sets how far out the bisector point is placed, scaled by the length of
			// vecAverage.
			lenMp = (SupplementLandmarks["PalatalMandibularIntersect"].Pos - Landmarks[LandmarkName.U1].Pos).Length + 15;
			SupplementLandmarks["PalatalMandibularBisectPt"].Pos = SupplementLandmarks["PalatalMandibularIntersect"].Pos + vecAverage * lenMp;

			NotifyPropertyChanged("PalatalBisect");
		}

		/// <summary>
		/// Returns a point reached from Go along the Po→Or direction at a distance equal to Go–U1.
		/// For example, if Po→Or is (1,0) and Go–U1 is 50, the result is Go + (50, 0). If Po equals
		/// Or, fhLen is zero and the result is NaN.
		/// </summary>
		public Point GetFhExt()
		{
			var a = Landmarks[LandmarkName.Go].Pos;
			var b = Landmarks[LandmarkName.U1].Pos;
			var len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

			a = Landmarks[LandmarkName.Po].Pos;
			b = Landmarks[LandmarkName.Or].Pos;
			var fhLen = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

			var fhVec = new Vector((b.X - a.X) / fhLen, (b.Y - a.Y) / fhLen);

			a = Landmarks[LandmarkName.Go].Pos;
			return a + fhVec * len;
		}

		/// <summary>
		/// Intersection of the infinite lines ab and cd, given as a + t0·(b − a). For a(0,0),
		/// b(2,0), c(1,−1) and d(1,1): t1 is −4, t0 is 0.5, and the result is (1,0). Parallel lines
		/// make t1 zero, and the division gives an infinite or NaN result.
		/// </summary>
		public Point GetIntersection(Point a, Point b, Point c, Point d)
		{
			//from http://de.wikipedia.org/wiki/Schnittpunkt#Schnittpunkt_zweier_Geraden
			var t1 = (a.X - b.X) * (d.Y - c.Y) + (d.X - c.X) * (b.Y - a.Y);

			// t0 is the parameter along ab, so 0 gives a and 1 gives b. Values outside 0..1 are
			// valid and land on the extension of the segment.
			var t0 = (a.X * (d.Y - c.Y) + c.X * (a.Y - d.Y) + d.X * (c.Y - a.Y)) / t1;

			return a + (b - a) * t0;
		}

		#region IBasicCephProject Members

		public PatientEntry Patient { get; }

		/// <summary>
		/// Read through Patient.SelectedData on every access, so each lookup in the handlers goes
		/// to whatever data is selected at that moment.
		/// </summary>
		public IDictionary<LandmarkName, Landmark2D> Landmarks
		{
			get { return Patient.SelectedData.Landmarks; }
		}
		/// <summary>
		/// Holds only the two bisector distances that the BS index is built from.
		/// </summary>
		private IDictionary<string, IMeasurement> SupplementMeasurements { get; }
		/// <summary>
		/// Public so callers can read the derived positions, for example the bisector or the
		/// perpendicular extension points.
		/// </summary>
		public IDictionary<string, Landmark2D> SupplementLandmarks { get; }
		private Line ELine { get; }
		private Line NVert { get; }
		private Line snVert { get; }

		public System.Drawing.Image CephImage
		{
			get { return Patient.SelectedData.CephImage; }
		}


		public string PatientName
		{
			get { return Patient.Name; }
		}

		public string PatientID
		{
			get { return Patient.PatientId; }
		}

		/// <summary>
		/// The setter writes PixelSpacing on the selected data and raises "Scale" itself. A patient
		/// DotPerMM change raises the same name through OnPatientChanged.
		/// </summary>
		public double Scale
		{
			get { return Patient.SelectedData.PixelSpacing; }
			set
			{
				Patient.SelectedData.PixelSpacing = value;
				NotifyPropertyChanged("Scale");
			}
		}

		public string Sex
		{
			get { return Patient.Sex; }
		}

		public float Age
		{
			get { return Patient.SelectedData.Age; }
		}

		/// <summary>
		/// Each group is assigned once in the constructor and keyed by the display name used for
		/// the standard lookup.
		/// </summary>
		public Dictionary<string, IMeasurement> Reference { get; private set; }
		public Dictionary<string, IMeasurement> MAX_MAND { get; private set; }
		public Dictionary<string, IMeasurement> Dentition_AP { get; private set; }
		public Dictionary<string, IMeasurement> Growth_VERTICAL { get; private set; }
		public Dictionary<string, IMeasurement> Dentition_Vert { get; private set; }
		public Dictionary<string, IMeasurement> SoftTissueProfile { get; private set; }
		/// <summary>
		/// Line from Po to Or, set in the constructor. Its direction also drives NVert, snVert and
		/// GetFhExt.
		/// </summary>
		public Line fhLine { get; private set; }

		#endregion
	}
}
