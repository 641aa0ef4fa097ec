/*
 * Contract for controls that pick points in a 3D view, bracketed by startMeasure and endMeasure.
 */
using System.Windows;
using System.Windows.Media;

namespace Orthodontic_Archiving.Controls
{
    internal interface ISelectionControl
    {
        void startMeasure();

        void endMeasure();

        /// <summary>
        /// 選點
        /// </summary>
        void SelectPt(Point pt);

        /// <summary>
        /// 相交時回傳HitTestResultBehavior
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        HitTestResultBehavior ResultCallback_SelectPt(HitTestResult result);
    }
}
