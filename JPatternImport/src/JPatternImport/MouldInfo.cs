/*
 * Holds a pattern's header data. PatternKeyInfo keeps the part count, description, creation date
 * and time, model size and fitting, two width points, two length points and the overall length and
 * width. PatternInfo bundles one PatternKeyInfo with two string-to-string dictionaries, Properties
 * and UserProperties, all created by its constructor.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace JPatternImport
{
    
    public class PatternKeyInfo
    {
        public PatternKeyInfo()
        {
            NumParts = 0;
            Description = "";
            CreationDate = "";
            CreationTime = "";
            ModelSize = "";
            ModelFitting = "";
            // The four reference points start as Point2d.Unset, not the origin, so callers can
            // test whether a value was read.
            WidthPoint1 = Point2d.Unset;
            WidthPoint2 = Point2d.Unset;
            LengthPoint1 = Point2d.Unset;
            LengthPoint2 = Point2d.Unset;
            PatternLength = PatternWidth = 0;
        }

        /// <summary>
        /// Adds every ASCII digit in CreationDate and then in CreationTime, skips other characters,
        /// and returns the total modulo 3. For example, a date containing digits 1 and 2 and a time
        /// containing 3 give 6, and 6 % 3 = 0. Empty strings give 0.
        /// </summary>
        public int GetShiftFromCreation()
        {
            int shift = 0;
            foreach (char c in CreationDate)
            {
                if (c >= '0' && c <= '9')
                    shift += System.Convert.ToInt32(c - '0');
            }

            foreach (char c in CreationTime)
            {
                if (c >= '0' && c <= '9')
                    shift += System.Convert.ToInt32(c - '0');
            }
            // The sum is never negative, so the result is always 0, 1 or 2.
            shift %= 3;
            return shift;
        }
        public int NumParts; //Attribute of mf tag.
        public string Description;
        public string CreationDate;
        public string CreationTime;
        public string ModelSize;
        public string ModelFitting;
        public Point2d WidthPoint1;
        public Point2d WidthPoint2;
        public Point2d LengthPoint1;
        public Point2d LengthPoint2;
        public double PatternLength;
        public double PatternWidth;
    }

    public class PatternInfo
    {
        public PatternInfo()
        {
            KeyInfo = new PatternKeyInfo();
            Properties = new Dictionary<string, string>();
            UserProperties = new Dictionary<string, string>();
        }

        public Dictionary<string, string> Properties;
        public PatternKeyInfo KeyInfo;
        public Dictionary<string, string> UserProperties;
    }
}
