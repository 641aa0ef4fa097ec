using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Simplification;
using BrileDor.MathLib;
using System.Threading.Tasks;
namespace BrileDor.Geometry.Registration
{
	/// <summary>
	/// Apply ICP to align IMeshes
	/// </summary>
	public class RegistFunc
	{
		internal static double RatioReductionForInitReg = 0.05;
		#region data-fields
		List<RegistUnit>listRegUnit;
		/// <summary>
		/// The i-th registration unit, corresponding to the i-th IMeshLite
		/// </summary>
		/// <param name="indexer">index of RegistUnit, instead of IMeshLite</param>
		/// <returns>RegistUnit at index of id</returns>
		public RegistUnit this[int indexer] { get { return listRegUnit[indexer]; } }
		/// <summary>
		/// Indicate the number of RegistUnits it contains
		/// </summary>
		public int NumOfRegistUnit { get { if (listRegUnit != null) return listRegUnit.Count; else return 0; } }
		/// <summary>
		/// Indicate the max number of iterations to perform registration
		/// </summary>
		public int MaxNumOfIterations
		{
			get { return numMaxIteration; }
			// Values below RegistCriteria.MinRegistIteration are not clamped up to the minimum;
			// they reset the limit to RegistCriteria.MaxRegistIteration.
			set { if (value >= RegistCriteria.MinRegistIteration) numMaxIteration = value; else numMaxIteration = (int)RegistCriteria.MaxRegistIteration; }
		}
		/// <summary>
		/// Indicate whether the result of each RegistUnit is inherited by the next
		/// </summary>
		public bool ToInheritLastResult { get { return flagInheritLastResult; } set { flagInheritLastResult = value; } }
		/// <summary>
		/// Whether to extend picking range if not enough sample-points are spotted in the overlapping part
		/// </summary>
		internal bool FlagApplyExtrapolation { get { return flagExtrapolation; } set { flagExtrapolation = value; } }
		internal MathLib.Quaternion qt;
		int numMaxIteration;
		bool  flagInheritLastResult;
		bool flagExtrapolation;
		int numIterationAligned;

		[Obsolete]
		internal int NumOfAlignedIterations
		{
			get { return numIterationAligned; }
			set
			{
				numIterationAligned = value;
				foreach (RegistUnit unit in listRegUnit)
					unit.NumberOfAlignedIterations = numIterationAligned;
			}
		}
		#endregion


		#region constructors
		/// <summary>
		/// Sequentially register multiple IMesh with single target, the relative position will be inherited
		/// </summary>
		/// <param name="arrOri">All feature-models</param>
		/// <param name="tar">The target mesh</param>
		/// <param name="mat">Position of target surface</param>
		public RegistFunc(IEnumerable<IMesh> arrOri, IMesh tar, MathLib.XForm mat = null)
		{
			InitializeParameter();
			if (mat == null)
				mat = new XForm();
			// Every unit shares the same target and target position. Inheritance stays on, so each
			// result seeds the next unit.
			for (int i = 0; i < arrOri.Count(); i++)
				listRegUnit.Add(new RegistUnit(arrOri.ElementAt(i),
					tar, mat, true, true));
		}

		/// <summary>
		/// Sequentially register multiple IMesh with corresponding target.
		/// </summary>
		/// <param name="arrOri">All feature-models</param>
		/// <param name="arrTar">Target mesh of each feature-model</param>
		/// <param name="arrPosTarget">Position of each target surface</param>
		public RegistFunc(IEnumerable<IMesh> arrOri,
			IEnumerable<IMesh> arrTar, IList<MathLib.XForm> arrPosTarget = null)
		{
			// Counts are checked before any unit is built. A shorter arrPosTarget is rejected, but
			// a null one means every target stays in place.
			if (arrOri.Count() != arrTar.Count() ||
				(arrPosTarget != null && arrOri.Count() != arrPosTarget.Count))
				throw new ArgumentException("Mismatched number of IMesh or XForm");

			InitializeParameter();
			// Each ori mesh has its own target here, so by default one unit's result is not
			// chained into the next.
			ToInheritLastResult = false;
			if (arrPosTarget == null)
				arrPosTarget = new List<MathLib.XForm>();
			for (int i = 0; i < arrOri.Count(); i++)
			{
				IMesh tar = arrTar.ElementAt(i);
				
				// Identity positions are skipped, so the target is only rebuilt when it actually
				// has to be moved. The transformed copy is what gets registered, so the RegistUnit
				// gets a null matrix.
				if (i < arrPosTarget.Count && !arrPosTarget[i].Equals(new XForm()))
				{
					XForm matTarget = arrPosTarget[i];
					IMesh newTarWithPosAppend = MeshFactory.MakeMesh(tar.ExtendBox, 0.0f);
					for (uint k = 0; k < tar.NumOfTriangles; k++)
						newTarWithPosAppend.AddTriangle(
							matTarget * tar[k, 0],
							matTarget * tar[k, 1],
							matTarget * tar[k, 2]);
					newTarWithPosAppend.Close();
					tar = newTarWithPosAppend;
				}
				listRegUnit.Add(new RegistUnit(arrOri.ElementAt(i),
					tar, null, true, true));
			}
		}
		#endregion

		#region static
		internal static XForm InitialRegister_MultiCenterToCenter
			(IList<HVector> ptsOrg, IList<HVector> ptsDest, IList<XForm> matsDest = null)
		{
			List<HVector> ptsActualDest = new List<HVector>(ptsDest);
			// Target positions are applied only when there is exactly one per center. Otherwise
			// the raw centers are used.
			if (matsDest != null && ptsDest.Count == matsDest.Count)
			{
				ptsActualDest = new List<HVector>();
				for (int i = 0; i < ptsDest.Count; i++)
				{
					ptsActualDest.Add(matsDest[i] * ptsDest[i]);
				}
			}
			return new MathLib.Quaternion().PointRegister(ptsOrg, ptsActualDest);
		}

		/// <summary>
		/// Using Multi IMeshes-Center to IMeshes-Center to do initial registration
		/// </summary>
		/// <param name="arrOri">Meshes to be moved</param>
		/// <param name="arrTar">Target meshes</param>
		/// <param name="arrPosTarget">Position of each target mesh</param>
		/// <returns>Initial and refined matrices with their indicators</returns>
		public static IDictionary<XForm, double> InitialRegistration(
			IList<IMesh> arrOri, IList<IMesh> arrTar,
			IList<XForm> arrPosTarget = null)
		{
			Dictionary<XForm, double> newKvp = new Dictionary<XForm, double>();

			// The rough fit uses only box centers: one point per mesh pair, with target centers
			// moved by arrPosTarget when its count matches.
			XForm matInit = InitialRegister_MultiCenterToCenter(
				arrOri.Select(mod => mod.ExtendBox.Center).ToList(),
				arrTar.Select(mod => mod.ExtendBox.Center).ToList(),
				arrPosTarget);

			IMesh oriMerged = CombineMeshes(arrOri);
			// Both merged meshes are reduced by RatioReductionForInitReg (0.05) before ICP, which
			// keeps the coarse pass cheap.
			oriMerged = EdgeContraction.MeshReduction(oriMerged, RatioReductionForInitReg, 0.001);

			RegistUnit oriTester;
			XForm matFineReg;

			IMesh tarCombined = CombineMeshes(arrTar, arrPosTarget);
			tarCombined = EdgeContraction.MeshReduction(tarCombined, RatioReductionForInitReg, 0.001);
			oriTester = new RegistUnit(oriMerged, tarCombined, matInit, true, true);

			// The dictionary is keyed by matrix. The first entry scores the center-based guess and
			// the second scores the ICP refinement, so callers can pick the better one.
			newKvp.Add(matInit, oriTester.GetIndicatorWithGivenMatrix(matInit, true));
			matFineReg = oriTester.IterativeClosestPt(-1, -1, false);
			newKvp.Add(matFineReg, oriTester.IndicatorMeanSquareError());

			return newKvp;
		}

		static IMesh CombineMeshes(IList<IMesh> objsToCombine, IList<XForm> matsToCombine=null)
		{
			// The merged mesh is sized from the first mesh's box, so the list must not be empty.
			IMesh merged = MeshFactory.MakeMesh(objsToCombine[0].ExtendBox, 0.0f);
			for (int i = 0; i < objsToCombine.Count; i++)
			{
				IMesh obj = objsToCombine[i];
				XForm matObjPosition = new XForm();
				// Meshes without a matching matrix are added untransformed.
				if (matsToCombine != null && i < matsToCombine.Count)
					matObjPosition = matsToCombine[i];
				for (uint j = 0; j < obj.NumOfTriangles; j++)
					merged.AddTriangle(
						matObjPosition * obj[j, 0],
						matObjPosition * obj[j, 1],
						matObjPosition * obj[j, 2]);
			}
			merged.Close();
			return merged;
		}

		static IMesh MergeMeshes(IList<IMesh> meshesToMerge)
		{
			return null;
		}
		#endregion


		void InitializeParameter()
		{
			listRegUnit = new List<RegistUnit>();
			qt = new Quaternion();
			numMaxIteration = (int)RegistCriteria.MaxRegistIteration;
			flagExtrapolation = false;
			flagInheritLastResult = true;
		}

		/// <summary>
		/// Carry out registration (again)
		/// </summary>
		/// <returns>Set of XForm representing the registration matrix</returns>
		public IEnumerable<XForm> Register_sync(int indStart = 0, double precisionGiven = -1)
		{
			// An out-of-range start index falls back to 0 instead of throwing.
			if (indStart < 0 || indStart >= listRegUnit.Count)
				indStart = 0;
			XForm finalRT = new XForm();
			XForm[] arrmatRT = new XForm[listRegUnit.Count];
			for (int i = 0; i < listRegUnit.Count; i++)
			{
				// Visits units cyclically from indStart. With 4 units and indStart 2 the order is
				// 2, 3, 0, 1, and results are still stored at each unit's own index.
				int indUnit = (indStart + i) % listRegUnit.Count;
				RegistUnit regUnit = listRegUnit[indUnit];
				// The first visited unit keeps its own matrix. Each later unit starts from the
				// matrix its predecessor in the visiting order produced.
				if (ToInheritLastResult && i != 0)
					regUnit.SetMatrix(finalRT);
				arrmatRT[indUnit] = regUnit.IterativeClosestPt(
					precisionGiven, MaxNumOfIterations, FlagApplyExtrapolation);
				finalRT = arrmatRT[indUnit];
			}
			return arrmatRT.AsEnumerable();
		}

		private Task[] ScheduleRegistUnit(double precisionGiven = -1)
		{
			// Units with more ori points start first, so the longest jobs begin early. Results are
			// read from the units rather than from task order, so this ordering does not change
			// what Register returns.
			return listRegUnit.OrderByDescending(unit => unit.VerSetOri.NumOfPoints).Select(unit =>
					 unit.IterativeClosestPt_async(precisionGiven,
					 flagClearUpData: false)).ToArray();
		}

		/// <summary>
		/// Register meshes in Multi-thread
		/// </summary>
		/// <param name="precisionGiven">Tolerance to end iteration</param>
		/// <returns>Registration matrix to restore registered meshes</returns>
		public IEnumerable<XForm> Register(double precisionGiven = -1)
		{
			// Blocks until every unit's task finishes, so each RegistRTMatrix read below is final.
			Task.WaitAll(ScheduleRegistUnit(precisionGiven));
			return listRegUnit.Select(unit => unit.RegistRTMatrix);
		}
	}
}
