/*
 * Maps Rhino UnitSystem values to a short label and a scale factor to millimeters through a fixed
 * table, and maps labels back. Any unit or label not in the table resolves to NoUnit, which has a
 * scale of 1.0 and a null short name.
 */
using System.Collections.Generic;
using Rhino;

namespace IxdeTo
{
    /// <summary>
    ///     Provides unit conversion.
    /// </summary>
    public static class Units
    {
        public struct SystemData
        {
            /// <summary>
            /// Nullable so that NoUnit can represent the absence of a unit system.
            /// </summary>
            internal UnitSystem? Unit;
            internal string ShortName;
            /// <summary>
            /// Multiplying a length in this unit by this factor gives millimeters: 2 ft × 304.8 =
            /// 609.6 mm.
            /// </summary>
            internal double ScaleToMillimeters;
        }

        internal static SystemData NoUnit = new SystemData
            {Unit = null, ShortName = null, ScaleToMillimeters = 1.0};

        /// <summary>
        /// A public mutable list, so entries added at runtime also take part in lookups; the first
        /// matching entry wins.
        /// </summary>
        public static List<SystemData> AvailableUnits = new List<SystemData>
        {
            new SystemData {Unit = UnitSystem.Meters, ShortName = "m", ScaleToMillimeters = 1000.0},
            new SystemData {Unit = UnitSystem.Centimeters, ShortName = "cm", ScaleToMillimeters = 10.0},
            new SystemData {Unit = UnitSystem.Millimeters, ShortName = "mm", ScaleToMillimeters = 1.0},
            new SystemData {Unit = UnitSystem.Inches, ShortName = "in", ScaleToMillimeters = 25.4},
            new SystemData {Unit = UnitSystem.Feet, ShortName = "ft", ScaleToMillimeters = 304.8},
            new SystemData {Unit = UnitSystem.Yards, ShortName = "yd", ScaleToMillimeters = 914.4}
        };

        private static SystemData GetUnitData(this UnitSystem us)
        {
            var idx = AvailableUnits.FindIndex(x => x.Unit == us);
            if (idx != -1) return AvailableUnits[idx];
            return NoUnit;
        }

        internal static double GetUnitScale(this UnitSystem us)
        {
            return us.GetUnitData().ScaleToMillimeters;
        }

        public static string GetShortName(this UnitSystem us)
        {
            return us.GetUnitData().ShortName;
        }

        /// <summary>
        /// Matches the short name exactly and case-sensitively, so "M" or null resolve to NoUnit.
        /// </summary>
        internal static SystemData GetUnitFromShortName(string name)
        {
            var idx = AvailableUnits.FindIndex(x => x.ShortName == name);
            if (idx == -1)
                return NoUnit;
            return AvailableUnits[idx];
        }
    }
}
