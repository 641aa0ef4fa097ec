/*
 * Derives zygomatic ridge control points from the Orbit, KR and Temporale landmarks, ordered by
 * the labels array from Or through KR to beyond Temporale. Three helper positions are computed
 * first: mid1 on the KR-to-Orbit line, mid2 on the KR-to-Temporale line, and Z7Minus beside Orbit.
 * Each label then lands on a supplied landmark, on a helper, or at a fraction along a line. Some
 * points also get a small rotation or a fixed millimetre offset scaled by PixelsperMM.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrileDor.MathLib;

namespace BrileDor.Ceph.Model
{
    public class ZygometicRidgeCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        Landmark[] Templete = new Landmark[]
            {
                new Landmark("Z0",new System.Windows.Point(-9.16666666666667 ,-54.7222222222222)),
                new Landmark("Temporale",new System.Windows.Point( -10.2777777777778,-49.7222222222222)),
                new Landmark("Z2",new System.Windows.Point( -12.5, -39.7222222222222)),
                new Landmark("Z3",new System.Windows.Point( -8.05555555555556, -19.1666666666667)),
                new Landmark("Z4",new System.Windows.Point( -6.38888888888889,-9.44444444444444)),
                new Landmark("KR",new System.Windows.Point(0,0)),
                new Landmark("Z6",new System.Windows.Point( 5, -6.11111111111111)),
                new Landmark("Z7",new System.Windows.Point( 6.66666666666667, -22.7777777777778)),
                new Landmark("Or",new System.Windows.Point( 5.83333333333333,-21.9444444444444))
            };

        public ZygometicRidgeCurve(Landmark Orbit, Landmark KR, Landmark Temporale, Landmark Porion, double PixelsperMM)
        {
            // This order is the order of ControlPoints.
            var labels = new string[] { "Or", "Z7", "Z66", "Z6", "Z55",
                "KR", "Z44", "Z4", "Z3", "Z2", "Temporale", "Z0" };

            // The unit direction and length from KR to Temporale drive Z4, Z3, Z2 and Z0. Example
            // with KR (0,0), Temporale (0,−500) and PixelsperMM 10: Z4 = (−20,−125), Z3 =
            // (−20,−200), Z2 = (−20,−400), Z0 = (10,−550).
            var vec = Temporale.Pos - KR.Pos;
            var dis = vec.Length;
            vec.Normalize();

            var midvec = Orbit.Pos - KR.Pos;
            var midDistance = midvec.Length;
            midvec.Normalize();
            // 40% from KR toward Orbit, then shifted 2 mm along +X; this point becomes Z6.
            var mid1 = KR.Pos + 0.4 * midDistance * midvec;
            mid1.Offset(2 * PixelsperMM, 0);

            var mid2 = KR.Pos + 0.25 * dis * vec;
            mid2.Offset(-2 * PixelsperMM, 0);

            var Z7Minus = Orbit.Pos;
            // Z7 is Orbit moved 3 mm along +X and 1 mm along −Y.
            Z7Minus.Offset(3 * PixelsperMM, -1 * PixelsperMM);

            foreach (var label in labels)
            {
                Landmark cp;
                if(label == "Or")
                {
                    cp = Orbit;
                }
                else if(label == "Z7")
                {
                    cp = new Landmark(label, Z7Minus);
                }
                else if (label == "Z66")
                {
                    //Z7ーとZ6ーを利用して求める
                    var vZ7toZ6 = Z7Minus - mid1;
                    // Turning the mid1-to-Z7 vector by Deg2Rad(5) moves the halfway point off the
                    // straight chord.
                    vZ7toZ6 = MathFunctions.AffineVector(vZ7toZ6, Utilities.Deg2Rad(5));
                    cp = new Landmark(label,mid1 + 0.5 * vZ7toZ6);
                }
                else if(label == "Z6")
                {
                    cp = new Landmark(label, mid1);
                }
                else if(label == "Z55")
                {
                    // Z55 lies halfway from KR toward mid1, with that vector turned by
                    // Deg2Rad(10).
                    var vMid1ToKR = mid1 - KR.Pos;
                    vMid1ToKR = MathFunctions.AffineVector(vMid1ToKR, Utilities.Deg2Rad(10));
                    cp = new Landmark(label, KR.Pos + 0.5 * vMid1ToKR);
                }
                else if(label == "KR")
                {
                    cp = KR;
                }
                else if(label == "Z44")
                {
                    // Z44 lies halfway from mid2 toward KR, with that vector turned by Deg2Rad(5).
                    var vMid2ToKR = KR.Pos - mid2;
                    vMid2ToKR = MathFunctions.AffineVector(vMid2ToKR, Utilities.Deg2Rad(5));
                    cp = new Landmark(label, mid2 + 0.5 * vMid2ToKR);
                }
                else if(label == "Z4")
                {
                    cp = new Landmark(label, mid2);
                }
                else if(label == "Z3")
                {
                    var Z3 = KR.Pos + 0.4 * dis * vec;
                    Z3.Offset(-2 * PixelsperMM, 0);
                    cp = new Landmark(label, Z3);
                }
                else if(label == "Z2")
                {
                    var Z2 = KR.Pos + 0.8 * dis * vec;
                    Z2.Offset(-2 * PixelsperMM, 0);
                    cp = new Landmark(label, Z2);
                }
                else if(label == "Temporale")
                {
                    cp = Temporale;
                }
                else
                {
                    //label == "Z0"
                    var Z0temp = Temporale.Pos + 0.1 * dis * vec;
                    // Z0 continues past Temporale by 10% of the KR–Temporale distance, then 1 mm
                    // along +X.
                    Z0temp.Offset(1 * PixelsperMM, 0);
                    cp = new Landmark(label, Z0temp);
                } 
                this.ControlPoints.Add(cp);
            }
        }
    }
}
