/*
 * Packs 2D points into pairs of 16-bit integers scaled by a fixed step, reads such pairs back out
 * of a fixed-length file header and sorts them into Lingual and Buccal lists, and builds QR code
 * images and eight-line text labels from a tag string. Short2D is the point format: a double is
 * divided by Multiplier and rounded into a short, and X and Y multiply back, so an out-of-range or
 * default instance reports NaN. ConvertBytesToShort2D reverses the byte list made by the Short2D
 * conversion, and ExtractPointInfoFromHeader walks the header with it four bytes at a time.
 * GetQrCode and GetQrCodeTextFile both branch on whether PalletPoolClientTool accepts the tag as
 * an aligner number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QRCoder;
using BrileDor.PPS;
using static BrileDor.Geometry.BaseGenerator;
using BrileDor.MathLib;
using System.Drawing;

namespace BrileDor.Geometry.Tracing
    {
    public class AutomaticProcessing
        {
        #region Constructor

        #endregion Constructor

        #region Internal Use Only

        /// <summary>
        /// Two-coordinate point stored as Multiplier-scaled shorts, so one point fits in four
        /// bytes.
        /// </summary>
        public struct Short2D
            {
            #region Fields

            /// <summary>
            /// Holds X then Y; null marks an unrepresentable or default-constructed point.
            /// </summary>
            private short[] components;

            /// <summary>
            /// Step size of the stored values: with 0.01 a short counts hundredths, so the range is
            /// -327.68 to 327.67, and changing it reinterprets every existing byte pair.
            /// </summary>
            internal static double Multiplier = 0.01;

            #endregion Fields
            #region Operators

            public static explicit operator List<Byte>(Short2D target)
                {
                var result = new List<byte>();
                try
                    {
                    // Each short becomes two bytes in the machine's byte order, X first, matching
                    // what ConvertBytesToShort2D reads back; if components is null the foreach
                    // throws and the catch returns the empty list.
                    foreach (var elem in target.components)
                        {
                        result.AddRange(BitConverter.GetBytes(elem));
                        }
                    return result;
                    }
                catch (Exception)
                    {
                    return result;
                    }
                }

            public static explicit operator HVector(Short2D target)
                {
                // Z is set to 0 and the fourth component to 1; a null point gives NaN coordinates.
                return new HVector(target.X, target.Y, 0, 1);
                }

            #endregion Operators
            #region Methods

            private static short ConvertDoubleToShort2DComponent(double target)
                {
                // Convert.ToInt16 rounds halves to even, the same rule Math.Round uses in
                // IsValidForShort2D on the same quotient, so a value that passed the check cannot
                // overflow here; 3.27 gives 327.
                return Convert.ToInt16(target / Multiplier);
                }

            /// <summary>
            /// This compares the value, after the division by Multiplier and rounding, against the
            /// short range.
            /// </summary>
            public static bool IsValidForShort2D(double target)
                {
                var scaled = Math.Round(target / Multiplier);
                // For example 327.67 scales to 32767 and passes, while 327.69 scales to 32769 and
                // fails.
                return scaled >= short.MinValue && scaled <= short.MaxValue;
                }

            #endregion Methods
            #region Properties

            public double X
                {
                get
                    {
                    if (this.components == null) return double.NaN;
                    // First and Last are the X and Y slots of the two-element array.
                    return Multiplier * this.components.First();
                    }
                }

            public double Y
                {
                get
                    {
                    if (this.components == null) return double.NaN;
                    return Multiplier * this.components.Last();
                    }
                }

            #endregion Properties
            #region Constructor

            internal Short2D(short xGiven, short yGiven)
                {
                this.components = new[] { xGiven, yGiven };
                }

            public Short2D(double xGiven, double yGiven)
                {
                // If either coordinate is out of range the whole point is left null, so X and Y
                // both read NaN instead of one being clamped.
                if (IsValidForShort2D(xGiven) && IsValidForShort2D(yGiven))
                    this.components = new short[]
                    {
                            ConvertDoubleToShort2DComponent(xGiven),
                            ConvertDoubleToShort2DComponent(yGiven)
                    };
                else this.components = null;
                }

            public Short2D(HVector vecGiven)
                {
                // Same range rule as the double constructor; the vector's other components are
                // ignored.
                if (IsValidForShort2D(vecGiven.X) && IsValidForShort2D(vecGiven.Y))
                    this.components = new[] { ConvertDoubleToShort2DComponent(vecGiven.X), ConvertDoubleToShort2DComponent(vecGiven.Y) };
                else this.components = null;
                }

            #endregion Constructor
            #region Overrides

            public override bool Equals(object obj)
                {
                if (!(obj is Short2D)) return false;
                var comparison = (Short2D)obj;
                // Compares the rescaled doubles; since NaN never equals NaN, an unrepresentable
                // point equals nothing, not even itself.
                return comparison.X == this.X && comparison.Y == this.Y;
                }

            public override string ToString()
                {
                return string.Format("{0:0.000}, {1:0.000}", this.X, this.Y);
                }

            public override int GetHashCode()
                {
                return base.GetHashCode();
                }

            #endregion Overrides
            }

        /// <summary>
        /// Two bytes, so one point takes four header bytes.
        /// </summary>
        internal static readonly int NumBytesPerShort = BitConverter.GetBytes((short)0).Length;

        internal static Short2D ConvertBytesToShort2D(byte[] arr, int indStart = 0)
            {
            // Too few bytes left for both shorts yields a default Short2D, whose X and Y are NaN,
            // instead of an exception.
            if (indStart + (2 * NumBytesPerShort) > arr.Length) return new Short2D();
            return new Short2D(BitConverter.ToInt16(arr, indStart), BitConverter.ToInt16(arr, indStart + NumBytesPerShort));
            }

        #endregion Internal Use Only

        //Expects a fully initialized Peel Object or Polysector (file type which contains points)
        public static IDictionary<BoundarySide, List<HVector>> ExtractPointInfoFromHeader(FileStream toRead)
            {
            var header = new byte[HeaderLength];
            // Reads from the stream's current position; bytes the read leaves unfilled stay zero
            // and decode as (0, 0).
            toRead.Read(header, 0, HeaderLength);
            var i = 0;
            var toFill = new Dictionary<BoundarySide, List<HVector>>();
            // Every BoundarySide value gets a list up front, so callers can index any side even
            // when no point lands on it.
            foreach (BoundarySide b in Enum.GetValues(typeof(BoundarySide))) toFill.Add(b, new List<HVector>());
            BoundarySide boundIndicated;
            while (i < header.Length)
                {
                // The first half of the header goes to Lingual and the rest to Buccal: with a
                // 16-byte header the limit is 8, so offsets 0 and 4 (i+1 = 1, 5) are Lingual and
                // offsets 8 and 12 are Buccal.
                boundIndicated = i + 1 < (HeaderLength / 2) ? BoundarySide.Lingual : BoundarySide.Buccal;
                // A trailing chunk shorter than four bytes still adds a NaN point rather than
                // being skipped.
                toFill[boundIndicated].Add((HVector)ConvertBytesToShort2D(header, i));
                i += NumBytesPerShort * 2;
                }
            return toFill;
            }

        /// <summary>
        /// Side length in pixels of each QR module drawn by GetGraphic.
        /// </summary>
        public static readonly int PixelsPerModule = 5;
        /// <summary>
        /// Member names double as image file names under ComponentPath through ToString.
        /// </summary>
        enum QrCodeComponent
            {
            CHOICE_BiotechLogo,
            Logo_SOV,
            }

        public static Bitmap GetQrCode(string content)
            {
            var qr = new QRCoder.QRCodeGenerator();
            var data = qr.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
            var code = new QRCode(data);
            bool isValid = PalletPoolClientTool.IsValidAlignerNumber(content);

            // Invalid tags and BreakAway products get a plain black-and-white code; choice
            // products get the Logo_SOV icon and any other product the CHOICE_BiotechLogo icon,
            // loaded by plain concatenation, so ComponentPath needs its trailing separator.
            if (!isValid ||
                PalletPoolClientTool.GetProductType(content).Equals(PalletPoolClientTool.ProductType.BreakAway))
                return code.GetGraphic(PixelsPerModule);
            else if (PalletPoolClientTool.GetProductType(content).Equals(PalletPoolClientTool.ProductType.choice))
                return code.GetGraphic(pixelsPerModule: PixelsPerModule, darkColor: Color.Black, lightColor: Color.White, icon : (Bitmap)Bitmap.FromFile(BaseTracerCoordinator.ComponentPath + 
                    QrCodeComponent.Logo_SOV.ToString() +".png"));
            else
                return code.GetGraphic(pixelsPerModule: PixelsPerModule, darkColor: Color.Black, lightColor: Color.White, icon: 
                    (Bitmap)Bitmap.FromFile(BaseTracerCoordinator.ComponentPath + 
                    QrCodeComponent.CHOICE_BiotechLogo.ToString() +".png"));
            }

        internal static string[] GetQrCodeTextFile(string tagCurr)
            {
            // Tags that are not aligner numbers fill the first and last of the eight lines, with
            // six blank lines between.
            if (!PalletPoolClientTool.IsValidAlignerNumber(tagCurr))
                return new string[] { tagCurr, "", "", "", "", "", "", tagCurr };
            // The split uses the first hyphen: for a tag such as "AB-12-3" part1 is "AB" and part2
            // is "12-3", and part2 is written first.
            int indHyphen = tagCurr.IndexOf('-');
            var part1 = tagCurr.Substring(0, indHyphen);
            var part2 = tagCurr.Remove(0, indHyphen + 1);
            // Keeps the same eight-entry layout as the invalid-tag branch; the last entry is the
            // lot number formatted by PalletPoolClientTool.
            var scfTextFile = new string[]
                {
                part2,
                part1,
                "",
                "",
                "",
                "",
                "",
                PalletPoolClientTool.ConvertLotNumberToPrintable(tagCurr)
                };
            return scfTextFile;
            }
        }
    }
