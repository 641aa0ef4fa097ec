using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BrileDor.Ceph.Model.Model;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;

namespace BrileDor.Ceph.Model
{
  public abstract class Transformation
  {
    /// <summary>
    /// Function used to calculate translation scale and rotation used for updating TransformGroup to 
    /// match the shape of a specific tooth.  The object will be rendered as a image
    /// </summary>
    public abstract Transform UpdateXForm(Point Tip, Point Root);

    public TransformGroup xForm { get; set; } = new TransformGroup();

    public string Name { get; }
    /// <summary>
    ///  Scale used by object rendering
    /// </summary>
    public Vector Scale { get; set; }

    public Vector Translation { get; set; }

    public double RotateAngle { get; set; }

    public Transformation(string name)
    {
      Name = name;
    }

    public void AddDataSet(Vector scale, Vector translation, double rotateAngle, TransformGroup xform)
    {
      Scale = scale;
      Translation = translation;
       RotateAngle = rotateAngle;

      xForm = xform;
    }
  }
  /// <summary>
  /// Calculate transformation from the Tip and Root positions for the upper 1's 
  /// 
  /// Root is the Endpoint of the FOU-NL Line (Upper Incisor)
  /// </summary>
  public class U1XForm : Transformation
  {
    public U1XForm() : base("U1") { }
   

    public override Transform UpdateXForm(Point Tip, Point Root)
    {
      // Scale is the Tip-Root distance over 100, so the image is drawn as if 100 units tall; a
      // 250-pixel tooth gives 2.5. Equal Tip and Root give 0 and the image collapses to nothing.
      double scaleFactor = Math.Abs((Tip - Root).Length) / 100;
      // Image width in the same 100-unit frame, scaled like the height, so half of it centres the
      // image on the midpoint.
      double resizeXScale = 31.456953642384107 * scaleFactor;
      double resizeYScale = scaleFactor * 100;

      // define the translation point as the midpoint of Tip and Root
      Point translationPt = new Point((Tip.X + Root.X) / 2, (Tip.Y + Root.Y) / 2);

      // Shifts the centre sideways by a fixed fraction of the scaled image so the drawn axis lies
      // on the traced line.
      double translateXShift = translationPt.X + (2.06953642384106 * scaleFactor);

      // Atan2 gives the Tip-to-Root direction in degrees; the 90 turns an upright image onto that
      // line. Tip straight above Root (Root.Y > Tip.Y on screen) gives 90 + 90 = 180.
      double rotationAngle = 90.0 + Utilities.Rad2Deg( Math.Atan2(Root.Y - Tip.Y, Root.X - Tip.X));

      // The following statement is a hack to tune the different image in the svg file
      rotationAngle = rotationAngle + 4.0;


      // Children apply in order: scale about the origin, move so the image centre sits at the
      // midpoint, then rotate about that midpoint. Reordering changes where the image lands.
      TransformGroup xform = new TransformGroup();
      xform.Children.Add(new ScaleTransform(scaleFactor, scaleFactor));
      // Subtracts half the scaled width and height so the image centre, not its top-left corner,
      // lands on the midpoint.
      xform.Children.Add(new TranslateTransform(translateXShift - (resizeXScale * .5), translationPt.Y - (resizeYScale * .5)));
      // Rotation centre is the midpoint of Tip and Root, so turning never moves the image off the
      // traced line.
      xform.Children.Add(new RotateTransform(rotationAngle, translationPt.X, translationPt.Y));

      // Stores the pieces alongside the group so callers can read scale, shift and angle without
      // pulling apart the transform.
      AddDataSet(new Vector(scaleFactor, scaleFactor), new Vector(translateXShift, translationPt.Y), rotationAngle, xform );

      return xform;
    }
  }
  /// <summary>
  /// Calculate transformation from the Tip and Root positions for the lower 1's 
  /// 
  /// Root is the Endpoint of the FOU-NL Line (Lower Incisor)
  /// </summary>
  public class L1XForm : Transformation
  {
    public L1XForm() : base("L1") { }



    public override Transform UpdateXForm(Point Tip, Point Root)
    {

      double scaleFactor = Math.Abs((Tip - Root).Length) / 100;
      double resizeXScale = 31.456953642384107 * scaleFactor;
      double resizeYScale = scaleFactor * 100;

      // define the translation point as the midpoint of Tip and Root
      Point translationPt = new Point((Tip.X + Root.X) / 2, (Tip.Y + Root.Y) / 2);

      double translateXShift = translationPt.X + (2.06953642384106 * scaleFactor);


      // The vector runs Root to Tip, the reverse of U1, so the lower image is turned 180 degrees
      // from the upper one for the same line.
      double rotationAngle = 90.0 + (Math.Atan2(Tip.Y - Root.Y, Tip.X - Root.X) * (180.0 / Math.PI));

      // The following statement is a hack to tune the different image in the svg file
      rotationAngle = rotationAngle - 3.0;


      TransformGroup xform = new TransformGroup();
      xform.Children.Add(new ScaleTransform(scaleFactor, scaleFactor));
      xform.Children.Add(new TranslateTransform(translateXShift - (resizeXScale * .5), translationPt.Y - (resizeYScale * .5)));
      xform.Children.Add(new RotateTransform(rotationAngle, translationPt.X, translationPt.Y));

      AddDataSet(new Vector(scaleFactor, scaleFactor), new Vector( translateXShift, translationPt.Y), rotationAngle, xform);

      return xform;
    }
  }
  /// <summary>
  /// Calculate transformation from the Tip and Root positions for the upper 6's 
  /// 
  /// Root is the Tip of the C(6) - C(5) Curve
  /// Tip is calculated by P6-T-RGn Line Included Angle Bisector
  /// </summary>
  public class U6XForm : Transformation
  {
    public U6XForm() : base("U6") { }
   

    public override Transform UpdateXForm(Point Tip, Point Root)
    {

      double scaleFactor = Math.Abs((Tip - Root).Length) / 100;
      // Molar image is wider than the incisor one, hence a different width ratio.
      double resizeXScale = 52.980132450331126 * scaleFactor;
      double resizeYScale = scaleFactor * 100;

      // define the translation point as the midpoint of Tip and Root
      Point translationPt = new Point((Tip.X + Root.X) / 2, (Tip.Y + Root.Y) / 2);

      // Unlike the incisors, the molar centre is shifted the other way, toward smaller X.
      double translateXShift = translationPt.X - (9.271523178807946 * scaleFactor);


      double rotationAngle = 90.0 + (Math.Atan2(Root.Y - Tip.Y, Root.X - Tip.X) * (180.0 / Math.PI));

      // The following statement is a hack to tune the different image in the svg file
      rotationAngle = rotationAngle + 4.0;


      TransformGroup xform = new TransformGroup();
      xform.Children.Add(new ScaleTransform(scaleFactor, scaleFactor));
      xform.Children.Add(new TranslateTransform(translateXShift - (resizeXScale * .5), translationPt.Y - (resizeYScale * .5)));
      xform.Children.Add(new RotateTransform(rotationAngle, translationPt.X, translationPt.Y));

      AddDataSet(new Vector(scaleFactor, scaleFactor), new Vector(translateXShift, translationPt.Y), rotationAngle, xform );
      return xform;
    }
  }
  /// <summary>
  /// Calculate transformation from the Tip and Root positions for the lower 6's 
  /// 
  /// Root is the Tip of the C(6) - C(5) Curve
  /// Tip is calculated by P6-T-RGn Line Included Angle Bisector
  /// </summary>
  public class L6XForm : Transformation
  {
    public L6XForm() : base("L6") { }
   

    public override Transform UpdateXForm(Point Tip, Point Root)
    {

      double scaleFactor = Math.Abs((Tip - Root).Length) / 100;
      double resizeXScale = 52.980132450331126 * scaleFactor;
      double resizeYScale = scaleFactor * 100;

      // define the translation point as the midpoint of Tip and Root
      Point translationPt = new Point((Tip.X + Root.X) / 2, (Tip.Y + Root.Y) / 2);

      double translateXShift = translationPt.X - (9.271523178807946 * scaleFactor);


      // Root-to-Tip direction, the reverse of U6, matching the L1 convention.
      double rotationAngle = 90.0 + (Math.Atan2(Tip.Y - Root.Y, Tip.X - Root.X) * (180.0 / Math.PI));

      // The following statement is a hack to tune the different image in the svg file
      rotationAngle = rotationAngle - 5.0;


      TransformGroup xform = new TransformGroup();
      xform.Children.Add(new ScaleTransform(scaleFactor, scaleFactor));
      xform.Children.Add(new TranslateTransform(translateXShift - (resizeXScale * .5), translationPt.Y - (resizeYScale * .5)));
      xform.Children.Add(new RotateTransform(rotationAngle, translationPt.X, translationPt.Y));

      AddDataSet(new Vector(scaleFactor, scaleFactor), new Vector(translateXShift, translationPt.Y), rotationAngle, xform);

      return xform;
    }
  }
  /// <summary>
  /// Calculate transformation from the Tip and Root positions for the upper U1's in the palate region 
  /// 
  /// Root is the point fLA
  /// Tip is calculated as the x-section of C(1)
  /// </summary>
  public class PAU1XForm : Transformation
  {
    public PAU1XForm() : base("PA U1") { }

    public override Transform UpdateXForm(Point Tip, Point Root)
    {

      double scaleFactor = Math.Abs((Tip - Root).Length) / 100;
      double resizeXScale = 39.882697947214076 * scaleFactor;
      double resizeYScale = scaleFactor * 100;

      // define the translation point as the midpoint of Tip and Root
      Point translationPt = new Point((Tip.X + Root.X) / 2, (Tip.Y + Root.Y) / 2);

      // No sideways shift for the palate-region incisors; the stored shift equals the midpoint X.
      double translateXShift = translationPt.X;


      double rotationAngle = 90.0 + Utilities.Rad2Deg(Math.Atan2(Root.Y - Tip.Y, Root.X - Tip.X));

      
      TransformGroup xform = new TransformGroup();
      xform.Children.Add(new ScaleTransform(scaleFactor, scaleFactor));
      // Uses translationPt.X directly; the same value as translateXShift here.
      xform.Children.Add(new TranslateTransform(translationPt.X - (resizeXScale * .5), translationPt.Y - (resizeYScale * .5)));
      xform.Children.Add(new RotateTransform(rotationAngle, translationPt.X, translationPt.Y));

      AddDataSet(new Vector(scaleFactor, scaleFactor), new Vector(translateXShift, translationPt.Y), rotationAngle, xform);

      return xform;
    }
  }
  /// <summary>
  /// Calculate transformation from the Tip and Root positions for the lower L1's in the palate region 
  /// 
  /// Root is the point fLA
  /// Tip is calculated as the x-section of C(1)
  /// </summary>
  public class PAL1XForm : Transformation
  {
    public PAL1XForm() : base("PA L1") { }
        


    public override Transform UpdateXForm(Point Tip, Point Root)
    {

      double scaleFactor = Math.Abs((Tip - Root).Length) / 100;
      double resizeXScale = 39.762611275964396 * scaleFactor;
      double resizeYScale = scaleFactor * 100;

      // define the translation point as the midpoint of Tip and Root
      Point translationPt = new Point((Tip.X + Root.X) / 2, (Tip.Y + Root.Y) / 2);

      double translateXShift = translationPt.X;


      double rotationAngle = 90.0 + (Math.Atan2(Tip.Y - Root.Y, Tip.X - Root.X) * (180.0 / Math.PI));


      TransformGroup xform = new TransformGroup();
      xform.Children.Add(new ScaleTransform(scaleFactor, scaleFactor));
      xform.Children.Add(new TranslateTransform(translationPt.X - (resizeXScale * .5), translationPt.Y - (resizeYScale * .5)));
      xform.Children.Add(new RotateTransform(rotationAngle, translationPt.X, translationPt.Y));

      AddDataSet(new Vector(scaleFactor, scaleFactor), new Vector( translateXShift, translationPt.Y), rotationAngle, xform);

      return xform;
    }
  }
  /// <summary>
  /// Calculate transformation from the lingual and buccal positions for the upper U6's 
  /// 
  /// lingual is the intersection of the  C(6),  C(5) Curve 
  /// buccal is the intersection PT Line with the RGn - T-P6 Line Bisector
  /// </summary>
  public class PAU6XForm : Transformation
  {
    public PAU6XForm(string n ) : base(n) { }

    public override Transform UpdateXForm(Point lingual, Point buccal)
    {
      // Scale comes from the lingual-buccal distance, the molar width in this view, instead of a
      // tip-root length.
      double scaleFactor = Math.Abs((lingual - buccal).Length) / 100;
      double resizeXScale = 83.06709265175719 * scaleFactor;
      double resizeYScale = scaleFactor * 100;

      // define the translation point as the midpoint of lingual and buccal
      Point translationPt = new Point((lingual.X + buccal.X) / 2, (lingual.Y + buccal.Y) / 2);

      // No 90-degree offset here: the image axis is laid along the lingual-buccal line itself.
      double rotationAngle = ( Math.Atan2(lingual.Y - buccal.Y, lingual.X - buccal.X) * (180.0 / Math.PI));

      double translateXShift = translationPt.X;

      TransformGroup xform = new TransformGroup();
      xform.Children.Add(new ScaleTransform(scaleFactor, scaleFactor));
      // Width and height halves are used in swapped places compared with the other classes,
      // matching an image lying along the lingual-buccal line.
      xform.Children.Add(new TranslateTransform(translateXShift - (resizeYScale  * .5), translationPt.Y - (resizeXScale * .5)));


        // Right-side names keep the raw angle; every other name is turned 180 degrees so the left
        // image mirrors the right. The match depends on the name passed to the constructor.
        if (Name.Contains("U6R"))
        {
            xform.Children.Add(new RotateTransform(rotationAngle, translationPt.X, translationPt.Y));
        }
        else
        {
            rotationAngle = 180 + rotationAngle;
            xform.Children.Add(new RotateTransform(rotationAngle, translationPt.X, translationPt.Y));
        }
    

      AddDataSet(new Vector(scaleFactor, scaleFactor), new Vector( translateXShift, translationPt.Y), rotationAngle, xform);

      return xform;
    }
  }
  /// <summary>
  /// Calculate transformation from the lingual and buccal positions for the lower L6's 
  /// 
  /// lingual is the intersection of the  C(6),  C(5) Curve 
  /// buccal is the intersection PT Line with the RGn - T-P6 Line Bisector
  /// </summary>
  public class PAL6XForm : Transformation
  {
    public PAL6XForm(string n): base(n) { }

    public override Transform UpdateXForm(Point lingual, Point buccal)
    {
      double scaleFactor = Math.Abs((lingual - buccal).Length) / 100;
      double resizeXScale = 83.22784810126582 * scaleFactor;
      double resizeYScale = scaleFactor * 100;

      // define the translation point as the midpoint of lingual and buccal
      Point translationPt = new Point((lingual.X + buccal.X) / 2, (lingual.Y + buccal.Y) / 2);


      double translateXShift = translationPt.X;
      double rotationAngle = (Math.Atan2(lingual.Y - buccal.Y, lingual.X - buccal.X) * (180.0 / Math.PI));

      TransformGroup xform = new TransformGroup();
      xform.Children.Add(new ScaleTransform(scaleFactor, scaleFactor));
      xform.Children.Add(new TranslateTransform(translateXShift - (resizeYScale * .5), translationPt.Y - (resizeXScale * .5)));

        // Same right/left split as the upper molar, keyed on "L6R" in the name.
        if (Name.Contains("L6R"))
        {
            xform.Children.Add(new RotateTransform(rotationAngle, translationPt.X, translationPt.Y));
        }
        else
        {

            rotationAngle = 180 + rotationAngle;
            xform.Children.Add(new RotateTransform(rotationAngle, translationPt.X, translationPt.Y));
        }

        AddDataSet(new Vector(scaleFactor, scaleFactor), new Vector(translateXShift, translationPt.Y), rotationAngle, xform);

      return xform;
    }
  }
}
