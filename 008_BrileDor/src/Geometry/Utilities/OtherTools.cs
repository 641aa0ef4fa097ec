/*
 * Shared helpers that give the running assembly's directory, the component-wise mean of points,
 * and conversion between non-negative integers and fixed-width base-36 strings using 0-9 then A-Z.
 * The two multi-digit converters build on their one-digit helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Utilities
{
    public class OtherTools
    {
        public static string AssemblyDirectory
        {
            get
            {
                // Turns the CodeBase URI into a local path, unescaping percent-encoded characters
                // such as spaces, and returns its folder.
                var codeBase = Assembly.GetExecutingAssembly().CodeBase;
                var uri = new UriBuilder(codeBase);
                var path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        public static HVector GetAverageHVector(System.Collections.Generic.IEnumerable<HVector> ptsToAvg)
        {
            // Null or empty input gives a default HVector. Otherwise each axis is averaged
            // separately.
            if (ptsToAvg == null || ptsToAvg.Count() == 0)
                return new HVector();
            int numOfData = ptsToAvg.Count();
            return new HVector(ptsToAvg.Select(pt => pt.X).Sum() / numOfData, ptsToAvg.Select(pt => pt.Y).Sum() / numOfData, ptsToAvg.Select(pt => pt.Z).Sum() / numOfData);
        }

        private static string To36Incrementation_OneDigit(int val)
        {
            // Maps 0-9 to their digits and 10-35 to 'A'-'Z', so 10 gives A and 35 gives Z.
            if (val <= 9)
                return val.ToString();
            return string.Format("{0}", Convert.ToChar(Convert.ToInt32('A') + (val - 10)));
        }

        private static int From36Incrementation_OneDigit(char val)
        {
            if (char.IsDigit(val))
                return Convert.ToInt32(val.ToString());
            // Letters are upper-cased first, so 'a' and 'A' both read as 10.
            val = char.ToUpper(val);
            return 10 + Convert.ToInt32(val) - Convert.ToInt32('A');
        }

        /// <summary>
        /// Max Num = 46655 (ZZZ), after that it goes back to all zero
        /// </summary>
        /// <param name="numDigits">Default to 3</param>
        public static string To36Incrementation(int val, uint numDigits=3)
        {
            string str36 = "";
            // Produces digits least significant first and prepends each one. Digits beyond
            // numDigits are dropped, so values wrap modulo 36^numDigits, and a negative val
            // returns an empty string. Example: 100 gives S (28), then 2, then 0, for 02S.
            while (str36.Length < numDigits && val >= 0)
            {
                int denominator = Convert.ToInt32(Math.Pow(36, str36.Length));
                int numOfTargetDigit = ((val % Convert.ToInt32(Math.Pow(36, str36.Length + 1))) / denominator);
                val -= (numOfTargetDigit * denominator);
                str36 = To36Incrementation_OneDigit(numOfTargetDigit) + str36;
            }
            return str36;
        }

        public static int From36Incrementation(string val36)
        {
            int Int32IncrementationVal = 0;
            for (int i = 0; i < val36.Length; i++)
            {
                // Each digit is multiplied by 36 raised to its distance from the right end, so 02S
                // gives 2*36 + 28 = 100.
                Int32IncrementationVal += From36Incrementation_OneDigit(val36[i]) * Convert.ToInt32(Math.Pow(36, val36.Length - 1 - i));
            }
            return Int32IncrementationVal;
        }
    }
}
