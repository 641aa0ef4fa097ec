/*
 * Holds a flat set of public parameter fields with no methods or constructor, so each field starts
 * at its type's default of zero, false or null until a caller assigns it. The fields are grouped
 * by name: work coordinates and axes, tool sizes and feeds, safe heights, numbered spare slots,
 * then the Drill, Profile, DepthHelix, side cut, AdjustFeed, Cycloid and lead-in/out groups, and
 * finally counters with their lists. Nothing in the class checks ranges or keeps related fields
 * consistent.
 */
using System.Collections.Generic;

namespace FormDll
{
    public class CAMParClass
    {
        /// <summary>
        /// Like every bool field here, this reads false until set, because the class has no
        /// initialisers.
        /// </summary>
        public bool HasToolPathFalg;
        public bool OutputChecked;
        public int FunctionStyle;
        /// <summary>
        /// String fields such as this one start as null, not empty, so a caller that trims or
        /// compares them must assign a value first.
        /// </summary>
        public string SerialName;
        public int G54_59Kind;
        public string WorkCoordName;
        public bool HasPlaneFlag;
        /// <summary>
        /// The origin and the plane normal are each kept as three loose doubles rather than a
        /// Point3D or Vector3D. A new CAMParClass puts the origin at 0,0,0 and has a zero-length
        /// normal.
        /// </summary>
        public double OriginXCoord;
        public double OriginYCoord;
        public double OriginZCoord;
        public double PlaneNormalX;
        public double PlaneNormalY;
        public double PlaneNormalZ;
        /// <summary>
        /// The three work axes take nine doubles, three components per axis. The class neither
        /// normalises them nor checks that they are perpendicular, so all nine being zero is a
        /// valid state here.
        /// </summary>
        public double WorkXAxis_XDir;
        public double WorkXAxis_YDir;
        public double WorkXAxis_ZDir;
        public double WorkYAxis_XDir;
        public double WorkYAxis_YDir;
        public double WorkYAxis_ZDir;
        public double WorkZAxis_XDir;
        public double WorkZAxis_YDir;
        public double WorkZAxis_ZDir;
        public double FourthAxisRotZHeight;
        public int FourthAxisName;
        public int ToolKitNo;
        public int ToolLengthNo;
        public int ToolCompNo;
        public int ToolKind;
        public int UsageToolLibraryOrSlot;
        public int ToolLibraryNdx;
        public int TempPauseM01Output;
        public int ToolCutDirectionIndex;
        public double ToolDiameter;
        public double ToolBottomRadius;
        public double ToolFeedRateXY;
        public double ToolFeedRateZ;
        public double ToolSpindle;
        public double ToolTaperAngle;
        public double ToolEfficientLength;
        public double ToolShoulderLength;
        public double ToolArborLength;
        public double ToolArborDiameter;
        public double ToolHolderLength;
        public double ToolHolderDiameter;
        public double ToolSawDiameter;
        public double ToolSawWidth;
        public double SideDrillMillRefAxisLength;
        public string ToolAliasName;
        public double NCModifyX;
        public double NCModifyY;
        public double NCModifyStartZValue;
        public double NCModifyZDepth;
        public double StartCrossSafeHeight;
        public double MediumCrossSafeHeight;
        public double FinalCrossSafeHeight;
        public int UsageFaceSecondRotAngleState;
        public double FaceSecondRotAngle;
        public string SpecialMCode1;
        public string SpecialMCode2;
        /// <summary>
        /// These are thirty numbered doubles, GlobalVPar01 to GlobalVPar30, with no array behind
        /// them, so any code that walks them has to name each field.
        /// </summary>
        public double GlobalVPar01;
        public double GlobalVPar02;
        public double GlobalVPar03;
        public double GlobalVPar04;
        public double GlobalVPar05;
        public double GlobalVPar06;
        public double GlobalVPar07;
        public double GlobalVPar08;
        public double GlobalVPar09;
        public double GlobalVPar10;
        public double GlobalVPar11;
        public double GlobalVPar12;
        public double GlobalVPar13;
        public double GlobalVPar14;
        public double GlobalVPar15;
        public double GlobalVPar16;
        public double GlobalVPar17;
        public double GlobalVPar18;
        public double GlobalVPar19;
        public double GlobalVPar20;
        public double GlobalVPar21;
        public double GlobalVPar22;
        public double GlobalVPar23;
        public double GlobalVPar24;
        public double GlobalVPar25;
        public double GlobalVPar26;
        public double GlobalVPar27;
        public double GlobalVPar28;
        public double GlobalVPar29;
        public double GlobalVPar30;
        /// <summary>
        /// These are five numbered string slots, SVar01 to SVar05, each null until assigned.
        /// </summary>
        public string SVar01;
        public string SVar02;
        public string SVar03;
        public string SVar04;
        public string SVar05;
        public int DrillFunctionStyle;
        public int DrillReturnPoint;
        public double DrillSafeHeight;
        public double DrillClearance;
        public double DrillStartZValue;
        public double DrillZCutDepth;
        public double DrillR;
        public double DrillQ;
        public double DrillPauseTime;
        public double DrillOffsetQ;
        public double DrillPitch;
        public double DrillUseZValueRespitive;
        public int DrillCycleTitleOutput;
        public int DrillCutAssistOutputStyle;
        public int DrillTempPauseM01Output;
        /// <summary>
        /// This is a plain int with no range check, so any value can be stored, including the 0 of
        /// a fresh object.
        /// </summary>
        public int ProfileG4142;
        public double ProfileAllowance;
        public double ProfileMoveSafeHeight;
        public double ProfileZStartCoordinate;
        public double ProfileClearence;
        public double ProfileTotalDepth;
        public double ProfileDepthOneCut;
        public double ProfileDepthLastCut;
        public int ProfileCutAssistOutputStyle;
        public double ProfileFeedRateLeadIn;
        public double ProfileFeedRateLeadOut;
        public double ProfileLeadInDistance;
        public double ProfileLeadInDirection;
        public double ProfileLeadOutDistance;
        public double ProfileLeadOutDirection;
        public int ProfileUsageLeadInStyle;
        public int ProfileUsageLeadOutStyle;
        public int ProfileHelixRingCount;
        public double ProfileHelixRadius;
        public double ProfileDowngradeAngle;
        public double ProfileLeadInArcRadius;
        public double ProfileLeadInArcDAngle;
        public double ProfileLeadOutArcRadius;
        public double ProfileLeadOutArcDAngle;
        public int ProfileG00toCutDepth;
        public int ProfileOpenLoopZigZag;
        public int ProfileZLevelStyle;
        public double DepthHelixContractionOrExpansionPathPrecision;
        public double DepthHelixContractionOrExpansionAngle;
        public int DepthHelixMakeThreadPathReverse;
        public int DepthHelixMakeThread;
        public int AlongPathZCutStyle;
        public int AroundOneCycleAtBottom;
        public int DepthHelixInOutUsageArc;
        public double DepthHelixInOutPositionDistance;
        public double TStyleToolBackFeedPercent;
        public double MaterialWidth;
        public double SideOneCut;
        public double SideFinalCut;
        public int MaterialCutSinglePositionStyle;
        public int SideCutPathStyle;
        public int OnLineG4142Select;
        public double CutPointUsageDrillZDepthAddAmount;
        public double ClosePathOverlapLength;
        public int UsageAdjustFeed;
        public double MinAdjustFeedLength;
        public double AdjustFeedRation;
        public double AdjustFeedCritialAngle;
        /// <summary>
        /// Five radius and ratio pairs, numbered 1 to 5, are stored as ten separate fields. The
        /// class does not sort the radii or require them to grow, so their order is whatever the
        /// caller sets.
        /// </summary>
        public double AdjustFeedCritialRadius1;
        public double AdjustFeedRationR1;
        public double AdjustFeedCritialRadius2;
        public double AdjustFeedRationR2;
        public double AdjustFeedCritialRadius3;
        public double AdjustFeedRationR3;
        public double AdjustFeedCritialRadius4;
        public double AdjustFeedRationR4;
        public double AdjustFeedCritialRadius5;
        public double AdjustFeedRationR5;
        public int UsageCycloidFunction;
        public double CycloidPitch;
        public double CycloidHelixRadius;
        public double CycloidHelixCount;
        public double CycloidRadius;
        public double CycloidStartPtHelixEntry;
        public double CycloidLoopDir;
        public double UsageLeadInOutFeedrateAdjust;
        public double LeadInSegment1;
        public double LeadInSegment2;
        public double LeadInSegment3;
        public double LeadOutSegment1;
        public double LeadOutSegment2;
        public double LeadOutSegment3;
        public double CutEntryLength;
        public double CutOutLength;
        /// <summary>
        /// Five int counters sit apart from the lists below, and nothing in the class ties them to
        /// a list's Count. ParNormalVector has no counter of its own.
        /// </summary>
        public int iSelCylinderAxis;
        public int iSelLine;
        public int iExecutedPathLine;
        public int iConatinLine;
        public int iAvoidLine;
        /// <summary>
        /// All six lists are null on a new object, so calling Add or Count on one throws
        /// NullReferenceException until a list is assigned. Only this list holds CylinderAxisClass
        /// items; the other five hold GCODE.
        /// </summary>
        public List<CylinderAxisClass> ParSelCylinderAxis;
        public List<GCODE> ParSelLine;
        public List<GCODE> ParExecutedPathLine;
        public List<GCODE> ParConatinLine;
        public List<GCODE> ParAvoidLine;
        public List<GCODE> ParNormalVector;
    }
}
