using System.Collections.Generic;
using System.Linq;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Tessellation
{
    /// <summary>
    /// Генератор разметочной линии начинающийся из заданной точки
    /// и заканчивающейся в определенной
    /// Интервал между точками уменьшается до идеального для
    /// обеспечения целостности объекта
    /// </summary>
    internal class LineNetwork
    {
        /// <summary>
        /// Разметочная линия
        /// </summary>
        public IList<Point2D> Nodes { get; }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="begin">Начало</param>
        /// <param name="iterval0">Расстояние приращения по оси с началом в begin</param>
        /// <param name="finish">Конец</param>
        /// <param name="iterval1">Расстояние приращения по оси с началом в finish</param>
        /// <param name="ideal">Дискретность по умолчанию </param>
        public LineNetwork(Point2D begin, double iterval0, Point2D finish, double iterval1, double ideal)
        {
            Nodes = new List<Point2D>();
            // Steps above ideal shrink by a third and steps below grow by a third, never passing
            // ideal; for ideal 1 a step of 3 becomes 2, then 1.332, then 1.
            double determ(double iterval)
            {
                if (iterval > ideal)
                    iterval = iterval * 0.666>=ideal? iterval * 0.666: ideal;
                else if (iterval < ideal)
                    iterval = iterval * 1.333<=ideal? iterval * 1.333: ideal;
                return iterval;
            }
            // A step of zero or less falls back to the ideal spacing.
            if (iterval0 <= 0) iterval0 = ideal;
            if (iterval1 <= 0) iterval1 = ideal;
            double length = (finish - begin).Length;
            List<double> left = new List<double>() { 0 };
            List<double> right= new List<double>() { length };
            iterval0 = determ(iterval0);
            iterval1 = determ(iterval1);
            // Points are added from both ends toward the middle while the gap left is wider than
            // both next steps plus one ideal step.
            while (right.Last() - left.Last() > iterval0 + iterval1 + ideal)
            {
                left.Add(left.Last() + iterval0);
                right.Add(right.Last() - iterval1);

                iterval0 = determ(iterval0);
                iterval1 = determ(iterval1);
            }
            // A wide remaining gap gets one point in the middle; a narrow one is left as is.
            if (right.Last() - left.Last() > 0.75 * (iterval0 + iterval1))
                left.Add(0.5 * (left.Last() + right.Last()));

            // The right list descends from the end, so it is sorted before joining to give points
            // in order from begin to finish.
            left.AddRange(right.OrderBy(o => o));

            foreach(var cur in left)
            {
                Nodes.Add(begin + cur * (finish-begin).Normal);
            }
        }
    }
}
