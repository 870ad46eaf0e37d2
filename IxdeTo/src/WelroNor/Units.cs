/*
 * Lists the supported length units with their short names and scale to millimeters, and looks them
 * up by unit or by short name, falling back to the meter entry when nothing matches.
 */
using System.Collections.Generic;

namespace WelroNor;

public static class Units
{
    public enum System
    {
        Meters,
        Centimeters,
        Millimeters,
        Inches,
        Feets,
        Yards,
    }

    public struct SystemData
    {
        internal System Unit;
        internal string ShortName;
        internal double ScaleToMillimeters;
        internal bool IsSquared;
    }


    /// <summary>
    /// This is the fallback for both lookups, and it equals the meter entry in the list.
    /// </summary>
    internal static SystemData DefaultUnit = new SystemData()
    {
        Unit = System.Meters,
        ShortName = "m",
        ScaleToMillimeters = 1000,
        IsSquared = false
    };

    /// <summary>
    /// Yards scale as 25.4 * 36 = 914.4 mm, and IsSquared is false in every entry.
    /// </summary>
    public static List<SystemData> AvailableUnits = new List<SystemData> {
        new() {
            Unit = System.Meters,
            ShortName = "m",
            ScaleToMillimeters = 1000
        },
        new() {
            Unit = System.Centimeters,
            ShortName = "cm",
            ScaleToMillimeters = 10
        },
        new() {
            Unit = System.Millimeters,
            ShortName = "mm",
            ScaleToMillimeters = 1
        },
        new() {
            Unit = System.Inches,
            ShortName = "in",
            ScaleToMillimeters = 25.4
        },
        new() {
            Unit = System.Feets,
            ShortName = "ft",
            ScaleToMillimeters = 304.8
        },
        new() {
            Unit = System.Yards,
            ShortName = "yd",
            ScaleToMillimeters = 25.4 * 36
        }
    };

    /// <summary>
    /// Every enum value has an entry, so the default applies only to values cast from other
    /// integers.
    /// </summary>
    static SystemData GetUnitData(this System us)
    {
        var index = AvailableUnits.FindIndex(x => x.Unit == us);
        if (index != -1)
        {
            return AvailableUnits[index];
        }

        return DefaultUnit;
    }

    internal static double GetUnitScale(this System us)
    {
        return us.GetUnitData().ScaleToMillimeters;
    }

    internal static string GetShortName(this System us)
    {
        return us.GetUnitData().ShortName;
    }

    /// <summary>
    /// String equality is case-sensitive, so "MM" falls back to meters.
    /// </summary>
    internal static SystemData GetUnitFromShortName(string name)
    {
        var index = AvailableUnits.FindIndex(x => x.ShortName == name);
        if (index == -1)
        {
            return DefaultUnit;
        }

        return AvailableUnits[index];
    }
}
