/*
 * Holds the settings for one bracket: assigning Coord or Pos derives the ratio properties from the
 * enum value, and public fields carry default dimensions that callers may overwrite. The ratios
 * stay 0 until the matching setter runs, so set Coord and Pos before reading them.
 */
using System;

namespace BrileDor.Geometry.BracketDeformer
{
    public class BracketParameter
    {

        private BrackerElement.Coordinate coord;
        private BrackerElement.Position pos;

        /// <summary>
        /// The ratio properties have private setters, and the Coord and Pos setters are the only
        /// places that change them after this constructor sets them to 0.
        /// </summary>
        public BracketParameter()
        {
            BasehBracketRatio = 0;
            LeftRightRatio = 0;
            UpDownRation = 0;
        }

        public BrackerElement.Coordinate Coord { 
            get { return coord; } 
            set { 
                // The field is stored before the switch. An unknown value therefore throws, yet
                // Coord still returns it afterwards while BasehBracketRatio keeps its earlier
                // value.
                coord = value;
                switch (coord)
                {
                    case BrackerElement.Coordinate.F123: 
                        BasehBracketRatio = 0.5;
                        break;
                    case BrackerElement.Coordinate.B45: 
                        BasehBracketRatio = 0.6; 
                        break;
                    default: throw new Exception("Undefined Coordinate parameter");
                }
            } 
        }
        public BrackerElement.Position Pos
        {
            get { return pos; }
            set
            {
                pos = value;
                // Each position yields two signs. L gives LeftRightRatio 1 and R gives -1, while U
                // gives UpDownRation 1 and D gives -1, so RD sets both to -1.
                switch (pos)
                {
                    case BrackerElement.Position.LU:
                        LeftRightRatio = 1;
                        UpDownRation = 1;
                        break;
                    case BrackerElement.Position.LD:
                        LeftRightRatio = 1;
                        UpDownRation = -1;
                        break;
                    case BrackerElement.Position.RU:
                        LeftRightRatio = -1;
                        UpDownRation = 1;
                        break;
                    case BrackerElement.Position.RD:
                        LeftRightRatio = -1;
                        UpDownRation = -1;
                        break;
                    default: throw new Exception("Undefined Position parameter");
                }
            }
        }

        public double BasehBracketRatio { get; private set; }
        public double LeftRightRatio { get; private set; }
        public double UpDownRation { get; private set; }

        /// <summary>
        /// These default dimensions are plain public fields with no setter logic, so changing them
        /// after construction does not touch the ratios.
        /// </summary>
        public double HWidth = 2.8;
        public double HLength = 3;
        public double HHeight = 1.5;
        public double Slot2Base = 1.05;

        public double BWidth = 4;
        public double BLength = 4;
        public double BThick = 0.25;
        public double BDepth = 0.2;
        public double SlotWidth = 0.7;

        public double WingWidth = 0.85;
        public double WingHeight = 1.05;
        public double WingLength = 0.5;
        public double WingNeck = 0.3;

        public double HBracketBaseWidth = 1.5;
        public double PentagonSideWidth1 = 0.1;
        public double PentagonSideWidth2 = 0.1;
        public int PentagonSegment = 5;

        /// <summary>
        /// Torque and Tip have no initializer, so they stay 0 unless assigned.
        /// </summary>
        public double Torque;
        public double Tip;
    }
}
