/*
 * Holds the archive version numbers that node readers compare against, the version currently
 * written, small size helpers, and color conversion to and from JSON. The versions are increasing
 * numbers, so a reader checks whether an archive holds a field with a test such as version >=
 * Version2021R0. PersistentAttribute carries no data and only marks properties.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.FileIO;
using SimpleJSON;

namespace IxdeTo
{
    public static class Persistency
    {
        public static readonly uint VersionBeta	= 1700;
        public static readonly uint Version2018R0 = 1800;
        public static readonly uint Version2018R1 = 1803;
        public static readonly uint Version2018R2 = 1807;
        public static readonly uint Version2018R4 = 1810;
        public static readonly uint Version2019R0 = 1900;
        public static readonly uint Version2019R1 = 1901;
        public static readonly uint Version2019R2 = 1904;
        public static readonly uint Version2020R0 = 2000;
        public static readonly uint Version2020R1 = 2012;
        public static readonly uint ChainLegacyVersion = 2020;
        public static readonly uint Version2020R2 = 2021;
        public static readonly uint Version2020R2a = 2022;
        public static readonly uint Version2021R0 = 2101;
        public static readonly uint Version2021R1 = 2110;
        public static readonly uint Version2021R2 = 2120;
        public static readonly uint Version2022R0 = 2200;
        public static readonly uint Version2022R1 = 2213;
        public static readonly uint Version2022R2 = 2222;
        public static readonly uint Version2023R0 = 2300;
        public static readonly uint Version2023R1 = 2311;
        public static readonly uint Version2023R2 = 2320;
        public static readonly uint Version2024R0 = 2400;
        public static readonly uint Version2024R1 = 2410;
        public static readonly uint Version2024R2 = 2420;
        public static readonly uint Version2025R0 = 2500;
        public static readonly uint Version2025R1 = 2510;
        public static readonly uint Version2025R2 = 2520;
        public static readonly uint Version2026R0 = 2600;
        public static readonly uint Version2026R1 = 2610;
        public static readonly uint Version2026R1a = 2611;
        /// <summary>
        /// Every Write stamps this value, and NodeUserData.Read passes the stored value back to the
        /// node; since readers compare with &gt;=, any new layout needs a larger constant here.
        /// </summary>
        public static readonly uint CurrentVersion = Version2026R1a;
        public static readonly string CurrentVersionString = "2026.1";

        #region Archive Helpers
        /// <summary>
        /// KB(4) is 4096 and MB(2) is 2097152. The math is done in Int32, so MB only fits for n
        /// below 2048.
        /// </summary>
        public static Int32 KB (Int32 n) { return n * 1024; }
        public static Int32 MB (Int32 n) { return n * 1024 * 1024; }
        #endregion
        #region Json Helpers
        const string ColorRKey = "color_R";
        const string ColorGKey = "color_G";
        const string ColorBKey = "color_B";
        const string ColorAKey = "color_A";
        /// <summary>
        /// Writes the four channels as numbers under separate keys, the same keys FromJson reads
        /// back.
        /// </summary>
        public static JSONObject ToJson (this Color color)
        {
            var node = new JSONObject();
            node.Add (ColorRKey, new JSONNumber (color.R));
            node.Add (ColorGKey, new JSONNumber (color.G));
            node.Add (ColorBKey, new JSONNumber (color.B));
            node.Add (ColorAKey, new JSONNumber (color.A));

            return node;
        }
        public static Color FromJson (this Color color, JSONNode node)
        {
            // Anything other than a JSON object falls back to white. Channel values rely on
            // SimpleJSON's implicit number conversion, and Color.FromArgb throws if any value lies
            // outside 0 to 255.
            if (!node.IsObject)
                return Color.White;

            JSONNode r = node[ColorRKey];
            JSONNode g = node[ColorGKey];
            JSONNode b = node[ColorBKey];

            return Color.FromArgb(node[ColorAKey], r, g, b);
        }
        #endregion
    }

    /// <summary>
    /// Marks a node property whose value the node writes to and reads from the archive.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PersistentAttribute : Attribute
    {
    }
}
