/*
 * Builds and evaluates B-spline curves stored as homogeneous control points over a knot vector. A
 * curve either passes exactly through a list of data points or approximates a point cloud within a
 * tolerance. The constructors and the PosValues change handlers run global interpolation, open or
 * closed, to solve for the control points, then raise PropertyChanged("Curve"), so editing any
 * data point refits the whole curve. The static Approximate methods instead repeat least-squares
 * fitting, outlier culling and knot insertion, then fill PosValues with curve points before
 * hooking the change events. Position, GetPoint and their derivative variants evaluate the
 * rational form, and GetLength, GetCurvature, DistanceTo and ResampleCurve are built on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using BrileDor.MathLib.Collection;

namespace BrileDor.MathLib
{
    /// <summary>
    /// Three pieces of state must stay consistent: BasisFunc (order, knots, control point count),
    /// the CtrlPts array sized to that count, and PosValues. Edits to PosValues trigger a refit
    /// only while the handlers are subscribed, and Dispose unhooks them.
    /// </summary>
    public class NurbsCurve : IDisposable, INotifyPropertyChanged
    {

        #region Fit Method

        /// <summary>
        /// Converts each homogeneous point with the Point3D cast into a new list and forwards to
        /// the Point3D overload, so pData itself is left untouched.
        /// </summary>
        public static NurbsCurve ApproximateCurve(ushort n, IList<HVector> pData, double tolerance)
        {
            List<Point3D> samples = new List<Point3D>();
            foreach (var item in pData)
                samples.Add((Point3D)item);

            return ApproximateCurve(n, samples, tolerance);
        }

        /// <summary>
        /// 近似曲线拟合
        /// </summary>
        /// <param name="n">控制顶点个数</param>
        /// <param name="pData">近似拟合的数据点</param>
        /// <param name="tolerance">拟合误差</param>
        /// <returns>样条曲线</returns>
        public static NurbsCurve ApproximateCurve(ushort n, IList<Point3D> pData, double tolerance)
        {
            if (pData.Count < n) n = (ushort)pData.Count;

            //三次非均匀样条曲线
            NurbsCurve fitCurve = new NurbsCurve((byte)Math.Min(4, pData.Count));
            // The fit is open. With the min(4, count) order chosen above, three data points give a
            // quadratic (order 3) and ten give a cubic (order 4).
            fitCurve.closedloop = false;
            fitCurve.BasisFunc.InitaliseNonUniform();

            //生成每个点的参数
            double[] vParam = new double[pData.Count];
            // vParam, errs and bActive are indexed by data point and shared by every pass of the
            // loop below. A point culled in one pass stays inactive in all later passes, because
            // nothing here sets a flag back to true.
            vParam[0] = 0;
            double[] errs = new double[pData.Count];
            bool[] bActive = new bool[pData.Count];
            for (int i = 0; i < pData.Count; i++)
                bActive[i] = true;

            bool bInsertKnots;

            // Each pass reparameterizes the active points, solves for control points against the
            // current knots, measures errors, culls outliers, and inserts knots into spans that
            // still exceed the tolerance. The loop repeats until a pass inserts nothing.
            do
            {
                //由数据点设置插值系数
                fitCurve.SetCurveApproximateParameters(pData, vParam, bActive);

                //为求解线性方程组分配空间
                Array.Resize(ref fitCurve.CtrlPts, (int)fitCurve.BasisFunc.NumberOfCtrlPoint);

                //样条曲线控制顶点初始化
                bInsertKnots = false;

                //计算各个控制点坐标
                fitCurve.FitCurve(pData, vParam, bActive);

                //计算误差
                double avgError = fitCurve.GetApproximateCurveError(pData, vParam, errs, bActive);
                // Culling runs right after this pass's error measurement, so the span scan below
                // already skips the points just dropped. The next pass then reparameterizes
                // without them.
                fitCurve.CullOutliers(errs, bActive, avgError);

                //由方差确定插入点
                int kMax = pData.Count - 1;
                // New knots are collected here and inserted only after the scan, so the scan reads
                // a single, unchanged knot vector.
                List<double> newKnots = new List<double>();

                //见论文公式4-27
                for (int k = (int)fitCurve.BasisFunc.NumberOfCtrlPoint - 1; k >= fitCurve.BasisFunc.Order - 1; k--)
                {
                    // Spans [Knots[k], Knots[k+1]] are visited from the last one downwards while
                    // kMax walks the data points from the end. Chord-length parameters grow with
                    // the index, so each point is counted in the first span whose left knot it
                    // reaches, and each point is visited once over the whole scan.
                    double dLeftKnot = fitCurve.BasisFunc.Knots[k];
                    double dRightKnot = fitCurve.BasisFunc.Knots[k + 1];

                    double vTotalError = 0.0;
                    // maxError starts at float.MinValue so that the first counted error replaces
                    // it. A span with no counted points keeps that value, but the count check
                    // below skips such a span anyway.
                    double maxError = float.MinValue;
                    int nPointNum = 0;
                    while (kMax >= 0)
                    {
                        // The walk stops at the first point left of the span. That point stays at
                        // kMax and is examined again for the next, lower span.
                        if (vParam[kMax] < dLeftKnot)
                            break;

                        if (!bActive[kMax]) //Data point has been culled
                        {
                            --kMax;
                            continue;
                        }

                        vTotalError += errs[kMax];
                        nPointNum++;

                        if (errs[kMax] > maxError)
                        {
                            maxError = errs[kMax];
                        }

                        --kMax;

                    }

                    // Spans holding three or fewer active points are never split, which stops
                    // refinement where the data is sparse. For example, 5 active points in [0.25,
                    // 0.5] with a worst error of 0.3 against a tolerance of 0.1 add a knot at
                    // 0.375.
                    if (nPointNum <= 3)
                        continue;

                    vTotalError /= nPointNum;
                    if (maxError > tolerance)
                    {
                        //在该区域内插入节点
                        newKnots.Add(0.5 * (dLeftKnot + dRightKnot));
                        bInsertKnots = true;
                    }
                }

                //根据新插入的点，重新构建空间
                foreach (double u in newKnots)
                    fitCurve.BasisFunc.InsertKnot(u, 1);

            } while (bInsertKnots);

            // After convergence, curve points are taken at every knot from Knots[Order-1] through
            // Knots[Count-Order]: the start of the curve, each interior span boundary and the end.
            List<IPositionValue> posValues = new List<IPositionValue>();
            for (int i = fitCurve.BasisFunc.Order - 1; i < fitCurve.BasisFunc.Knots.Count - (fitCurve.BasisFunc.Order - 1); ++i)
                posValues.Add(new NotifyPosValue(fitCurve.Position(fitCurve.BasisFunc.Knots[i])));
            // These points are added before Subscribe below, so adding them does not run an
            // interpolation refit that would replace the fitted control points.
            fitCurve.PosValues.AddRange(posValues);

            // With only the two end points (no interior knots), points at parameters 1/3 and 2/3
            // are inserted, giving four. Otherwise one point is inserted at the middle of the
            // first span, right after the start, and one at the middle of the last span, right
            // before the end.
            if (fitCurve.PosValues.Count == 2)
            {
                fitCurve.PosValues.Insert(1, new NotifyPosValue(fitCurve.Position(1d / 3)));
                fitCurve.PosValues.Insert(2, new NotifyPosValue(fitCurve.Position(2d/ 3)));
            }
            else
            {
                fitCurve.PosValues.Insert(1, new NotifyPosValue(fitCurve.Position((fitCurve.BasisFunc.Knots[fitCurve.BasisFunc.Order - 1] + fitCurve.BasisFunc.Knots[fitCurve.BasisFunc.Order]) * 0.5)));
                double p = (fitCurve.BasisFunc.Knots[fitCurve.BasisFunc.Knots.Count - fitCurve.BasisFunc.Order - 1] + fitCurve.BasisFunc.Knots[fitCurve.BasisFunc.Knots.Count - fitCurve.BasisFunc.Order]) * 0.5;
                fitCurve.PosValues.Insert(fitCurve.PosValues.Count - 1, new NotifyPosValue(fitCurve.Position(p)));
            }

            // From here on, any edit to PosValues refits the curve by open interpolation through
            // these points, which replaces the approximated control points.
            fitCurve.Subscribe();

            return fitCurve;
        }

        /// <summary>
        /// 近似曲线拟合时计算控制顶点
        /// </summary>
        /// <param name="dataPts">近似拟合的数据点</param>
        /// <param name="vParam">参数</param>
        /// <param name="bActive">该点是否使用</param>
        protected virtual void FitCurve(IList<Point3D> dataPts, IList<double> vParam, IList<bool> bActive)
        {
            //计算每个数据点对控制顶点的影响
            double[] N = new double[BasisFunc.NumberOfCtrlPoint];
            // Together with A and datas below, this solves the least-squares normal equations: A
            // accumulates NᵀN and datas accumulates NᵀP over the active points. This minimizes the
            // summed squared distance between each data point and the curve at that point's
            // parameter.
            double[,] ders = new double[1, BasisFunc.Order];
            Matrix A = new Matrix(BasisFunc.NumberOfCtrlPoint, BasisFunc.NumberOfCtrlPoint);
            Matrix datas = new Matrix(BasisFunc.NumberOfCtrlPoint, 3);

            for (int i = 0; i < dataPts.Count; ++i)
            {
                if (!bActive[i]) //数据点不再使用
                    continue;

                double u = vParam[i];
                // N is cleared for each point because only Order entries are written for it, and
                // stale values from the previous point would otherwise leak into A.
                for (int j = 0; j < N.Length; j++) N[j] = 0.0;

                // Row 0 of ders receives the Order basis values at u. The returned index is used
                // as the position of the first of the Order consecutive control points they weigh,
                // so only N[knotIndex..knotIndex+Order-1] become nonzero.
                uint knotIndex = BasisFunc.dBlendSlim(u, 0, ref ders);
                for (int j = 0; j < ders.Length; j++)
                    N[knotIndex + j] = ders[0, j];

                for (ushort j = 0; j < BasisFunc.NumberOfCtrlPoint; ++j)
                {
                    for (ushort k = 0; k < BasisFunc.NumberOfCtrlPoint; ++k)
                        A[j, k] += N[j] * N[k];

                    datas[j, 0] += N[j] * dataPts[i].X;
                    datas[j, 1] += N[j] * dataPts[i].Y;
                    datas[j, 2] += N[j] * dataPts[i].Z;
                }
            }

            // The control points are A⁻¹·(NᵀP), one x, y, z row per control point, and each is
            // stored with weight W = 1.
            A = A.GetInverse();
            datas = A * datas;
            for (ushort i = 0; i < BasisFunc.NumberOfCtrlPoint; ++i)
                CtrlPts[i] = new HVector(datas[i, 0], datas[i, 1], datas[i, 2], 1);
        }

        /// <summary>
        /// 设置近似曲线拟合时的参数
        /// </summary>
        /// <param name="pData">近似拟合的数据点</param>
        /// <param name="Param">参数</param>
        /// <param name="bActive">该点是否使用</param>
        protected virtual void SetCurveApproximateParameters(IList<Point3D> pData, IList<double> Param, IList<bool> bActive)
        {
            //确保选择第一个使用的点
            int index = pData.Count - 1;
            // index starts at the last point, so if no point is active the loops below touch only
            // that single entry.
            for (int i = 0; i < pData.Count; ++i)
            {
                if (bActive[i])
                {
                    index = i;
                    break;
                }
            }

            // Only active points get parameters. Each one is the running sum of distances between
            // consecutive active points, divided by the total at the end. For example, (0,0,0),
            // (3,0,0) and (3,4,0) give 0, 3/7 and 1. Culled points keep whatever value they held
            // before.
            double d = 0.0;
            Param[index] = 0.0;
            for (int i = index + 1; i < pData.Count; ++i)
            {
                if (bActive[i])
                {
                    double val = (pData[i] - pData[index]).Length;
                    Param[i] = val + d;
                    d += val;
                    index = i;
                }
            }

            for (int k = 0; k < pData.Count; ++k)
            {
                if (bActive[k])
                    Param[k] /= d;
            }
        }

        /// <summary>
        /// 计算计算近似曲线拟合的影响
        /// </summary>
        /// <param name="pData">近似拟合的数据点</param>
        /// <param name="Param">参数</param>
        /// <param name="fError">误差</param>
        /// <param name="bActive">该点是否使用</param>
        /// <returns>曲线误差的均值</returns>
        protected virtual double GetApproximateCurveError(IList<Point3D> pData, IList<double> Param, IList<double> fError, IList<bool> bActive)
        {
            // Each active point's error is its distance to the curve at its own parameter, written
            // into fError at that point's index. The mean over active points is returned, and
            // inactive entries keep their earlier errors.
            int k = 0;
            double avgError = 0.0;
            for (int i = 0; i < pData.Count; ++i)
            {
                if (!bActive[i]) //数据点不使用
                    continue;

                double u = Param[i];
                Point3D pos = (Point3D)Position(u);
                double d = (pData[i] - pos).Length;
                avgError += d;
                fError[i] = d;
                ++k;
            }
            avgError /= k;
            return avgError;
        }


        #endregion

        #region Loop Method

        /// <summary>
        /// Converts the homogeneous points to Point3D in a new list and forwards to the Point3D
        /// overload below.
        /// </summary>
        public static NurbsCurve ApproximateLoop(ushort n, IList<HVector> pData, double tolerance)
        {
            List<Point3D> samples = new List<Point3D>();
            foreach (var item in pData)
                samples.Add((Point3D)item);

            return ApproximateLoop(n, samples, tolerance);
        }

        /// <summary>
        /// Closed counterpart of ApproximateCurve. It is an order-4 periodic fit whose control
        /// point count starts at n + 3, and the last three control points repeat the first three.
        /// The sample arrays get one extra slot, at index pData.Count, which stands for the return
        /// to the first active point, so the closing segment counts in both the parameters and the
        /// errors.
        /// </summary>
        public static NurbsCurve ApproximateLoop(ushort n, IList<Point3D> pData, double tolerance)
        {
            NurbsCurve fitCurve = new NurbsCurve((byte)4);
            fitCurve.closedloop = true;

            // n is clamped to the point count. For example, 6 points with n = 10 start with 6 + 3
            // = 9 control points.
            if (pData.Count < n) n = (ushort)pData.Count;

            //条线闭合，控制点比取样点多3个
            fitCurve.BasisFunc.NumberOfCtrlPoint = n + 3u;

            //取样点是否有效
            bool[] activeFlags = new bool[pData.Count + 1];
            double[] parameters = new double[pData.Count + 1];
            double[] errors = new double[pData.Count + 1];
            for (uint i = 0; i < activeFlags.Length; i++)
                activeFlags[i] = true;

            fitCurve.BasisFunc.InitializeUniform();


            bool insertKnots_1, insertKnots_2;
            bool insertKnots;
            do
            {
                // The closing slot is reactivated on every pass, so culling can never remove the
                // loop's return to its start. Other culled points stay inactive.
                activeFlags[activeFlags.Length - 1] = true;

                insertKnots_1 = false;
                insertKnots_2 = false;
                insertKnots = false;

                //计算参数
                int firstActive = SetLoopApproximateParameter(pData, activeFlags, parameters);

                //调整控制点数量
                Array.Resize(ref fitCurve.CtrlPts, (int)fitCurve.BasisFunc.NumberOfCtrlPoint);

                //重新计算控制点
                fitCurve.FitLoop(pData, parameters, activeFlags);

                //计算误差，并剔除超出的点
                double avgError = fitCurve.GetApproximateAvgLoopError(pData, activeFlags, parameters, errors, firstActive);
                fitCurve.CullOutliers(errors, activeFlags, avgError);

                // This is the same span scan as in ApproximateCurve. The walk starts at
                // pData.Count - 1, so the closing slot never counts toward any span.
                int kMax = pData.Count - 1;
                List<double> newKnots = new List<double>();

                //找到方差最大的区域
                for (int k = (int)fitCurve.BasisFunc.NumberOfCtrlPoint - 1; k >= fitCurve.BasisFunc.Order - 1; k--)
                {
                    double leftKnot = fitCurve.BasisFunc.Knots[k];
                    double rightKnot = fitCurve.BasisFunc.Knots[k + 1];

                    double vTotalError = 0.0;
                    double maxError = float.MinValue;
                    int nPointNum = 0;
                    while (kMax >= 0)
                    {
                        if (parameters[kMax] < leftKnot)
                            break;

                        if (!activeFlags[kMax]) //Data point has been culled
                        {
                            --kMax;
                            continue;
                        }

                        vTotalError += errors[kMax];
                        nPointNum++;

                        if (errors[kMax] > maxError)
                            maxError = errors[kMax];

                        --kMax;
                    }

                    if (nPointNum <= 3)
                        continue;

                    vTotalError /= nPointNum;
                    if (maxError > tolerance)
                    {
                        // A span at either end of the loop is not split at its own midpoint. Both
                        // end flags lead to the paired insertion below, so the start and end of
                        // the periodic knot vector change together.
                        if (k == (int)fitCurve.BasisFunc.NumberOfCtrlPoint - 1) //当前为尾控制点
                        {
                            insertKnots_1 = true;
                            insertKnots = true;
                        }
                        else if (k == fitCurve.BasisFunc.Order - 1) //当前位头控制点
                        {
                            insertKnots_2 = true;
                            insertKnots = true;
                        }
                        else
                        {
                            //在该区域内插入节点
                            newKnots.Add(0.5 * (leftKnot + rightKnot));
                            insertKnots = true;
                        }
                    }
                }

                //将封闭区域的起始点统一
                double d = 0.5 * (fitCurve.BasisFunc.Knots[4] - fitCurve.BasisFunc.Knots[3]);
                // d is half the width of the span [Knots[3], Knots[4]], with indices fixed for
                // order 4. When either end span needs refining, one knot goes d before
                // Knots[NumberOfCtrlPoint], the end of the last span, and one goes at Knots[Order]
                // - d, the midpoint of the first span.
                if (insertKnots_1 || insertKnots_2)
                {
                    newKnots.Add(fitCurve.BasisFunc.Knots[(int)fitCurve.BasisFunc.NumberOfCtrlPoint] - d);
                    newKnots.Add(fitCurve.BasisFunc.Knots[fitCurve.BasisFunc.Order] - d);
                }

                //根据新插入的点，重新构建工作空间
                foreach (double u in newKnots)
                    fitCurve.BasisFunc.InsertKnot(u, 1);

                //将封闭区域的起始点统一
                if (insertKnots_1 || insertKnots_2)
                {
                    // After insertion, the Order knots at each end are rewritten as even steps of
                    // d. The tail counts up from Knots[Count-Order] and the head counts down from
                    // Knots[Order]. For example, with d = 0.1 and Knots[Order] = 0.2, Knots[3],
                    // [2], [1], [0] become 0.1, 0.0, -0.1, -0.2.
                    for (short k = 0; k < fitCurve.BasisFunc.Order; k++)
                    {
                        fitCurve.BasisFunc.Knots[fitCurve.BasisFunc.Knots.Count - fitCurve.BasisFunc.Order + k] = fitCurve.BasisFunc.Knots[fitCurve.BasisFunc.Knots.Count - fitCurve.BasisFunc.Order] + k * d;
                        fitCurve.BasisFunc.Knots[fitCurve.BasisFunc.Order - k - 1] = fitCurve.BasisFunc.Knots[fitCurve.BasisFunc.Order] - (k + 1) * d;
                    }
                }

            } while (insertKnots);

            //更新取样点
            for (int i = fitCurve.BasisFunc.Order - 1; i < fitCurve.BasisFunc.Knots.Count - fitCurve.BasisFunc.Order; i++)
                fitCurve.PosValues.Add(new NotifyPosValue(fitCurve.Position(fitCurve.BasisFunc.Knots[i])));

            // As in the open case, PosValues gets one curve point per span start, from
            // Knots[Order-1] up to but not including Knots[Count-Order], so the closing point is
            // not repeated. They are added before this Subscribe, so no refit runs.
            fitCurve.Subscribe();

            return fitCurve;
        }





        /// <summary>
        /// Least-squares fit for the periodic curve. Only ctrlNum = NumberOfCtrlPoint - 3 control
        /// points are unknowns, because control points ctrlNum, ctrlNum+1 and ctrlNum+2 are the
        /// same points as 0, 1 and 2. The basis values of those wrapped points are folded into
        /// columns 0 to 2 before the normal equations are solved.
        /// </summary>
        private void FitLoop(IList<Point3D> dataPts, IList<double> uParam, IList<bool> bActive)
        {
            ushort ctrlNum = (ushort)(BasisFunc.NumberOfCtrlPoint - 3u);
            //计算每个数据点对控制顶点的影响
            double[] N = new double[BasisFunc.NumberOfCtrlPoint];
            double[,] ders = new double[1, BasisFunc.Order];
            Matrix A = new Matrix(ctrlNum, ctrlNum);
            Matrix datas = new Matrix(ctrlNum, 3);

            for (int i = 0; i < dataPts.Count; ++i)
            {
                if (!bActive[i]) //数据点不再使用
                    continue;

                Point3D data = dataPts[i];
                double u = uParam[i];
                for (int j = 0; j < N.Length; j++) N[j] = 0.0;

                //结点不变时
                uint knotIndex = BasisFunc.dBlendSlim(u, 0, ref ders);
                for (int j = 0; j < ders.Length; j++)
                    N[knotIndex + j] = ders[0, j];


                for (ushort j = 0; j < ctrlNum; ++j)
                {
                    double inData;
                    // Folding: when a data point near the end has basis weight on control point
                    // ctrlNum+1, that weight is added to unknown 1, since both indices name the
                    // same point. The same folding is applied to the row factor here and to the
                    // column factor below.
                    switch (j)
                    {
                        case 0: inData = N[j] + N[ctrlNum]; break;
                        case 1: inData = N[j] + N[ctrlNum + 1]; break;
                        case 2: inData = N[j] + N[ctrlNum + 2]; break;
                        default: inData = N[j]; break;
                    }

                    for (ushort k = 0; k < ctrlNum; ++k)
                    {
                        double inData2;
                        switch (k)
                        {
                            case 0: inData2 = N[0] + N[ctrlNum]; break;
                            case 1: inData2 = N[1] + N[ctrlNum + 1]; break;
                            case 2: inData2 = N[2] + N[ctrlNum + 2]; break;
                            default: inData2 = N[k]; break;
                        }

                        A[j, k] += inData * inData2;
                    }

                    datas[j, 0] += inData * data.X;
                    datas[j, 1] += inData * data.Y;
                    datas[j, 2] += inData * data.Z;
                }
            }

            A = A.GetInverse();
            datas = A * datas;
            // Each control point takes solution row i % ctrlNum. With ctrlNum = 5, the eight
            // control points are rows 0 to 4 followed by rows 0, 1 and 2 again.
            for (int i = 0; i < CtrlPts.Length; ++i)
                CtrlPts[i] = new HVector(datas[(uint)(i % ctrlNum), 0], datas[(uint)(i % ctrlNum), 1], datas[(uint)(i % ctrlNum), 2], 1);
        }

        /// <summary>
        /// 计算样条曲线上各样本点的平均误差
        /// </summary>
        /// <param name="samples">样本点</param>
        /// <param name="activeFlags">标志是否在计算时参与计算</param>
        /// <param name="parameters">参数</param>
        /// <param name="errors">误差</param>
        /// <param name="firstActive">第一个激活点</param>
        /// <returns>平均误差</returns>
        private double GetApproximateAvgLoopError(IList<Point3D> samples, IList<bool> activeFlags, IList<double> parameters, IList<double> errors, int firstActive)
        {
            // errors has one slot more than samples. At k == samples.Count, the curve at the
            // closing parameter (1 after normalization) is compared with the first active sample,
            // because that slot stands for the loop's return to its start.
            double avgError = 0;
            int effectCount = 0;
            for (int k = 0; k < errors.Count; ++k)
            {
                if (activeFlags[k]) //若数据点被使用
                {
                    Point3D pos = (Point3D)Position(parameters[k]);

                    ++effectCount;

                    int index = 0;
                    if (k < samples.Count) index = k;
                    else index = firstActive;

                    double error = (pos - samples[index]).Length;
                    errors[k] = error;
                    avgError += error;
                }
            }

            avgError /= effectCount;

            return avgError;
        }

        /// <summary>
        /// Writes chord-length parameters for the active entries of a list one longer than samples
        /// and returns the first active index. The first active sample gets 0, and each later
        /// active sample gets the running distance from the previous active one. Slot samples.Count
        /// gets the distance back to the first active sample, so it becomes 1 after division by the
        /// total. For example, a unit square's corners give 0, 0.25, 0.5, 0.75 and 1.
        /// </summary>
        private static int SetLoopApproximateParameter(IList<Point3D> samples, IList<bool> activeFlags, IList<double> parameters)
        {
            Point3D firstActivePoint = samples[0];
            //确认首个使用的点
            int firstActive = 0;
            double d = 0.0;
            Point3D last = samples[0];
            for (int i = 0; i < samples.Count; ++i)
            {
                if (activeFlags[i]) //数据点可用时
                {
                    firstActive = i;
                    firstActivePoint = samples[i];
                    last = samples[i];
                    parameters[firstActive] = 0.0;
                    break;
                }
            }

            //根据弧长计算参数
            for (int i = firstActive + 1; i < samples.Count + 1; ++i)
            {
                if (activeFlags[i]) //数据点可用时
                {
                    double val;
                    if (i != samples.Count)
                    {
                        val = (samples[i] - last).Length;
                        last = samples[i];
                    }
                    else
                        val = (firstActivePoint - last).Length;

                    d += val;
                    parameters[i] = d;
                }
            }

            for (int k = 0; k < samples.Count + 1; ++k)
            {
                if (activeFlags[k])
                    parameters[k] /= d;
            }

            return firstActive;
        }

        #endregion

        #region public Fields

        /// <summary>
        /// Order, Knots and NumberOfCtrlPoint are read by every evaluation, which indexes CtrlPts
        /// at positions derived from them. For this reason each refit updates them together with
        /// CtrlPts.
        /// </summary>
        internal BasisFunc BasisFunc { get; }
        #endregion

        #region Fields

        /// <summary>
        /// Homogeneous control points, and every one computed in this file has W = 1. It is a field
        /// rather than a property so that Array.Resize can replace it by ref.
        /// </summary>
        internal HVector[] CtrlPts;

        /// <summary>
        /// Decides whether a refit uses LoopInterpolation or LineInterpolation, adds the closing
        /// segment to the chord lengths, and makes DistanceTo wrap its parameter instead of
        /// stopping at an end.
        /// </summary>
        private bool closedloop;
        #endregion

        /// <summary>
        /// The data points the curve is interpolated through. The VectorList constructor overload
        /// replaces this initial empty list with the caller's list.
        /// </summary>
        public VectorList PosValues { get; } = new VectorList(0d);

        /// <summary>
        /// Creates a basis for the given order and an array of order control points. Callers resize
        /// both before the curve is evaluated.
        /// </summary>
        private NurbsCurve(byte order)
        {
            BasisFunc = new BasisFunc(order, order);
            CtrlPts = new HVector[order];
        }

        public NurbsCurve(byte order, VectorList dataPts) : this(order, dataPts, false) { }

        /// <summary>
        /// Uses the caller's VectorList as PosValues, so later edits to that list refit this curve
        /// through the subscription. A closed curve gets order - 1 extra control points: for
        /// example, 5 points at order 4 give 8.
        /// </summary>
        public NurbsCurve(byte order, VectorList dataPts, bool closedLoop) : this(order)
        {
            PosValues = dataPts;
            closedloop = closedLoop;
            BasisFunc.NumberOfCtrlPoint = (uint)(dataPts.Count + (closedloop ? order - 1 : 0));
            Array.Resize(ref CtrlPts, dataPts.Count + (closedloop ? order - 1 : 0));
            // The interpolation runs here directly, before Subscribe, so it does not pass through
            // the Order-count check in OnCollectionChanged.
            OnDataChanged(null, null); //bind datapos
            Subscribe();
        }

        public NurbsCurve(byte order, ICollection<HVector> dataPts) : this(order, dataPts, false) { }

        public NurbsCurve(byte order, ICollection<HVector> dataPts, bool closedLoop) : this(order)
        {
            // Works like the VectorList overload, except that each point is wrapped in a new
            // NotifyPosValue and added to the list created by the property initializer.
            foreach (var item in dataPts)
                PosValues.Add(new NotifyPosValue(item));

            closedloop = closedLoop;
            BasisFunc.NumberOfCtrlPoint = (uint)(dataPts.Count + (closedloop ? order - 1 : 0));
            Array.Resize(ref CtrlPts, dataPts.Count + (closedloop ? order - 1 : 0));
            OnDataChanged(null, null); //bind datapos
            Subscribe();
        }

        public NurbsCurve(byte order, ICollection<Point3D> dataPts) : this(order, dataPts, false) { }

        public NurbsCurve(byte order, ICollection<Point3D> dataPts, bool closedLoop) : this(order)
        {
            foreach (var item in dataPts)
                PosValues.Add(new NotifyPosValue(item));

            closedloop = closedLoop;
            BasisFunc.NumberOfCtrlPoint = (uint)(dataPts.Count + (closedloop ? order - 1 : 0));
            Array.Resize(ref CtrlPts, dataPts.Count + (closedloop ? order - 1 : 0));
            OnDataChanged(null, null); //bind datapos
            Subscribe();
        }

        /// <summary>
        /// Exposes PosValues itself rather than a copy, so changes made through DataPts fire the
        /// refit handlers.
        /// </summary>
        public IList<HVector> DataPts { get { return PosValues; } }

        public double DataPtsMinGap { get => PosValues.MinGap; set => PosValues.MinGap = value; }

        public IPositionValue this[int index] 
        { 
            get => PosValues.getPosVal(index); 
            set => PosValues.setPosVal(index, value); 
        }

        ~NurbsCurve()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both the finalizer and Dispose only unhook the PosValues handlers, which stops later
        /// edits from refitting this curve.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Unsubscribe();
        }

        /// <summary>
        /// Subscribe and Unsubscribe are paired around bulk edits, as in ResampleCurve. A second
        /// Subscribe without an Unsubscribe in between would attach each handler twice.
        /// </summary>
        private void Subscribe()
        {
            PosValues.PropertyChanged += OnPosChanged;
            PosValues.CollectionChanged += OnCollectionChanged;
        }

        private void Unsubscribe()
        {
            PosValues.PropertyChanged -= OnPosChanged;
            PosValues.CollectionChanged -= OnCollectionChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Evaluates C(v) = Σ Nᵢ wᵢ Pᵢ / Σ Nᵢ wᵢ over the Order control points starting at
        /// knotIndex. It returns the origin when there are no control points.
        /// </summary>
        public Point3D GetPoint(double v)
        {
            if (CtrlPts.Length == 0) return new Point3D(0, 0, 0);

            Point3D point = new Point3D(0, 0, 0);
            double weight = 0;

            //getd1bending函数
            double[,] ders = new double[1, BasisFunc.Order];
            var knotIndex = BasisFunc.dBlendSlim(v, 0, ref ders);

            for (int i = 0; i < BasisFunc.Order; i++)
            {
                point.X += ders[0, i] * CtrlPts[i + knotIndex].X * CtrlPts[i + knotIndex].W;
                point.Y += ders[0, i] * CtrlPts[i + knotIndex].Y * CtrlPts[i + knotIndex].W;
                point.Z += ders[0, i] * CtrlPts[i + knotIndex].Z * CtrlPts[i + knotIndex].W;

                weight += ders[0, i] * CtrlPts[i + knotIndex].W;
            }

            point.X /= weight;
            point.Y /= weight;
            point.Z /= weight;

            return point;
        }

        /// <summary>
        /// Returns the curve point and its first derivative. The derivative comes from the quotient
        /// rule on the weighted sums A(v) and w(v): C' = (A'w − Aw')/w². When w is 0, both outputs
        /// are zeroed instead of being divided.
        /// </summary>
        public void Getd1Point(double v, out Point3D pos, out HVector tangent)
        {
            HVector point = new HVector(0, 0, 0, 0);
            tangent = new HVector(0, 0, 0, 0);

            if (CtrlPts.Length == 0)
            {
                pos = new Point3D(0, 0, 0);
                return;
            }

            double[,] ders = new double[2, BasisFunc.Order];
            uint knotIndex = BasisFunc.dBlendSlim(v, 1, ref ders);

            for (byte i = 0; i < BasisFunc.Order; i++)
            {
                for (AxisDir j = AxisDir.X; j <= AxisDir.Z; ++j)
                {
                    point[j] += ders[0, i] * CtrlPts[i + knotIndex][j] * CtrlPts[i + knotIndex].W;
                    tangent[j] += ders[1, i] * CtrlPts[i + knotIndex][j] * CtrlPts[i + knotIndex].W;
                }

                point.W += ders[0, i] * CtrlPts[i + knotIndex].W;
                tangent.W += ders[1, i] * CtrlPts[i + knotIndex].W;
            }

            // The numerator must use the undivided point sums, so it is formed here, before point
            // is divided by W in the next loop.
            for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
                tangent[i] = tangent[i] * point.W - point[i] * tangent.W;

            for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
            {
                if (point.W != 0)
                {
                    point[i] /= point.W;
                    tangent[i] /= (point.W * point.W);
                }
                else
                {
                    point[i] = 0;
                    tangent[i] = 0;
                }
            }

            point.W = 1;
            tangent.W = 1;
            pos = (Point3D)point;
        }

        /// <summary>
        /// Extends Getd1Point with the second derivative. The weighted sums for the point, first
        /// and second derivatives are built first, then turned into numerators, then divided by w,
        /// w² and w³ respectively.
        /// </summary>
        public void Getd2Point(double v, out Point3D Pos, out HVector vPos, out HVector vvPos)
        {
            Pos = new Point3D(0, 0, 0);
            HVector pos = new HVector(0, 0, 0, 0);
            vPos = new HVector(0, 0, 0, 0);
            vvPos = new HVector(0, 0, 0, 0);

            if (CtrlPts.Length == 0)
            {
                return;
            }

            double[,] ders = new double[3, BasisFunc.Order];
            uint knotIndex = BasisFunc.dBlendSlim(v, 2, ref ders);

            for (int i = 0; i < BasisFunc.Order; i++)
            {
                for (AxisDir j = AxisDir.X; j <= AxisDir.Z; ++j)
                {
                    pos[j] += ders[0, i] * CtrlPts[i + knotIndex][j] * CtrlPts[i + knotIndex].W;
                    vPos[j] += ders[1, i] * CtrlPts[i + knotIndex][j] * CtrlPts[i + knotIndex].W;
                    vvPos[j] += ders[2, i] * CtrlPts[i + knotIndex][j] * CtrlPts[i + knotIndex].W;
                }

                pos.W += ders[0, i] * CtrlPts[i + knotIndex].W;
                vPos.W += ders[1, i] * CtrlPts[i + knotIndex].W;
                vvPos.W += ders[2, i] * CtrlPts[i + knotIndex].W;
            }

            // vvPos is computed before vPos is overwritten on the next line, because the
            // second-derivative numerator needs the raw first-derivative sums.
            for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
            {
                vvPos[i] = vvPos[i] * pos.W * pos.W - (2 * vPos[i] * vPos.W + pos[i] * vvPos.W) * pos.W
                            + 2 * vPos[i] * vPos.W * vPos.W;
                vPos[i] = vPos[i] * pos.W - pos[i] * vPos.W;
            }

            if (pos.W != 0)
            {
                double inv_w = 1 / pos.W;
                double inv_w_sqr = inv_w * inv_w;
                double inv_w_cube = inv_w_sqr * inv_w;
                for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
                {
                    pos[i] *= inv_w;
                    vPos[i] *= inv_w_sqr;
                    vvPos[i] *= inv_w_cube;
                }
            }
            else
            {
                Pos = new Point3D(0, 0, 0);
                vPos = new HVector(0, 0, 0, 1);
                vvPos = new HVector(0, 0, 0, 1);
            }

            Pos = (Point3D)pos;
            vPos.W = 1f;
            vvPos.W = 1f;
        }

        /// <summary>
        /// Inserting fires CollectionChanged, so the curve refits once the list holds at least
        /// Order points.
        /// </summary>
        public void DataPtsInsert(int index, HVector pos)
        {
            PosValues.Insert(index, new NotifyPosValue(pos));
        }
        public void DataPtsInsert(int index, Point3D point)
        {
            PosValues.Insert(index, new NotifyPosValue(point));
        }


        /// <summary>
        /// HVector counterpart of GetPoint. The result always has W = 1.
        /// </summary>
        public HVector Position(double v)
        {
            if (CtrlPts.Length == 0) return new HVector(0, 0, 0, 1);

            HVector pos = new HVector(0, 0, 0, 0);
            double[,] ders = new double[1, BasisFunc.Order];
            uint knotIndex = BasisFunc.dBlendSlim(v, 0, ref ders);

            for (int i = 0; i < BasisFunc.Order; i++)
            {
                for (AxisDir j = AxisDir.X; j <= AxisDir.Z; ++j)
                {
                    pos[j] += ders[0, i] * CtrlPts[i + knotIndex][j] * CtrlPts[i + knotIndex].W;
                }

                pos[AxisDir.W] += ders[0, i] * CtrlPts[i + knotIndex].W;
            }

            for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
                pos[i] /= pos.W;

            pos.W = 1;
            return pos;
        }

        /// <summary>
        /// Same computation as Getd1Point, but the point is returned as an HVector. With no control
        /// points, both outputs stay zero with W = 0.
        /// </summary>
        public void d1Position(double v, out HVector pos, out HVector tangent)
        {
            pos = new HVector(0, 0, 0, 0);
            tangent = new HVector(0, 0, 0, 0);


            if (CtrlPts.Length == 0)
            {
                return;
            }

            double[,] ders = new double[2, BasisFunc.Order];
            uint knotIndex = BasisFunc.dBlendSlim(v, 1, ref ders);

            for (byte i = 0; i < BasisFunc.Order; i++)
            {
                for (AxisDir j = AxisDir.X; j <= AxisDir.Z; ++j)
                {
                    pos[j] += ders[0, i] * CtrlPts[i + (int)knotIndex][j] * CtrlPts[i + (int)knotIndex].W;
                    tangent[j] += ders[1, i] * CtrlPts[i + (int)knotIndex][j] * CtrlPts[i + (int)knotIndex].W;
                }

                pos.W += ders[0, i] * CtrlPts[i + (int)knotIndex].W;
                tangent.W += ders[1, i] * CtrlPts[i + (int)knotIndex].W;
            }

            for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
                tangent[i] = tangent[i] * pos.W - pos[i] * tangent.W;

            for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
            {
                if (pos.W != 0)
                {
                    pos[i] /= pos.W;
                    tangent[i] /= (pos.W * pos.W);
                }
                else
                {
                    pos[i] = 0;
                    tangent[i] = 0;
                }
            }

            pos.W = 1;
            tangent.W = 1;
        }

        /// <summary>
        /// HVector form of Getd2Point, used by GetCurvature and by the Newton search in DistanceTo.
        /// </summary>
        public void d2Position(double v, out HVector Pos, out HVector vPos, out HVector vvPos)
        {
            Pos = new HVector(0, 0, 0, 0);
            vPos = new HVector(0, 0, 0, 0);
            vvPos = new HVector(0, 0, 0, 0);

            if (CtrlPts.Length == 0)
            {
                return;
            }

            double[,] ders = new double[3, BasisFunc.Order];
            uint knotIndex = BasisFunc.dBlendSlim(v, 2, ref ders);

            for (int i = 0; i < BasisFunc.Order; i++)
            {
                for (AxisDir j = AxisDir.X; j <= AxisDir.Z; ++j)
                {
                    Pos[j] += ders[0, i] * CtrlPts[i + knotIndex][j] * CtrlPts[i + knotIndex].W;
                    vPos[j] += ders[1, i] * CtrlPts[i + knotIndex][j] * CtrlPts[i + knotIndex].W;
                    vvPos[j] += ders[2, i] * CtrlPts[i + knotIndex][j] * CtrlPts[i + knotIndex].W;
                }

                Pos.W += ders[0, i] * CtrlPts[i + knotIndex].W;
                vPos.W += ders[1, i] * CtrlPts[i + knotIndex].W;
                vvPos.W += ders[2, i] * CtrlPts[i + knotIndex].W;
            }

            for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
            {
                vvPos[i] = vvPos[i] * Pos.W * Pos.W - (2 * vPos[i] * vPos.W + Pos[i] * vvPos.W) * Pos.W
                            + 2 * vPos[i] * vPos.W * vPos.W;
                vPos[i] = vPos[i] * Pos.W - Pos[i] * vPos.W;
            }

            if (Pos.W != 0)
            {
                double inv_w = 1 / Pos.W;
                double inv_w_sqr = inv_w * inv_w;
                double inv_w_cube = inv_w_sqr * inv_w;
                for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
                {
                    Pos[i] *= inv_w;
                    vPos[i] *= inv_w_sqr;
                    vvPos[i] *= inv_w_cube;
                }
            }
            else
            {
                Pos = new HVector(0, 0, 0, 1);
                vPos = new HVector(0, 0, 0, 1);
                vvPos = new HVector(0, 0, 0, 1);
            }

            Pos.W = 1;
            vPos.W = 1;
            vvPos.W = 1;
        }

        /// <summary>
        /// Refits only while the list holds at least Order points, so a curve built up point by
        /// point keeps its old control points until then.
        /// </summary>
        private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (PosValues.Count >= BasisFunc.Order)
                OnDataChanged(sender, e);
        }

        private void OnPosChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to a point's Content (as VectorList names them) refit the curve.
            if (e.PropertyName == "Content")
                OnDataChanged(sender, e);
        }

        /// <summary>
        /// Refits the whole curve from PosValues, then raises PropertyChanged with the name
        /// "Curve".
        /// </summary>
        private void OnDataChanged(object sender, EventArgs e)
        {
            if (closedloop) LoopInterpolation();
            else LineInterpolation();

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Curve"));
        }

        /// <summary>
        /// Adaptive arc length. It measures the polyline through both ends and the parameter
        /// midpoint and accepts it once the straight chord is within SingleEpsilon of it, relative
        /// to its length. It also stops once the interval is narrower than SingleEpsilon, and
        /// otherwise sums both halves recursively. Three collinear points give d12 = d and return
        /// at once.
        /// </summary>
        public double GetLength(double v0, double v1)
        {
            HVector p1 = Position(v0);
            HVector p2 = Position(0.5 * (v0 + v1));
            HVector p3 = Position(v1);

            double d12 = (p3 - p1).Length;

            double d = (p2 - p1).Length + (p3 - p2).Length; //总长度
            // If all three points coincide, d is 0, the ratio is NaN and this test fails, so the
            // interval-width check below is what ends the recursion.
            if (d12 / d > 1 - Constants.SingleEpsilon) //两点间距对总长度的比例，如果在误差范围内，认为曲线是直线
            {
                return d;
            }

            if (Math.Abs(v0 - v1) < Constants.SingleEpsilon)
            {
                return d;
            }

            return GetLength(v0, 0.5 * (v0 + v1)) + GetLength(0.5 * (v0 + v1), v1);
        }

        /// <summary>
        /// Interpolates a closed curve exactly through PosValues. It uses Count unknown control
        /// points plus Order − 1 that repeat the first ones, and knots from chord lengths that
        /// include the closing segment. It then solves a square Count × Count system whose columns
        /// 0 to 2 fold in the wrapped basis functions.
        /// </summary>
        public NurbsCurve LoopInterpolation()
        {
            if (CtrlPts.Length != (PosValues.Count + BasisFunc.Order - 1))
            {
                Array.Resize(ref CtrlPts, PosValues.Count + BasisFunc.Order - 1);
                BasisFunc.NumberOfCtrlPoint = (uint)CtrlPts.Length;
            }

            IList<double> chordLength = GetChordLengths();

            for (int i = 0; i < BasisFunc.Knots.Count; i++)
                BasisFunc.Knots[i] = 0;

            // All chord parameters except the first become interior knots, and Knots[Order - 1]
            // stays 0. The offsets follow the order.
            for (int i = 1; i < CtrlPts.Length - BasisFunc.Order + 1; ++i)
                BasisFunc.Knots[i + BasisFunc.Order - 1] = chordLength[i];

            // This end knot is the closing parameter 1, reached when the curve returns to the
            // first data point.
            BasisFunc.Knots[BasisFunc.Knots.Count - BasisFunc.Order] = 1;

            // The Order − 1 knots outside each end repeat the nearest gap. For example, with Order
            // 4, Knots[3] = 0 and Knots[4] = 0.2, the head becomes -0.2, -0.4, -0.6. The tail
            // steps past 1 by the last interior gap in the same way.
            for (short i = 1; i < BasisFunc.Order; ++i)
            {
                BasisFunc.Knots[BasisFunc.Order - i - 1] = BasisFunc.Knots[BasisFunc.Order - i] +
                    (BasisFunc.Knots[BasisFunc.Order - i] - BasisFunc.Knots[BasisFunc.Order - i + 1]);
                BasisFunc.Knots[CtrlPts.Length + i] = BasisFunc.Knots[CtrlPts.Length + i - 1] +
                    (BasisFunc.Knots[CtrlPts.Length + i - 1] - BasisFunc.Knots[CtrlPts.Length + i - 2]);
            }

            Matrix A = new Matrix((uint)PosValues.Count, (uint)PosValues.Count);
            double[] N = new double[BasisFunc.NumberOfCtrlPoint];
            double[,] ders = new double[1, BasisFunc.Order];

            // Row i holds the basis values at chordLength[i], and i % Count equals i here because
            // there are Count parameters. Columns 0 to 2 also add the weights of control points
            // Count to Count+2, which are copies of points 0 to 2. The Order checks keep lower
            // orders from reading past their Order − 1 wrapped points.
            for (uint i = 0; i < chordLength.Count; ++i)
            {
                uint knotIndex = BasisFunc.dBlendSlim(chordLength[(int)i], 0, ref ders);
                for (int j = 0; j < N.Length; j++) N[j] = 0;
                for (uint j = 0; j < BasisFunc.Order; ++j) N[knotIndex + j] = ders[0, j];

                for (uint j = 0; j < A.Col; ++j)
                {
                    switch (j)
                    {
                        case 0: A[(uint)(i % PosValues.Count), j] += N[j] + N[PosValues.Count]; break;
                        case 1: A[(uint)(i % PosValues.Count), j] += N[j] + (BasisFunc.Order > 2 ? N[PosValues.Count + 1] : 0); break;
                        case 2: A[(uint)(i % PosValues.Count), j] += N[j] + (BasisFunc.Order > 3 ? N[PosValues.Count + 2] : 0); break;
                        default: A[(uint)(i % PosValues.Count), j] += N[j]; break;
                    }
                }
            }

            A = A.GetInverse();

            // D = A^-1 x Q
            Matrix datas = new Matrix((uint)PosValues.Count, 3);
            for (uint i = 0; i < PosValues.Count; ++i)
            {
                datas[i, 0] = PosValues[(int)i].X;
                datas[i, 1] = PosValues[(int)i].Y;
                datas[i, 2] = PosValues[(int)i].Z;
            }

            datas = A * datas;

            // Control point i takes row i % Count, so the Order − 1 trailing control points repeat
            // the first ones and the curve closes on itself.
            for (uint i = 0; i < CtrlPts.Length; ++i)
                CtrlPts[i] = new HVector(datas[(uint)(i % PosValues.Count), 0], datas[(uint)(i % PosValues.Count), 1], datas[(uint)(i % PosValues.Count), 2], 1);

            return this;
        }

        /// <summary>
        /// Global interpolation for an open curve: one control point per data point, parameters
        /// from chord length, and a clamped, averaged knot vector. Row i of the square system is
        /// the basis at parameter i, so the curve passes through every data point at that point's
        /// parameter.
        /// </summary>
        public NurbsCurve LineInterpolation()
        {
            if (CtrlPts.Length != PosValues.Count)
            {
                Array.Resize(ref CtrlPts, PosValues.Count);
                BasisFunc.NumberOfCtrlPoint = (uint)CtrlPts.Length;
            }

            IList<double> chordLength = GetChordLengths();
            SetKnotVectors(chordLength);

            Matrix A = new Matrix((uint)PosValues.Count, (uint)PosValues.Count);
            for (uint i = 0; i < PosValues.Count; ++i)
            {
                double[,] ders = new double[1, BasisFunc.Order];
                uint knotIndex = BasisFunc.dBlendSlim(chordLength[(int)i], 0, ref ders);
                for (uint j = 0; j < BasisFunc.Order; ++j)
                    A[i, knotIndex + j] = ders[0, j];
            }

            A = A.GetInverse();
            Matrix datas = new Matrix((uint)PosValues.Count, 3);
            for (uint i = 0; i < PosValues.Count; ++i)
            {
                datas[i, 0] = PosValues[(int)i].X;
                datas[i, 1] = PosValues[(int)i].Y;
                datas[i, 2] = PosValues[(int)i].Z;
            }

            datas = A * datas;
            for (uint i = 0; i < CtrlPts.Length; ++i)
                CtrlPts[i] = new HVector(datas[i, 0], datas[i, 1], datas[i, 2], 1);

            return this;
        }

        /// <summary>
        /// This builds a clamped knot vector: Order zeros, Order ones, and interior knots that
        /// average Order - 1 consecutive parameters. The parameters 0, 0.2, 0.5, 0.7, 1 give 0,0,0,0,
        /// 0.4667, 1,1,1,1. For order 4, each interior knot averages three parameters.
        /// </summary>
        private void SetKnotVectors(IList<double> chordLength)
        {
            for (int i = 0; i < BasisFunc.Order; i++)
            {
                BasisFunc.Knots[i] = 0;
                BasisFunc.Knots[BasisFunc.Knots.Count - BasisFunc.Order + i] = 1;
            }

            // Count − Order interior knots are written here. With exactly Order points the loop
            // does not run, and the knot vector holds only the clamped ends.
            for (int i = 1; i < chordLength.Count - BasisFunc.Order + 1; ++i)
            {
                BasisFunc.Knots[i + BasisFunc.Order - 1] = 0;
                for (int j = i; j <= i + BasisFunc.Order - 2; ++j)
                    BasisFunc.Knots[i + BasisFunc.Order - 1] += chordLength[j] / (BasisFunc.Order - 1);
            }
        }

        /// <summary>
        /// Produces one parameter per data point: cumulative distances divided by the total. For an
        /// open curve, (0,0,0), (3,0,0), (3,4,0) give 0, 3/7, 1. A closed curve adds the 5-unit
        /// closing segment to the total, giving 0, 0.25, 7/12, so that parameter 1 is the return to
        /// the first point.
        /// </summary>
        private IList<double> GetChordLengths()
        {
            List<double> chordLength = new List<double>();
            chordLength.Add(0); //首个节点值默认为0

            //依次计算每相邻两点间的距离值，并记录为对应节点点的值
            for (int i = 1; i < PosValues.Count; ++i)
            {
                chordLength.Add(chordLength.Last() + (PosValues[i] - PosValues[i - 1]).Length);
            }

            //若为封闭曲线，考虑最后一个点与第一个点间的距离,否则曲线的总长即为最后一个节点的值
            double d = closedloop ? chordLength.Last() + (PosValues[0] - PosValues[PosValues.Count - 1]).Length : chordLength.Last();

            //做归一化处理，即将所有的节点的值映射到[0，1]之间
            for (int i = 0; i < chordLength.Count; ++i)
            {
                chordLength[i] /= d;
            }

            return chordLength;
        }

        /// <summary>
        /// Uses |C'|²|C''|² − (C'·C'')², which equals |C' × C''|², so kappa = |C' × C''| / |C'|³.
        /// Max(0, ...) keeps rounding from producing a negative square-root argument. For example,
        /// dd = 4, aa = 9 and da = 0 give 6 / 8 = 0.75.
        /// </summary>
        public double GetCurvature(double param)
        {
            HVector pos, der, acc;
            d2Position(param, out pos, out der, out acc);

            double dd = der.Dot(der), aa = acc.Dot(acc), da = der.Dot(acc);
            double kappa = Math.Sqrt(Math.Max(0.0, dd * aa - da * da)) / (dd * Math.Sqrt(dd));
            return kappa;
        }

        /// <summary>
        /// Deactivates any active point whose error exceeds three times the mean. With a mean of
        /// 0.2, a point with error 0.7 is dropped and one with 0.5 is kept. This method never
        /// reactivates a point.
        /// </summary>
        protected virtual void CullOutliers(IList<double> fError, IList<bool> active, double avgError)
        {
            for (int i = 0; i < active.Count; ++i)
            {
                if (active[i] && (fError[i] > 3 * avgError))
                {
                    active[i] = false;
                }
            }
        }

        /// <summary>
        /// 曲线上距离最近的坐标值
        /// </summary>
        /// <param name="pos">坐标值</param>
        /// <param name="segments">分段数(曲线上的样本数)</param>
        /// <returns>离pos最近的样本点距离</returns>
        public double DistanceTo(HVector pos, int segments, out double parameter)
        {
            // Samples the parameters i/segments for i from 0 to segments − 1, so the end parameter
            // 1 is never sampled; segments = 4 gives 0, 0.25, 0.5 and 0.75. A segments value of 0
            // or less returns float.MaxValue with parameter 0.
            double dist = float.MaxValue;
            parameter = 0;

            for (int i = 0; i < segments; i++)
            {
                double newDist = (Position((float)(i) / (float)(segments)) - pos).Length;
                if (dist > newDist)
                {
                    dist = newDist;
                    parameter = i / (double)segments;
                }
            }

            return dist;
        }

        /// <summary>
        /// Works in two stages. First, 51 samples at i/50 pick a starting parameter. Then Newton's
        /// method drives f(u) = (pos − C(u))·C'(u) to zero, where the curve point is perpendicular
        /// to pos. It stops when |f| ≤ SingleEpsilon or after 50 iterations, and with no control
        /// points it returns float.MaxValue.
        /// </summary>
        public double DistanceTo(HVector pos, out double parameter)
        {
            double dist = float.MaxValue;
            parameter = 0;

            if (CtrlPts.Length == 0) return dist;

            float segments = 50f;
            //先求出离pos最近的样本点
            for (int i = 0; i <= segments; i++)
            {
                HVector newPos = Position(i / segments);

                double newDist = (newPos - pos).Length;
                if (dist > newDist)
                {
                    dist = newDist;
                    parameter = i / segments;
                }
            }

            double u = parameter, df;
            HVector point = new HVector(0, 0, 0, 1), tangent = new HVector(0, 0, 0, 1), curvature = new HVector(0, 0, 0, 1);
            int iteration = 0;

            do
            {
                d2Position(u, out point, out tangent, out curvature);

                //采用牛顿迭代法迭代	
                df = (pos - point).Dot(tangent);
                // This is f'(u) = −C'·C' + (pos − C)·C''. A zero f' makes the step 0, so u stays
                // where it is until the iteration limit unless f is already small.
                double ddf = -tangent.Dot(tangent) + (pos - point).Dot(curvature);

                dist = (pos - point).Length;
                double tmpu = 0;
                if (ddf != 0.0)
                    tmpu = -df / ddf;

                // A closed curve wraps u back into [0, 1); for example, 1.03 becomes 0.03. An open
                // curve instead stops at whichever end the step would cross.
                if (closedloop)
                {
                    u += tmpu;
                    if (u >= 1.0) u -= 1.0;
                    else if (u < 0.0) u += 1.0;
                }
                else
                {
                    if (u + tmpu >= 1.0)
                    {
                        u = 1.0;
                        break;
                    }

                    if (u + tmpu < 0.0)
                    {
                        u = 0.0;
                        break;
                    }

                    u += tmpu;
                }

            } while (Math.Abs(df) > Constants.SingleEpsilon && ++iteration < segments);

            parameter = u;
            return dist;
        }
        
        public double DistanceTo(Point3D pos, int segments, out double parameter)
        {
            // Point3D form of the sampling overload above, evaluated with GetPoint and with the
            // same sample spacing.
            double dist = float.MaxValue;
            parameter = 0;

            for (int i = 0; i < segments; i++)
            {
                double newDist = (GetPoint((float)(i) / (float)(segments)) - pos).Length;
                if (dist > newDist)
                {
                    dist = newDist;
                    parameter = i / (double)segments;
                }
            }

            return dist;
        }

        public double DistanceTo(Point3D pos, out double parameter)
        {
            // Point3D form of the Newton search above, using GetPoint and Getd2Point. The stopping
            // rules and end handling are the same.
            double dist = float.MaxValue;
            parameter = 0;

            if (CtrlPts.Length == 0) return dist;

            float segments = 50f;
            //先求出离pos最近的样本点
            for (int i = 0; i <= segments; i++)
            {
                Point3D newPos = GetPoint(i / segments);

                double newDist = (newPos - pos).Length;
                if (dist > newDist)
                {
                    dist = newDist;
                    parameter = i / segments;
                }
            }

            double u = parameter, df;
            HVector tangent = new HVector(0, 0, 0, 1), curvature = new HVector(0, 0, 0, 1);
            Point3D point;
            int iteration = 0;

            do
            {
                Getd2Point(u, out point, out tangent, out curvature);

                //采用牛顿迭代法迭代	
                df = (pos - point).Dot(tangent);
                double ddf = -tangent.Dot(tangent) + (pos - point).Dot(curvature);

                dist = (pos - point).Length;
                double tmpu = 0;
                if (ddf != 0.0)
                    tmpu = -df / ddf;

                if (closedloop)
                {
                    u += tmpu;
                    if (u >= 1.0) u -= 1.0;
                    else if (u < 0.0) u += 1.0;
                }
                else
                {
                    if (u + tmpu >= 1.0)
                    {
                        u = 1.0;
                        break;
                    }

                    if (u + tmpu < 0.0)
                    {
                        u = 0.0;
                        break;
                    }

                    u += tmpu;
                }

            } while (Math.Abs(df) > Constants.SingleEpsilon && ++iteration < segments);

            parameter = u;
            return dist;
        }

        /// <summary>
        /// Replaces PosValues with count curve points spaced evenly in parameter from 0 to 1
        /// inclusive; count 5 gives 0, 0.25, 0.5, 0.75 and 1, and any count below Order is raised
        /// to Order. The handlers are unhooked during the rebuild, so clearing and adding do not
        /// refit the curve. The control points stay as they were until the next edit refits through
        /// the new points.
        /// </summary>
        public void ResampleCurve(int count)
        {
            Unsubscribe();
            PosValues.Clear();

            if (count < BasisFunc.Order)
                count = BasisFunc.Order;

            List<IPositionValue> temp = new List<IPositionValue>();
            for (int i = 0; i < count; i++)
            {
                HVector pos = Position(i / (double)(count - 1));
                temp.Add(new NotifyPosValue(pos));
            }
            PosValues.AddRange(temp);
            Subscribe();
        }
    }
}
