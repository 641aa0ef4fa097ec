/*
 * Aligns an original mesh to a target mesh by iterative closest point registration and keeps the
 * running rigid transformation. The constructor first cuts the target down to the triangles near
 * the transformed source centre. It then builds a surface distance model over that region. Through
 * the matrix setter it pairs every source vertex with its closest target point, and from then on
 * each assignment of RegistRTMatrix triggers a new pairing. IterativeClosestPt repeats a cycle:
 * fit a step from the current pairs, premultiply it onto the matrix, record the mean squared pair
 * distance and the matrix, and optionally try an extrapolated step. At the end it reinstates the
 * matrix with the lowest recorded error, while the outlier threshold, convergence tests and report
 * all read the same pair array and history lists.
 */
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using System;
using System.Threading.Tasks;
using System.Threading;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.DataAccess;

namespace BrileDor.Geometry.Registration
{
    /// <summary>
    /// 最簡易的登錄單元：兩曲面模型的頂點對最近搜索
    /// </summary>
    public class RegistUnit
    {
        #region 資料成員、屬性
        /// <summary>
        /// Source mesh whose vertices are transformed by RegistRTMatrix and then matched against
        /// the target region; it is never transformed in place.
        /// </summary>
        internal readonly IMesh VerSetOri;  // 原資料：從此搜尋距離最近者

        /// <summary>
        /// Kept so the region of interest can be cut from it and so the report and Equals can refer
        /// to the full target.
        /// </summary>
        IMesh VerSetTarWhole;               // 完整目標資料：先尋找 ROI，再用 ROI 尋找距離最近者

        /// <summary>
        /// Either the triangles inside the sphere around the source centre or, when that sphere
        /// holds no triangle, the whole target.
        /// </summary>
        IMesh VerSetTar;                    // ROI 資料：從此搜尋距離最近者

        /// <summary>
        /// Built once from VerSetTar in the constructor, so later matrix changes reuse the same
        /// region and search structure.
        /// </summary>
        Mesh2PointDistance DistMeasureTar;  // 到 VerSetTar 的距離度量模型

        XForm matRegistUnit;    // 暫時用來登錄的 antiRT 矩陣
        /// <summary>
        /// Every assignment goes through the private setter, so changing the matrix is also a full
        /// re-pairing pass over all source vertices.
        /// </summary>
        public XForm RegistRTMatrix     // 登錄的 rigid-transformation 矩陣
        {
            get { return matRegistUnit; }   // 結果矩陣
            private set
            {
                matRegistUnit = value;
                // Pairs are rebuilt right after the field is written, because the pairing methods
                // read RegistRTMatrix to place each source vertex.
                funcClosestPair();  // 矩陣設定同時，更新對點變數
            }
        }

        /// <summary>
        /// Scale against which the average pair distance is compared when choosing how many
        /// standard deviations the outlier threshold allows.
        /// </summary>
        double avgQualityGauss; // 大約採樣間格
        internal double RegisterQualityGaussian
        {
            get { return avgQualityGauss; }
            // Zero and negative values are ignored, so for example assigning -1 leaves the
            // previous scale in place.
            set { if (value > 0) avgQualityGauss = value; } // 負數則無作用
        }

        bool bExcludeOutlier;   // 是否在執行 point-to-plane, 及 mse 時，使用 大於某距離就不採用 方式 排除 outliers
        /// <summary>
        /// 對點距離大於此門檻者視為 outlier 而忽略。
        /// </summary>
        internal double PairDistThreshGauss
        {
            // Worked example: with scale 0.1, average 0.2 and standard deviation 0.05, the average
            // is not below 0.1 but is below 0.3, so the threshold is 0.2 + 2 * 0.05 = 0.3; the
            // farther the average sits from the scale, the fewer deviations are added.
            get
            {
                // avgQualityGauss 為大約取點間格，有時候初始矩陣 distCenter 分布「還是」比 高斯量測 QualityGauss 大。
                if (PairDistAvgWhole < RegisterQualityGaussian)     
                    return PairDistAvgWhole + 3 * PairDistSDWhole;     // 把分布拉得較寬，比較不會排除，因為可能是 bad alignment，所以給機會 alignment 更精確
                else if (PairDistAvgWhole < 3 * RegisterQualityGaussian)
                    return PairDistAvgWhole + 2 * PairDistSDWhole;
                else if (PairDistAvgWhole < 6 * RegisterQualityGaussian)
                    return PairDistAvgWhole + PairDistSDWhole;
                else
                    // 距離過遠，不宜採用固定倍標準差處理
                    return PairDistAvgWhole + .5 * PairDistSDWhole;
            }
        }
        /// <summary>
        /// 是否在執行 point-to-plane, 及 mse 時，使用 大於某距離就不採用 方式 排除 outliers
        /// </summary>
        public bool FlagExcludeOutlier
        {
            get { return bExcludeOutlier; }
            set { bExcludeOutlier = value; }
        }


        #region 可代表此組登錄的精確度
        /// <summary>
        /// Mean of all pair distances, outliers included; MaxValue when no pairs exist yet, which
        /// also pushes the outlier threshold to its largest branch.
        /// </summary>
        public double PairDistAvgWhole
        {
            get
            {
                if (VertexBuffDistWithOutlier == null) return double.MaxValue;
                return VertexBuffDistWithOutlier.Average();
            }
        }
        /// <summary>
        /// The value returned is the standard deviation (square root of the mean squared
        /// deviation); the threshold code adds multiples of it.
        /// </summary>
        public double PairDistSDWhole
        {
            // Population standard deviation of all pair distances. Example: distances 1 and 3 give
            // mean 2, summed squares 2, divided by 2 gives 1, square root 1.
            get
            {
                // No pairs means no spread can be measured, so MaxValue is returned just like the
                // average.
                if (VertexBuffDistWithOutlier == null) return double.MaxValue;

                double[] arrayAsBuffer = VertexBuffDistWithOutlier;
                double avg = PairDistAvgWhole;
                double val = 0.0;
                foreach (double element in arrayAsBuffer)
                {
                    val += (element - avg) * (element - avg);
                }
                return Math.Sqrt(val / VertexBuffDistWithOutlier.Count());
            }
        }
        #endregion

        /// <summary>
        /// 緩衝區，需要快速取得時刻
        /// </summary>
        internal HVector[][] VertexBuff
        {
            // Outer array is rebuilt on each read, but its elements are the same two-point arrays
            // held by the VerPair entries.
            get
            {
                // Null before any pairing exists, which RegistIndicators uses to report NaN.
                if (VerSetPair == null) return null;

                if (FlagExcludeOutlier)
                {
                    // The threshold is computed once from all distances including outliers, so
                    // removing pairs here does not shift it.
                    double distThresh = PairDistThreshGauss;
                    return (from vp in VerSetPair
                            where vp.dist <= distThresh
                            select vp.pair).ToList().Select(v => { return v; }).ToArray();
                }
                else
                    return (from v in VerSetPair select v.pair).ToArray();
            }
        }

        /// <summary>
        /// 各對點間的距離（包含 outlier）
        /// </summary>
        double[] VertexBuffDistWithOutlier
        {
            // Recomputed from VerSetPair on each read, so the average and deviation always reflect
            // the latest pairing.
            get
            {
                if (VerSetPair == null) return null;
                return (from v in VerSetPair select v.dist).ToArray();
            }
        }

        /// <summary>
        /// 最接近的「原始點（已轉換）」及「目標上的最近點」及「兩者間的歐氏距離」
        /// </summary>
        internal struct VerPair
        {
            /// <summary>
            /// Index 0 is the transformed source vertex and index 1 its closest point on the
            /// target.
            /// </summary>
            public HVector[] pair;  // pair 內的 W 永為 1，此 last row 永不作用！
            public double dist;

            /// <summary>
            /// Both points are rebuilt with W set to 1, so any weight carried by the inputs is
            /// dropped before the distance is taken.
            /// </summary>
            public VerPair(HVector v1, HVector v2)
            {
                pair = new HVector[2];
                pair[0] = new HVector(v1.X, v1.Y, v1.Z, 1);
                pair[1] = new HVector(v2.X, v2.Y, v2.Z, 1);
                dist = (pair[0] - pair[1]).Length;
            }
        }
        /// <summary>
        /// One entry per source vertex, at the same index as the vertex in VerSetOri; replaced
        /// whole by each pairing pass.
        /// </summary>
        VerPair[] VerSetPair;   // 最接近的頂點對

        /// <summary>
        /// Null until IterativeClosestPt runs; entry i holds the error after the i-th recorded step
        /// and matches listMatrixRT[i].
        /// </summary>
        List<double> listValIndicator;       // 收斂過程誤差值暫存區；留待後續提供給使用者檢查收斂記錄
        /// <summary>
        /// Holds the full accumulated matrix after each recorded step, not the step itself.
        /// </summary>
        List<XForm> listMatrixRT;           // 過程矩陣的暫存區
        /// <summary>
        /// Sliding window of (rotation quaternion as vector, translation, error) per recorded step,
        /// capped at NumberOfAlignedIterations entries.
        /// </summary>
        Queue<Tuple<HVector, HVector, double>> rcrdRotTransObjFunc;     // 非線性收斂加速之依據

        internal delegate void FuncClosestPair();       // 底層運作方式各異
        /// <summary>
        /// Chosen by the constructors; every matrix assignment calls it to rebuild VerSetPair.
        /// </summary>
        FuncClosestPair funcClosestPair;
        internal delegate bool ObjFuncStableCheck(double precisionGiven);
        /// <summary>
        /// Set to IfObjFuncIncreaseTooMuch by the constructor.
        /// </summary>
        internal ObjFuncStableCheck checkObjecFunc;

        #region 3D printer generation
        /// <summary>
        /// Also the window size for the extrapolation record, so extrapolation starts only after
        /// this many steps.
        /// </summary>
        int numIterAligned;
        /// <summary>
        /// 判斷 alignment 穩定度時應進行方向檢查的回合數
        /// </summary>
        internal int NumberOfAlignedIterations
        {
            get { return numIterAligned; }
            set
            {
                // Values below the criteria minimum are raised to it, so the window never becomes
                // shorter than that.
                if (value < RegistCriteria.NumIterationGoodAlignment)
                    numIterAligned = RegistCriteria.NumIterationGoodAlignment;
                else 
                    numIterAligned = value;
            }
        }
        
        /// <summary>
        /// ROI 球半徑相對於原資料外框對角長之比例
        /// </summary>
        double ratioRadiusROI = .7;
        

        /// <summary>
        /// Static, so each new RegistUnit replaces the solver object used by every instance.
        /// </summary>
        static Quaternion registQuaternion; // 四位元數大點登錄

        /// <summary>
        /// 已記錄的迭代次數
        /// </summary>
        public int NumOfIteration
        {
            // Counts recorded errors, including the initial entry that IterativeClosestPt adds
            // before its first real step.
            get
            {
                if (listValIndicator == null) return 0;
                return listValIndicator.Count;
            }
        }

        /// <summary>
        /// 逐次登錄的 distance 數值集。這裡刻意不提供如何代表登錄好壞的 MSE 數值，畢竟誤差更新之後
        /// 就無法繼續求得好壞，所以任何針對這些數值進行的判斷，都必須在外面做好。
        /// </summary>
        public IEnumerable<double> RegistIndicators
        {
            get
            {
                // Before any run, a single value is returned: NaN if no pairs exist, otherwise the
                // error of the current matrix.
                if (listValIndicator == null) return new List<double>() { VertexBuff == null ? double.NaN : IndicatorMeanSquareError() };
                return listValIndicator.AsEnumerable();
            }
        }

        /// <summary>
        /// 逐次登錄的矩陣集
        /// </summary>
        internal IEnumerable<XForm> RegistRTMatrices
        {
            get
            {
                // Without a history, the current matrix stands in as the only entry.
                if (listMatrixRT == null) return new List<XForm> { this.RegistRTMatrix };
                return listMatrixRT;
            }
        }
        #endregion

        #endregion


        public RegistUnit(IMesh ori, IMesh tar, XForm mat = null, bool bParamExOutlier = true, bool bPairPtToPln = true)
        {
            // Both meshes are needed because the ROI, the distance model and the pairs are built
            // right below.
            if (ori == null || tar == null) throw new ArgumentNullException("RegistUnit: ori or tar is null");

            numIterAligned = RegistCriteria.NumIterationGoodAlignment;
            // The flag is assigned before the matrix so that every field the setter's pairing
            // might read is already in place.
            FlagExcludeOutlier = bParamExOutlier;   // 先行賦值，因為 RegistRTMatrix = mat; 將使用此 flag

            // A missing initial matrix becomes the default XForm, used both to place the ROI and
            // for the first pairing.
            if (mat == null) mat = new XForm();     // 一開始給初值矩陣，避免 GetRegistMatQuaternion 一開始用到 null 而出錯

            VerSetOri = ori;
            VerSetTarWhole = tar;

            // The ROI is centred on where the source box centre lands under the initial matrix, so
            // a poor initial matrix can select the wrong region.
            VerSetTar = GetTargetMeshInROI(mat * ori.ExtendBox.Center);     // 目標 ROI

            // 對點１、使用 mesh 模型建立快速搜索車 Mesh2PointDistance
            DistMeasureTar = new Mesh2PointDistance(VerSetTar);

            // Starts from the criteria default; RegisterQualityGaussian can later replace it with
            // any positive value.
            avgQualityGauss = RegistCriteria.QualityGauss;

            // Point-to-surface pairing uses the distance model; the other option compares against
            // target vertices only.
            if (bPairPtToPln)
                funcClosestPair = GetClosestVerSetPair;     // 尋找對點：使用最近平面距離方式
            else
                funcClosestPair = GetClosestVerSetPair_PtToPt;

            checkObjecFunc = IfObjFuncIncreaseTooMuch;  // 後續 overload constructor 會使用到這行

            // Must come after DistMeasureTar and funcClosestPair are set, since the setter
            // immediately runs the pairing through them.
            RegistRTMatrix = mat;   // 這一步驟將呼叫 GetClosestVerSetPair

            #region 使用 quaternion 方式進行點登錄
            // Created after the first pairing; it is first needed when GetRegistMatQuaternion
            // runs.
            registQuaternion = new Quaternion();
            #endregion
        }
        /// <summary>
        /// Runs the full constructor first, so the initial pairing is synchronous; only later
        /// matrix assignments use the asynchronous pairing.
        /// </summary>
        internal RegistUnit(IMesh ori, IMesh tar, bool bAsynchronous, XForm mat = null, bool bParamExOutlier = true, bool bPairPtToPln = true)
            : this(ori, tar, mat, bParamExOutlier, bPairPtToPln)
        {
            if (bAsynchronous)
                // 尋找對點：使用非同步的最近平面方式
                funcClosestPair = GetClosestVerSetPair_async;
        }

        /// <summary>
        /// Example: a source box with dimensions 30, 40 and 0 has a diagonal length of 50, so the
        /// sphere radius is 0.7 * 50 = 35.
        /// </summary>
        IMesh GetTargetMeshInROI(HVector center)
        {
            IMesh target = GetMeshInSphere(VerSetTarWhole, center, ratioRadiusROI * VerSetOri.ExtendBox.Dimension.Length);

            // An empty region would leave nothing to pair with, so the whole target is used
            // instead.
            if (target.NumOfTriangles == 0)
                target = VerSetTarWhole;

            return target;
        }
        /// <summary>
        /// 建立原資料頂點在基準資料上之最近點 (Complete mesh model as base)！
        /// 更新時間： 2017/12/15
        /// </summary>
        async void GetClosestVerSetPair_async()
        {
            // The pair array is allocated before any segment runs, because every segment writes
            // its own index range into it.
            VerSetPair = new VerPair[this.VerSetOri.NumOfPoints];

            // CollectAllTasks already waits for every segment, so the loop below only drains tasks
            // that have finished.
            IDictionary<Task, string> taskAndMsgRegist = CollectAllTasks();
            while (taskAndMsgRegist.Count > 0)
            {
                Task t = await Task.WhenAny(taskAndMsgRegist.Keys.ToArray());

                taskAndMsgRegist.Remove(t);
            }
        }
        IDictionary<Task, string> CollectAllTasks()
        {
            int numThread = 2;  // 開工數量
            // Example: 101 source vertices over 2 segments give 50 with a remainder, so segSize
            // becomes 51, covering 0 to 50 and 51 to 100.
            uint segSize = (uint)(VerSetOri.NumOfPoints / numThread);

            if (VerSetOri.NumOfPoints % numThread > 0)
                segSize++;      // 有餘數時加大分段，避免遺漏最後的頂點

            Dictionary<Task, string> taskAndMsg = new Dictionary<Task, string>();
            for (uint indThread = 0; indThread < numThread; indThread++)
            {
                // Segments start at multiples of segSize and do not overlap, so no two tasks write
                // the same pair index.
                Task<string> task = GetClosestSurfacePtInRange(indThread * segSize, segSize);
                // The task is stored without waiting on it, so the segments run in parallel.
                taskAndMsg.Add(task, string.Empty);
            }
            // Every segment is waited for before the pairs are read; the segments do not resume on
            // the caller's context, so the wait cannot hang a UI thread.
            foreach (Task<string> task in taskAndMsg.Keys.ToList())
                taskAndMsg[task] = task.Result;
            // Each value holds the range and thread report returned by its segment.
            return taskAndMsg;
        }
        /// <summary>
        /// 建立原資料頂點在基準資料上之最近點 (Complete mesh model as base)！
        /// 更新時間： 2017/12/15
        /// </summary>
        async Task<string> GetClosestSurfacePtInRange(uint indStart, uint numToProcess)
        {
            string msg = "";
            await Task.Run(() =>
            {
                // 實際進行對點檢測
                uint maxtarget = (indStart + numToProcess < VerSetOri.NumOfPoints) ? (indStart + numToProcess) : (uint)VerSetOri.NumOfPoints;
                // The end is clipped to the vertex count, so in the 101-vertex example the second
                // segment stops at 101 instead of 102.
                for (uint i = indStart; i < maxtarget; i++)
                {
                    // The matrix is read once per vertex, so a segment assumes RegistRTMatrix does
                    // not change while it runs.
                    HVector point2MeasuteToTar = RegistRTMatrix * VerSetOri[i];
                    HVector ptCloesetInTar = DistMeasureTar.GetClosestSurfacePt(point2MeasuteToTar);

                    VerSetPair[i] = new VerPair(point2MeasuteToTar, ptCloesetInTar);
                }

                // 回報此執行緒執行狀態
                msg = string.Format("From {0, 8} to {1, 8} on thread {2}", indStart, maxtarget, Thread.CurrentThread.ManagedThreadId);
            }
            ).ConfigureAwait(false);
            return msg;
        }
        /// <summary>
        /// Pairs a single vertex on a worker task and reports its index with the thread that
        /// finished the continuation.
        /// </summary>
        async Task<string> GetClosestSurfacePtFrom(uint indVer)
        {
            await Task.Run(() =>
            {
                // 實際進行對點檢測
                HVector point2MeasuteToTar = RegistRTMatrix * VerSetOri[indVer];
                HVector ptCloesetInTar = DistMeasureTar.GetClosestSurfacePt(point2MeasuteToTar);

                VerSetPair[indVer] = new VerPair(point2MeasuteToTar, ptCloesetInTar);
            }
            );
            return string.Format("Index {0,8} on thread {1}", indVer, Thread.CurrentThread.ManagedThreadId);
        }
        /// <summary>
        /// 建立原資料頂點在基準資料上之最近點 (Complete mesh model as base)！
        /// <para>更新時間： 2013/09/10</para>
        /// </summary>
        internal void GetClosestVerSetPair()
        {
            // Fresh array each pass, so pairs from an earlier matrix never survive into the new
            // pairing.
            VerSetPair = new VerPair[VerSetOri.NumOfPoints];

            for (uint i = 0; i < VerSetOri.NumOfPoints; i++)
            {
                // Closest point is searched on the ROI surface, not among target vertices only.
                HVector temp = DistMeasureTar.GetClosestSurfacePt(RegistRTMatrix * VerSetOri[i]);
            
                // The transformed vertex is computed a second time here with the same matrix, so
                // it equals the point used for the search.
                VerSetPair[(int)i] = new VerPair(RegistRTMatrix * VerSetOri[i], temp);   // 當前的轉換方向為目標投影至原始
            }
        }
        /// <summary>
        /// 建立原資料頂點在基準資料上之最近點 (Complete mesh model as base)！
        /// <para>使用點到點對點時</para> 
        /// <para>更新時間： 2013/09/10</para>
        /// </summary>
        internal void GetClosestVerSetPair_PtToPt()
        {
            // Brute force over every ROI vertex for each source vertex, so the cost grows with the
            // product of both vertex counts.
            VerSetPair = new VerPair[VerSetOri.NumOfPoints];

            for (uint i = 0; i < VerSetOri.NumOfPoints; i++)
            {
                double miniDist = double.MaxValue;
                uint indVerInTar = 0;

                // Strict less-than keeps the first target vertex found at the smallest distance
                // when several tie.
                for (uint j = 0; j < VerSetTar.NumOfPoints; j++)
                {
                    double distMeasure = (RegistRTMatrix * VerSetOri[i] - VerSetTar[j]).Length;
                    if (distMeasure < miniDist)
                    {
                        miniDist = distMeasure;
                        indVerInTar = j;
                    }
                }
                VerSetPair[i] = new VerPair(RegistRTMatrix * VerSetOri[i], VerSetTar[indVerInTar]);
            }
        }
        /// <summary>
        /// 更新登錄矩陣，並傳回平均誤差 (方便呼叫端不用再呼叫 IndicatorMeanSquareError)
        /// </summary>
        double UpdateRTMatrix(XForm matRTNew)
        {
            // The step is premultiplied, so it acts on points already carried by the current
            // matrix; the setter then re-pairs before the error is measured.
            RegistRTMatrix = matRTNew * RegistRTMatrix;
            return IndicatorMeanSquareError();
        }
        /// <summary>
        /// 於 function 內會自動進行分群減除 outlier
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<double> GetPairVertexDist()
        {
            // Without exclusion every distance counts, including pairs far from the target.
            if (!FlagExcludeOutlier)
                return from vp in VerSetPair select vp.dist;

            // 以下為到達此處，FlagExcludeOutlier 一定有設定為 true
            double distThresh = PairDistThreshGauss;
            List<double> val = (from vp in VerSetPair select vp.dist).ToList();
            // Pairs with a distance equal to the threshold are kept; only strictly larger ones are
            // dropped.
            val.RemoveAll(d => d > distThresh);
            return val;
        }
        public double IndicatorMeanSquareError()
        {
            // Mean of squared pair distances. Example: distances 1 and 2 give (1 + 4) / 2 = 2.5;
            // an empty sequence makes Average throw.
            return GetPairVertexDist().Select(d => d * d).Average(); ;
        }
        /// <summary>
        /// 利用 Quaternion 演算法，求得部分面對點迴歸求得轉換矩陣，此方式為 IterativeClosestPt 中所使用
        /// </summary>
        /// <returns></returns>
        internal XForm GetRegistMatQuaternion()
        {
            // 將 Vertex Buffer 內的點對區分成原始點與目標點兩群，並使用 Quaternion 方式進行點群登錄
            var vertexBuff = VertexBuff;
            // Source points are the transformed vertices and destinations their matched target
            // points, after any outlier filtering by VertexBuff.
            return registQuaternion.PointRegister(vertexBuff.Select<HVector[], HVector>(v => v[0]).ToList(), vertexBuff.Select<HVector[], HVector>(v => v[1]).ToList());
        }
        /// <summary>
        /// Construct the key factor of Iterative Closest Point (ICP) algorithm.
        /// <para>Do point-pair registration: transfer points (this.VerSetSour) by 'matRT', 
        /// and find nearest inital points 'VerSetInit' of points 'VerSetSour' in ICP algorithm.</para>
        /// </summary>
        /// <param name="precisionUserDef">
        /// User-assigned precision. If the registration is later than the given precision, stop iterative process, 
        /// and finish the registration.
        /// <para>If precision is given by user, it will only be applied when [numerical stable] or [possible optimize progress stop].</para>
        /// </param>
        /// <param name="numIterationMaxUserDef">User-assigned max-iter process number.</param>
        /// <param name="flagAccelertion">
        /// If 'flagAccelertion' is enabled, try to accelerate by applying a transformation formula, 
        /// and the number of iterations.
        /// </param>
        public XForm IterativeClosestPt(double precisionUserDef = -1, int numIterationMaxUserDef = -1, bool flagAccelertion = false)
        {
            #region 過去資料初始化
            // All histories are reset, so each call starts from the current matrix with an empty
            // record.
            rcrdRotTransObjFunc = new Queue<Tuple<HVector, HVector, double>>();
            listValIndicator = new List<double>();      // for store objective function values.
            listMatrixRT = new List<XForm>();    // for store transformation matrices.

            // A default-matrix step re-pairs at the current matrix and records its error as entry
            // 0, so the starting state can still be chosen as best.
            AddNewIterationResult(new XForm());
            #endregion

            // A negative maximum means the criteria default is used.
            if (numIterationMaxUserDef < 0)
                numIterationMaxUserDef = (int)RegistCriteria.MaxRegistIteration;

            XForm matUpdatedQuaternion;
            do      // 型 do {……;} while(條件);
            {
                // The step is fitted from pairs built for the matrix recorded last.
                matUpdatedQuaternion = GetRegistMatQuaternion();
                AddNewIterationResult(matUpdatedQuaternion);

                #region 以外插方式加速收斂
                // When extrapolation is on, a round can record a second step after the quaternion
                // one.
                if (flagAccelertion)
                    PerformExtrapolation(matUpdatedQuaternion);
                #endregion
            }
            // The loop continues while fewer than the maximum indicators are recorded and the last
            // step is not the identity, and the error has not grown too much and the
            // residual step is still large. Extrapolation can add two results in one round, so the
            // count may pass the maximum by one.
            while (listValIndicator.Count < numIterationMaxUserDef && // 未到達最大容許迭代次數 and
                   (!matUpdatedQuaternion.Equals(new XForm()) &&    // 且 更新矩陣不為單位矩陣 and
                    (!IfObjFuncIncreaseTooMuch(precisionUserDef) &&         // 且 非「導致誤差變大的收斂」且
                    !IfLittleResidualMovement(matUpdatedQuaternion, VerSetOri.ExtendBox.Center)))    // 殘留變動量 未達到 precision 要求
                  );        // 若測試條件中途轉為 false，則跳出 do while 迴圈

            // The final matrix is the lowest-error entry of the whole history, which may be
            // earlier than the last step; assigning it also re-pairs for that matrix.
            RegistRTMatrix = GetBestRegistrationMatrix();

            return RegistRTMatrix;
        }
        /// <summary>
        /// Asynchronous IterativeClosestPt.
        /// </summary>
        internal async Task<XForm> IterativeClosestPt_async(double precisionUserDef = -1, int numIterationMaxUserDef = -1, bool flagAccelertion = false, bool flagClearUpData = false)
        {
            // The whole iteration runs on a worker task, and the matrix is read only after that
            // task finishes.
            await Task.Run(() =>
            {
                IterativeClosestPt(precisionUserDef, numIterationMaxUserDef, flagAccelertion);
                if (flagClearUpData)
                {
                    // Frees the pairs and the iteration history once the matrix is found.
                    VerSetPair = null;
                    // With the history cleared, NumOfIteration reports 0 and
                    // GetBestRegistrationMatrix falls back to the current matrix.
                    listValIndicator = null;
                    listMatrixRT = null;
                    rcrdRotTransObjFunc = null;
                }
            }
            );

            return RegistRTMatrix;
        }
        /// <summary>
        /// 單次 ICP 運作結果記錄、更新矩陣、判斷是否做加速度
        /// </summary>
        /// <param name="matUpdated"></param>
        void AddNewIterationResult(XForm matUpdated)
        {
            // Applies the step, re-pairs and measures the error, so the error entry and the matrix
            // entry below belong to the same state.
            this.listValIndicator.Add(UpdateRTMatrix(matUpdated));  // 計算與目標誤差，且內部會先呼叫 GetClosestVerSetPair();
            // 先計算誤差、並更新矩陣：會使用來比較是否有變小

            listMatrixRT.Add(RegistRTMatrix);                       // 各次轉換矩陣暫存

            // Must follow the error entry, because the extrapolation record takes
            // listValIndicator.Last() as its value.
            AddToExtrapolationPoints(matUpdated);   // 用來加速迭代 update 的點，若不加速收斂其實不需要做此動作
        }
        /// <summary>
        /// Accelerate the registration process by means of the extrapolation process.
        /// </summary>
        /// <param name="matNewRegist">Input the newest 'antiRt' matrix.</param>
        private void PerformExtrapolation(XForm matNewRegist)
        {
            // Extrapolation needs a full window; with fewer records the round keeps only its
            // quaternion step.
            if (rcrdRotTransObjFunc.Count != NumberOfAlignedIterations) return;             // 記錄筆數不足則無法進行 extrapolation

            // Each estimate stays at the default matrix unless its trend test passes, so one of
            // rotation or translation can be predicted alone.
            XForm matEst4Rot = new XForm(), matEst4Trans = new XForm();

            // 旋轉量的預測
            ExtrapolatorOld recRotQuaternion = new ExtrapolatorOld(rcrdRotTransObjFunc.Select(rcrd => { return rcrd.Item1; }).ToArray(),
                rcrdRotTransObjFunc.Select(rcrd => { return rcrd.Item3; }).ToArray());

            if (recRotQuaternion.IfDirectionAlignmentGood())
            {
                HVector dirRot = recRotQuaternion.GetExtrapolationPoint();
                // Components are read back in W, X, Y, Z order to undo the X, Y, Z, W layout
                // written by QuaternionToVector.
                Quaternion qtrnn = new Quaternion(dirRot.W, dirRot.X, dirRot.Y, dirRot.Z);
                HVector axisAng = MatrixProcessor.Quaternion2AngleAxis(qtrnn);
                matEst4Rot = XForm.Rotate(axisAng, axisAng.W);
            }

            // 更新為平移量的記錄，進行移動量預測
            recRotQuaternion.SetPointsNValues(rcrdRotTransObjFunc.Select(rcrd => { return rcrd.Item2; }).ToArray(),
                rcrdRotTransObjFunc.Select(rcrd => { return rcrd.Item3; }).ToArray());

            if (recRotQuaternion.IfDirectionAlignmentGood())
            {
                // The same extrapolator object is reused with the translation records, so the
                // rotation result must be taken before SetPointsNValues.
                matEst4Trans = XForm.Translate(recRotQuaternion.GetExtrapolationPoint());
            }

            if (matEst4Rot.Equals(new XForm()) && matEst4Trans.Equals(new XForm()))
                return;     // 兩種都不能夠看到任何單方向趨勢，表示已經很接近了！此時繼續使用四元數計算看看有沒有變動空間

            // listMatrixRT.Last() equals RegistRTMatrix here, so this is the same full matrix that
            // AddNewIterationResult would reach with the predicted step.
            XForm matPredictStrong = matEst4Trans * matEst4Rot * listMatrixRT.Last();
            // Temporarily moves to the predicted matrix and back, leaving the pairs rebuilt for
            // the current matrix again.
            double extraMSE = GetIndicatorWithGivenMatrix(matPredictStrong, bExcludeOutlier);

            // 直接使用四元數計算下一步將會帶來的 MSE
            var matUpdatedQuaternion = GetRegistMatQuaternion();
            // The fitted step is computed from the restored pairs, so it matches what a plain
            // iteration would do.
            double quaternionMSE = GetIndicatorWithGivenMatrix(matUpdatedQuaternion * RegistRTMatrix, bExcludeOutlier);

            // 誤差比較小者留下
            if (extraMSE < quaternionMSE)
                AddNewIterationResult(matEst4Trans * matEst4Rot);
            else
                AddNewIterationResult(matUpdatedQuaternion);
        }
        /// <summary>
        /// 將 axis angle 四位元數取其 使用 xyz 值取(表現出 orientation) & Trans 取最後一欄刪除 homogeneous 後的數值動量，
        /// 依序記錄起來，待 registration 會逐漸趨緩後，可用於 extrapolator 進行加速運算
        /// </summary>
        private void AddToExtrapolationPoints(XForm matToBeAdded)
        {
            // Dropping the oldest record first keeps the window at NumberOfAlignedIterations
            // entries.
            if (rcrdRotTransObjFunc.Count == NumberOfAlignedIterations)
                rcrdRotTransObjFunc.Dequeue();

            HVector trans;
            Quaternion quaternion;
            // Splits the step into rotation and translation taken about a default HVector as
            // centre.
            MatrixProcessor.GetIndependentRotationTranslation(matToBeAdded, out quaternion, out trans, new HVector());
            rcrdRotTransObjFunc.Enqueue(new Tuple<HVector, HVector, double>(QuaternionToVector(quaternion), trans, listValIndicator.Last()));
        }
        /// <summary>
        /// 取得誤差最小之登錄矩陣
        /// </summary>
        /// <returns></returns>
        internal XForm GetBestRegistrationMatrix()
        {
            // With no history the current matrix is the only candidate.
            if (listValIndicator == null || listValIndicator.Count == 0)
                return RegistRTMatrix;

            // Takes the first index holding the minimum. Example: errors 0.5, 0.2, 0.3, 0.2 give
            // index 1, so listMatrixRT[1] is returned.
            int bestTransformId = listValIndicator.FindIndex(mse => (mse == listValIndicator.Min()));
            return listMatrixRT[bestTransformId];
        }
        public void SetMatrix(XForm mat)
        {
            // Goes through the setter, so the pairs are rebuilt for the new matrix.
            RegistRTMatrix = mat;
        }
        #region Override from object
        public override bool Equals(object obj)
        {
            // Check for null values and compare run-time types.
            if (obj == null || GetType() != obj.GetType())
                return false;

            RegistUnit mre = (RegistUnit)obj;
            // Units match when they use the same source and full target objects, the same outlier
            // setting and equal matrices; ROI and history are not compared.
            return (ReferenceEquals(VerSetOri, mre.VerSetOri)) // ↓是否有使用 exclude outlier? ↓當前採用之 transformation
                && (FlagExcludeOutlier == mre.FlagExcludeOutlier) && (RegistRTMatrix.Equals(mre.RegistRTMatrix))
                && (ReferenceEquals(VerSetTarWhole, mre.VerSetTarWhole));
        }
        public override int GetHashCode()
        {
            // Mixes the source triangle count with the average pair distance scaled by 100000, so
            // the hash changes whenever the matrix changes the pairs.
            return VerSetOri.NumOfTriangles ^ (int)(PairDistAvgWhole * Math.Pow(10, 5));
        }
        #endregion
        #region Stopping criteria

        internal static bool IfStoppingCriteriaFulfilled_ImproveCentered(bool flagObjFuncImproveLittle, double residualRot, double residualTrans)
        {
            // Both residuals must be within their limits and the objective must already have
            // improved little; a value equal to a limit still counts as within it.
            if (flagObjFuncImproveLittle)
            {
                if (residualRot > RegistCriteria.MinIterationRot || residualTrans > RegistCriteria.MinIterationTrans)
                    return false;
                return true;
            }
            else
                return false;
        }
        internal static bool IfStoppingCriteriaFulfilled(bool flagObjFunc, IMesh modTarget, XForm matCurrent, XForm matPrevious = null)
        {
            if (flagObjFunc)
            {
                // A missing previous matrix means the movement is measured from the default
                // matrix.
                if (matPrevious == null) matPrevious = new XForm();

                uint indModelOrgLeftMostEnd, indMoselOrgLowerRealEnd;
                // Measures the displacement of the target's extreme vertices between the previous
                // and the current matrix.
                double originResidualDist = MatrixProcessor.GetExtremeDisplaceInd(modTarget, matCurrent,
                    out indModelOrgLeftMostEnd, out indMoselOrgLowerRealEnd, matPrevious);

                // Angle of the relative motion from the previous to the current matrix.
                double originResidualAngle = new ScrewMotion(matCurrent * matPrevious.GetNonOrthonormalInverse()).Angle; // <- 這裡和上方原點不 align，會有誤差！

                // Both limits are strict, so a residual exactly at a limit does not stop the
                // iteration.
                if (originResidualDist < RegistCriteria.MinIterationTrans
                    && originResidualAngle < RegistCriteria.MinIterationRot)
                {
                    return true;
                }
                return false;
            }
            return false;
        }
        internal static bool IfLittleResidualMovement(XForm matResidual, HVector centerRot)
        {
            HVector trans;
            Quaternion quaternion;
            // Rotation and translation are separated about centRot, so the translation part
            // depends on that centre.
            MatrixProcessor.GetIndependentRotationTranslation(matResidual, out quaternion, out trans, centerRot);

            // The rotation angle is 2 * acos(W) of the quaternion; for example W = 1 gives angle
            // 0.
            if (trans.Length < RegistCriteria.MinIterationTrans && 2 * Math.Acos(quaternion.W) < RegistCriteria.MinIterationRot)
                return true;
            else
                return false;
        }
        /// <summary>
        /// 判斷至目前為止，目標函數值穩定的指標：最後三次數值的差異皆小於精度
        /// </summary>
        internal bool IfObjFuncStable(double precisionGiven = -1)
        {
            if (listValIndicator == null)
                return false;

            // **不先濾掉數目過小此項檢查，則可能在第一或者第三次呼叫此 function 就會中斷
            if (listValIndicator.Count < RegistCriteria.MinRegistIteration)
                return false;

            // Any negative value, including -1 as the default, is replaced by the criteria
            // precision.
            if (precisionGiven < -0)
                precisionGiven = RegistCriteria.MinObjFuncImproveTemp;

            int count = listValIndicator.Count;
            double first = listValIndicator[count - 3];
            double second = listValIndicator[count - 2];
            // The last three errors are compared, so at least three recorded values are needed
            // here.
            double third = listValIndicator[count - 1];

            // 若 (first - second) 和 (third - second) 為同號，且兩差異皆小於精度，則視為穩定
            if ((first - second) * (third - second) >= 0 && Math.Abs(first - second) < precisionGiven && Math.Abs(third - second) < precisionGiven)
                return true;
            else
                return false;
        }
        /// <summary>
        /// 判斷最後一次誤差是否比最小誤差增加過多
        /// </summary>
        internal bool IfObjFuncIncreaseTooMuch(double precisionGiven = -1)
        {
            // Without a history nothing can have increased.
            if (listValIndicator == null)
                return false;

            if (precisionGiven <= 0)
                precisionGiven = RegistCriteria.MinRegistIterationImprove;

            // Errors above 0.1 are never reported as an increase, so early large errors do not
            // stop the loop.
            if (listValIndicator.Last() > .1)
                return false;

            // With ratio r, a minimum of 0.01 and r = 0.2, the loop stops once the last error
            // exceeds 0.012.
            if (listValIndicator.Last() > (1 + RegistCriteria.MaxObjFuncIncreaseRatio) * listValIndicator.Min())
                return true;
            else
                return false;
        }

        /// <summary>
        /// 判斷誤差是否已穩定，或出現顯著增加而應停止迭代
        /// </summary>
        /// <returns></returns>
        internal bool IfObjFuncStable_ControlDynamicIncrease(double precisionGiven = -1)
        {
            // At least two recorded values are needed below, since the previous value is read by
            // index.
            if (listValIndicator == null)
                return false;

            if (precisionGiven <= 0)
                precisionGiven = RegistCriteria.MinRegistIterationImprove;


            double lastVal = listValIndicator.Last();
            double preVal = listValIndicator[listValIndicator.Count - 2];
            double minVal = listValIndicator.Min();

            // A rise of more than 0.01 above the minimum returns false, while a smaller rise above
            // 5 percent returns true. Example: minimum 0.1 and last 0.106 rise by 0.006, which is
            // above 0.005, so true.
            if (lastVal - minVal > 0.01)
                return false;

            // 在誤差過小時，依然使用判斷式： lastVal > (1 + RegistCriteria.MaxObjFuncIncreaseRatio) * minVal) 是在自找麻煩
            // 因為誤差過小時，精度已到極限，會導致過多次無效率的 iteration，因此使用 lastVal - minVal > ? * minVal：
            if (lastVal - minVal > 0.05 * minVal)
                return true;

            #region 複雜收斂情形：不會全部收斂
            // 最後三次幾乎不變時，其實代表已經徹底固定了，故可以直接停止 iteration
            if (listValIndicator.Count > 3 && Math.Abs(lastVal - preVal) < 1.0E-09 && Math.Abs(lastVal - listValIndicator[listValIndicator.Count - 3]) < 1.0E-09)
                return true;
            #endregion

            #region 依序累加是否出現顯著之不穩定
            // Stops on a step-to-step rise only when it exceeds both 2e-5 in absolute terms and
            // 0.5 percent of the previous value.
            if (lastVal > preVal + 2e-5 && lastVal - preVal > 0.005 * preVal)
                return true;

            #endregion

            return false;
        }
        /// <summary>
        /// 判斷是否有進行明顯迭代，如果考慮 bad initialization，則可以考慮不用此方式提前結束。判斷式和比較大小無關
        /// </summary>
        /// <returns></returns>
        internal bool IfObjFuncImproveLittle(double precisionGiven = -1)
        {
            if (listValIndicator == null)
                return false;

            // **不先濾掉數目過小此項檢查，則可能在第一或者第三次呼叫此 function 就會中斷
            if (listValIndicator.Count < RegistCriteria.MinRegistIteration)
                return false;

            // Only negative values are replaced, so zero is kept as a precision that no change can
            // meet.
            if (precisionGiven < 0)        // **不可用 -double.Epsilon 來和 0 比較；數目過小仍會造成二度呼叫後的)判斷式成立！
                precisionGiven = RegistCriteria.MinRegistIterationImprove;

            // 接下來判斷最近幾次誤差的變化幅度是否都很小
            int count = listValIndicator.Count;
            // Checks the last MinRegistIteration - 1 consecutive changes; were the minimum 3, the
            // last two changes must both be within the precision.
            for (int i = 1; i < RegistCriteria.MinRegistIteration; i++)
                if (Math.Abs(listValIndicator[count - i] - listValIndicator[count - i - 1]) > precisionGiven)
                    return false;
            return true;
        }
        #endregion

        #region Show results and statics
        /// <summary>
        /// 顯示登錄結果及各項差異大小
        /// </summary>
        /// <param name="flagShowAllIndicators">是否需要顯示出誤差變化過程</param>
        public string ShowStatics(bool flagShowAllIndicators = false)
        {
            // Report starts empty and each section appends to it.
            string strStatics = string.Format("", Array.Empty<object>());
            #region Show average dist vs. (avgAve + 2.5 * varAve)
            double minDist = double.NaN;
            XForm optMatRT;             // 最小誤差矩陣
            int minIterNumber;          // 最小誤差於迭代次數
            // Without a history the current matrix is reported, the minimum error stays NaN and
            // the iteration index is 0.
            if (listValIndicator == null)
            {
                minIterNumber = 0;
                optMatRT = RegistRTMatrix;
            }
            else
            {
                minDist = listValIndicator.Min();
                // First index holding the minimum error; its matrix comes from the same index of
                // listMatrixRT.
                minIterNumber = listValIndicator.FindIndex(mse => (mse == minDist));
                optMatRT = listMatrixRT[minIterNumber];
            }
            // Argument order differs from placeholder order: {2} is the index, {3} the indicator
            // count and {1} the line break.
            strStatics += string.Format("Optimal mean square error: {0} at iteration No. {2}/{3}{1}", minDist, Environment.NewLine, minIterNumber, RegistIndicators.Count());
            #endregion
            #region Store indicator buffer for further visualization.
            if (flagShowAllIndicators && listValIndicator != null)
            {
                strStatics += string.Format("Point-plane indicators: {0}", Environment.NewLine);
                for (int i = 0; i < listValIndicator.Count; i++)
                {
                    // Every twentieth row also prints its index, so long histories can be read by
                    // position.
                    strStatics += string.Format("{0,20}{1,10}{2}", listValIndicator[i],
                        (i % 20 == 0 ? string.Format("{0}", i) : ""), Environment.NewLine);
                }
                strStatics += string.Format("{0}", Environment.NewLine);
            }
            #endregion

            // Display the best matrix overall
            #region Display the matrix for Rotation and Translation.
            strStatics += string.Format("RT matrix{0}", Environment.NewLine);
            // Prints all four rows of the best matrix, translation column included.
            for (uint row = 0; row < 4; row++)
            {
                strStatics += string.Format("{0,10:0.00000000}, {1,10:0.00000000}, {2,10:0.00000000}, {3,10:0.00000000}{4}",
                optMatRT[row, 0], optMatRT[row, 1], optMatRT[row, 2], optMatRT[row, 3], Environment.NewLine);
            }
            #endregion

            #region Display the extreme degree of rotation, displacement and residual distance.
            //試以極限點去看其方向及幅度
            ScrewMotion getOptMatrixAngleRotIntoAxialLine = new ScrewMotion(optMatRT);

            uint add, zero;
            // Takes the first index returned by GetExtremeDisplaceInd and reports how far the best
            // matrix moves that source vertex.
            MatrixProcessor.GetExtremeDisplaceInd(VerSetOri, optMatRT, out add, out zero);
            HVector ptAddDir = optMatRT * VerSetOri[add] - VerSetOri[add];

            strStatics += string.Format("{0}", Environment.NewLine);
            strStatics += string.Format("Translation magnitude: {0} mm{1}", ptAddDir.Length, Environment.NewLine);
            strStatics += string.Format("Rotation magnitude: {0} rad{1}", getOptMatrixAngleRotIntoAxialLine.Angle, Environment.NewLine);
            strStatics += string.Format("Rotation axis {0,10:0.00000}{1,10:0.00000}{2,10:0.00000}{3}", getOptMatrixAngleRotIntoAxialLine.AxialLine.Direction.X,
                getOptMatrixAngleRotIntoAxialLine.AxialLine.Direction.Y, getOptMatrixAngleRotIntoAxialLine.AxialLine.Direction.Z, Environment.NewLine);
            #endregion

            // These figures come from the current pairs, which can belong to a different matrix
            // than the best one printed above.
            strStatics += string.Format("Number of iterations: {0}, Whole avg./S.D.: {1:0.000000000000e0}/{2:0.000000000000e0}{3}", 
                NumOfIteration, PairDistAvgWhole, PairDistSDWhole, Environment.NewLine);
            strStatics += string.Format("Number of points in original/destination models: {0}/{1}{2}", VerSetOri.NumOfPoints,
                VerSetTarWhole.NumOfPoints, Environment.NewLine);

            return strStatics;
        }
        #endregion
        #region 區域網格與指標
        #region GetMeshInSphere
        /// <summary>
        /// 找出 mesh 中在有限半徑的球體內的面所構成的新面供對點取最近距離用
        /// </summary>
        internal static IMesh GetMeshInSphere(IMesh mesh, HVector centerROI, double radiusROI)
        {
            // The new mesh takes the full mesh's box, not the sphere's, and starts with no
            // triangles.
            IMesh target = MeshFactory.MakeMesh(mesh.ExtendBox, 0);
            // The sorted set removes triangles reached from several vertices and adds them in
            // ascending index order.
            SortedSet<uint> triangleIndsInROI = new SortedSet<uint>();   // 一方面有排序的功能，一方面又可以有效地清除重複的索引值

            for (uint indVer = 0; indVer < mesh.NumOfPoints; indVer++)
            {
                // A triangle is taken if any one of its vertices lies strictly inside the sphere,
                // so kept triangles can reach beyond the radius.
                if ((mesh[indVer] - centerROI).Length < radiusROI)
                    foreach (uint triangleIndToAdd in mesh.ReverseLookup[(int)indVer])
                        triangleIndsInROI.Add(triangleIndToAdd);
            }
            foreach (uint indTraition in triangleIndsInROI)
                target.AddTriangle(mesh[indTraition, 0], mesh[indTraition, 1], mesh[indTraition, 2]);

            // Triangles are added first and the mesh is closed once afterwards.
            target.Close();

            return target;
        }
        #region UNUSED - WAS basd on XForm scaling based on bounding box
        [Obsolete]
        internal static IMesh GetMeshInBoundingBox(IMesh meshOrg, BoundingBox bxTargetRegion, double scaleDimension = 1)
        {
            IMesh target = MeshFactory.MakeMesh(bxTargetRegion, 0);
            SortedSet<uint> triangleIndInRegion = new SortedSet<uint>();   // 一方面有排序的功能，一方面又可以有效地清除重複的索引值

            var RTselect = meshOrg.ReverseLookup;

            // Zero or negative scales fall back to 1.
            if (scaleDimension <= 0)
                scaleDimension = 1;

            // The box argument's dimension is overwritten with the scaled value before the
            // containment tests.
            bxTargetRegion.Dimension = scaleDimension * bxTargetRegion.Dimension;

            for (uint indVer = 0; indVer < meshOrg.NumOfPoints; indVer++)
            {
                // Like the sphere version, one contained vertex is enough to bring in every
                // triangle that uses it.
                if (bxTargetRegion.Contains(meshOrg[indVer]))
                    foreach (uint triangleIndToAdd in RTselect[(int)indVer])
                        triangleIndInRegion.Add(triangleIndToAdd);
            }

            foreach (uint indTraition in triangleIndInRegion)
                target.AddTriangle(meshOrg[indTraition, 0], meshOrg[indTraition, 1], meshOrg[indTraition, 2]);

            target.Close();
            return target;
        }
        #endregion

        #endregion

        /// <summary>
        /// Gives the error of any matrix with the unit's pairing. Each matrix assignment re-pairs,
        /// so one call costs two full pairing passes and leaves the pairs matching the restored
        /// matrix.
        /// </summary>
        public double GetIndicatorWithGivenMatrix(XForm matGiven, bool flagExcludeOutlierGiven = false)
        {
            var matGivenTempStore = RegistRTMatrix;
            var placHolderExcludeOutlier = bExcludeOutlier;

            RegistRTMatrix = matGiven;
            // The flag is passed in separately, so the error can be measured with or without
            // outliers regardless of the unit's own setting.
            FlagExcludeOutlier = flagExcludeOutlierGiven;
            var result = IndicatorMeanSquareError();

            // Matrix and flag are put back so the unit's state is as before the call, apart from
            // the rebuilt pair array.
            RegistRTMatrix = matGivenTempStore;
            FlagExcludeOutlier = placHolderExcludeOutlier;

            return result;
        }
        #endregion

        #region 函式工具：
        internal static HVector QuaternionToVector(Quaternion qtrnnInput)
        {
            // Stores X, Y and Z in the first three components and W last; PerformExtrapolation
            // reads them back in W, X, Y, Z order.
            return new HVector(qtrnnInput.X, qtrnnInput.Y, qtrnnInput.Z, qtrnnInput.W);
        }
        #endregion

        #region Iterative Closest Point (ICP) algorithm
        #region PointRegister
        /// <summary>
        /// Get the transformation xform iteratively by screw motions about the centroid.
        /// </summary>
        /// <param name="orgs">Original/initial points with form of HVector.</param>
        /// <param name="dests">Destination/aligned points with form of HVector.</param>
        /// <returns>The transformation xform.</returns>
        private static XForm PointRegister(HVector[] orgs, HVector[] dests)
        {
            // Accumulates the transformation that moves dests toward orgs; its inverse is returned
            // at the end.
            XForm result = new XForm();

            // Starting from Single.MaxValue makes the first ratio tiny, so at least two iterations
            // run before the relative stop can trigger.
            double e_last = Single.MaxValue;
            //compute center
            HVector center = new HVector(0, 0, 0, 1);
            // Centre of the destination points, moved by the running result on each iteration.
            for (int i = 0; i < dests.Length; i++)
            {
                center = center + dests[i];
            }
            center = center / dests.Length;
            //iterative
            for (int iter = 0; iter < 2100; iter++)
            {
                // Despite its name, this sums the remaining offsets from transformed destinations
                // to their originals and becomes the translation step.
                HVector orgsCentroid = new HVector(0, 0, 0, 1);     // 移動向量
                // Sums cross products of lever arms about the centre with the remaining offsets;
                // its direction sets the rotation axis and its length the rotation amount.
                HVector destCentroid = new HVector(0, 0, 0, 1);     // 旋轉軸

                HVector destCentro = result * center;
                double e_last2 = 0;
                for (int i = 0; i < dests.Length; i++)
                {
                    HVector v = result * dests[i];

                    //compute centroid
                    orgsCentroid = orgsCentroid + (orgs[i] - v);
                    destCentroid = destCentroid + ((v - destCentro).Cross(orgs[i] - v));
                }
                // Axis passes through the transformed centre along the normalised cross-product
                // sum.
                Line axis = new Line(destCentro, destCentroid.Normal);
                for (int i = 0; i < dests.Length; i++)
                {
                    HVector taxisVec = result * dests[i];
                    // Squared distances of all transformed points from the axis are summed, acting
                    // as the inertia that scales the rotation step.
                    double length = axis.DistanceTo(taxisVec);
                    e_last2 += length * length;
                }
                // The mean offset is halved, so each iteration moves only half of the average
                // remaining translation.
                orgsCentroid = orgsCentroid / (dests.Length * 2.0);

                // Cross sum divided by four times the summed squared distances gives the rotation
                // amount used for this step.
                destCentroid = destCentroid / (e_last2 * 4);
                // all transformation formula is S = T * (s - i) + o, we do a transformation: S = T * s + d
                ScrewMotion transform = new ScrewMotion(axis, 0);
                // The screw motion about the axis is applied on top of the running result, and the
                // translation step is then added to its last column.
                result = transform.getXForm(0, destCentroid.Length) * result;
                result[0, 3] += orgsCentroid.X;
                result[1, 3] += orgsCentroid.Y;
                result[2, 3] += orgsCentroid.Z;
                //calculate error
                double e = 0;
                for (int i = 0; i < dests.Length; i++)
                {
                    // Error is the largest remaining distance of any pair, not a mean.
                    double l = (orgs[i] - (result * dests[i])).Length;
                    if (l > e)
                        e = l;
                }
                // Stops once the largest distance drops by less than one part in a million, or
                // after 2100 iterations.
                if (e / e_last > 0.999999)
                {
                    break;
                }
                e_last = e;
            }
            // Result maps dests onto orgs, so its inverse is what is returned.
            return result.GetInverse();
        }
        #endregion
        #endregion
    }
}
