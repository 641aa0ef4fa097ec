/*
 * Generates eleven control points for one side of the face contour from the J, AG and Z landmarks,
 * choosing the side from letters in J's name. It builds, in turn, a start point offset from J, a
 * point 150 above it, an upper leg scaled from the AG offset, and a lower leg following the J-to-Z
 * direction. interpolationPtsInLine then subdivides both legs. Most control point names use the
 * second character of J's name, so that name needs at least two characters.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;

namespace BrileDor.Ceph.Model
{
    public class PAFaceContourCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PAFaceContourCurve(Landmark J, Landmark AG, Landmark Z)
        {
            // By default Pt0 sits 100 units toward larger X and 30 below J. A name containing "R"
            // moves it 100 units to the smaller-X side instead.
            Point Pt0 = new Point(J.Pos.X + 100, J.Pos.Y + 30);
            Point Pt1 = new Point(AG.Pos.X - 50, J.Pos.Y - 50);

            // DigV runs from AG to a point 100 beyond Pt0 horizontally, and 0.66 of it sets where
            // the upper leg ends.
            Vector DigV = new Point(Pt0.X + 100, Pt0.Y) - AG.Pos;
            if(J.Name.Contains("R"))
            {
                Pt0.X = J.Pos.X - 100;
                Pt1.X = AG.Pos.X + 50;
                DigV = new Point(Pt0.X-100,Pt0.Y)-AG.Pos;
            }
            Point PFC03 = new Point(Pt0.X, Pt0.Y - 150);
            Point PFC04 = PFC03+DigV*0.66;
            // This test checks "L" while the one above checks "R". A name containing neither
            // letter therefore keeps the default Pt0 but takes the else branch here and the later
            // R-side list.
            if(J.Name.Contains("L"))
            {
                PFC04.X+=50;
            }
            else
            {
                PFC04.X-=50;
            }
            Point[] PFC05 = MathFunctions.interpolationPtsInLine(PFC03, PFC04, 4);
            Point PFC08 = PFC04 +(Z.Pos-J.Pos)*0.66;
            // PFC08 is kept above Z: if it would land at a larger Y than Z, it is reset to 100
            // units above Z. Example: Z.Y 800 and PFC08.Y 820 gives 700.
            if(PFC08.Y>Z.Y)
            {
                PFC08.Y = Z.Y - 100;
            }
            Point[] PFC09 = MathFunctions.interpolationPtsInLine(PFC04, PFC08, 4);
            // Both branches add the same eleven slots; indices 0 to 3 of each interpolation result
            // are read. The L side moves the second lower-leg point 10 toward smaller X and the
            // last upper-leg point 50 toward smaller X, and the other side mirrors both shifts.
            if (J.Name.Contains("L"))
            {
                PFC09[1].X -= 10;
                ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "01", new Point(Pt0.X - 30, Pt0.Y - 30)));
                ControlPoints.Add(new Landmark("PAJCL03", Pt0));
                ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "03", new Point(PFC03.X, PFC03.Y)));
                ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "04", new Point(PFC05[0].X, PFC05[0].Y)));
                ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "05", new Point(PFC05[1].X, PFC05[1].Y)));
                ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "06", new Point(PFC05[2].X, PFC05[2].Y)));
                ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "07", new Point(PFC05[3].X - 50, PFC05[3].Y)));
                ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "08", new Point(PFC09[0].X, PFC09[0].Y)));
                ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "09", new Point(PFC09[1].X, PFC09[1].Y)));
                ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "10", new Point(PFC09[2].X, PFC09[2].Y )));
                ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "11", new Point(PFC09[3].X , PFC09[3].Y + 0)));
                return;
            }
            PFC09[1].X += 10;
            ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "01", new Point(Pt0.X + 30, Pt0.Y - 30)));
            // PAJCR03 and PAJCL03 are the names PAJawContourCurve gives its end points, while the
            // other names here are built from J's second character.
            ControlPoints.Add(new Landmark("PAJCR03", Pt0));
            ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "03", new Point(PFC03.X, PFC03.Y)));
            ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "04", new Point(PFC05[0].X, PFC05[0].Y)));
            ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "05", new Point(PFC05[1].X, PFC05[1].Y)));
            ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "06", new Point(PFC05[2].X, PFC05[2].Y)));
            ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "07", new Point(PFC05[3].X + 50, PFC05[3].Y )));
            ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "08", new Point(PFC09[0].X, PFC09[0].Y)));
            ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "09", new Point(PFC09[1].X, PFC09[1].Y)));
            ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "10", new Point(PFC09[2].X, PFC09[2].Y)));
            ControlPoints.Add(new Landmark("PAFC" + J.Name.Substring(1, 1) + "11", new Point(PFC09[3].X , PFC09[3].Y + 0)));
        }
    }
}
