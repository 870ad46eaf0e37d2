/*
 * Finds hatch patterns in a document's table by name, adding one of Rhino's built-in default
 * patterns when the name is missing. LoadDefaultPatterns runs every name from
 * GetDefaultPatternNames through GetPattern, so afterwards each of the nine defaults is present,
 * added in list order if absent.
 */
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;


namespace IxdeTo
{
    public static class HatchPatternExtensionMethods
    {
        public static HatchPattern GetPattern(this HatchPatternTable table, string name)
        {
            // A name found in the table is returned straight from the table, with nothing added.
            HatchPattern pattern = table.FindName(name);
            if (pattern != null)
            {
                return table[pattern.Index];
            }

            // Add returns the new pattern's index; a name that is neither in the table nor a
            // default leaves index at 0, so the pattern at index 0 is returned.
            int index = 0;
            if (name == HatchPattern.Defaults.Solid.Name)
            {
                index = table.Add(HatchPattern.Defaults.Solid);
            }
            else if (name == HatchPattern.Defaults.Grid.Name)
            {
                index = table.Add(HatchPattern.Defaults.Grid);
            }
            else if (name == HatchPattern.Defaults.Grid60.Name)
            {
                index = table.Add(HatchPattern.Defaults.Grid60);
            }
            else if (name == HatchPattern.Defaults.Dash.Name)
            {
                index = table.Add(HatchPattern.Defaults.Dash);
            }
            else if (name == HatchPattern.Defaults.Squares.Name)
            {
                index = table.Add(HatchPattern.Defaults.Squares);
            }
            else if (name == HatchPattern.Defaults.Plus.Name)
            {
                index = table.Add(HatchPattern.Defaults.Plus);
            }
            else if (name == HatchPattern.Defaults.Hatch1.Name)
            {
                index = table.Add(HatchPattern.Defaults.Hatch1);
            }
            else if (name == HatchPattern.Defaults.Hatch2.Name)
            {
                index = table.Add(HatchPattern.Defaults.Hatch2);
            }
            else if (name == HatchPattern.Defaults.Hatch3.Name)
            {
                index = table.Add(HatchPattern.Defaults.Hatch3);
            }

            return table[index];
        }

        public static void LoadDefaultPatterns(this HatchPatternTable table)
        {
            // Patterns already present are only looked up, so repeated calls add nothing.
            foreach (var p in GetDefaultPatternNames(table))
            {
                table.GetPattern(p);
            }
        }

        public static List<string> GetDefaultPatternNames(this HatchPatternTable table)
        {
            // This order sets the order in which missing defaults are appended by
            // LoadDefaultPatterns, Solid first.
            return new List<string>
            {
                HatchPattern.Defaults.Solid.Name,
                HatchPattern.Defaults.Hatch1.Name,
                HatchPattern.Defaults.Hatch2.Name,
                HatchPattern.Defaults.Hatch3.Name,
                HatchPattern.Defaults.Dash.Name,
                HatchPattern.Defaults.Grid.Name,
                HatchPattern.Defaults.Grid60.Name,
                HatchPattern.Defaults.Plus.Name,
                HatchPattern.Defaults.Squares.Name
            };
        }
    }
}
