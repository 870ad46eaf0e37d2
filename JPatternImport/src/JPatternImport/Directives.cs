/*
 * Groups twelve directive parameter sets into one object. Coords holds x and y bounds plus an
 * origin; the other eleven each hold a Default, Minimum and Maximum. The constructor creates every
 * set, so none of the twelve fields is null after construction. All values start at zero except
 * Index.Default, which starts at 1. Index and Count store whole numbers; the rest store doubles.
 */
using System;

namespace JPatternImport
{
    public class Directives
    {
        #region ctor
        /// <summary>
        /// Each sub-object is created here so callers can assign into fields such as
        /// DirSpeed.Maximum without a null check.
        /// </summary>
        public Directives()
        {
            DirCoords = new Coords();
            DirThickness = new Thickness();
            DirIndex = new Index();
            DirSpeed = new Speed();
            DirDensity = new Density();
            DirDwell = new Dwell();
            DirBackstitchStart = new BackstitchStart();
            DirBackstitchEnd = new BackstitchEnd();
            DirOversews = new Oversews();
            DirCount = new Count();
            DirPitch = new Pitch();
            DirWidth = new Width();
        }
        #endregion
        #region fields
        public Coords DirCoords;
        public Thickness DirThickness;
        public Index DirIndex;
        public Speed DirSpeed;
        public Density DirDensity;
        public Dwell DirDwell;
        public BackstitchStart DirBackstitchStart;
        public BackstitchEnd DirBackstitchEnd;
        public Oversews DirOversews;
        public Count DirCount;
        public Pitch DirPitch;
        public Width DirWidth;
        #endregion
        #region sub-classes
        /// <summary>
        /// Stores the coordinate range as xmin to xmax and ymin to ymax, plus an origin point, all
        /// starting at zero.
        /// </summary>
        public class Coords
        {
            public Coords()
            {
                xmin = xmax = 0;
                ymin = ymax = 0;
                xorigin = yorigin = 0;
            }
            public double xmin, xmax;
            public double ymin, ymax;
            public double xorigin, yorigin;
        }

        public class Thickness
        {
            public Thickness()
            {
                Default = 0;
                Maximum = Minimum = 0;
            }
            public double Default, Maximum, Minimum;
        }

        /// <summary>
        /// Integer-valued set whose Default starts at 1 while Minimum and Maximum start at 0, so
        /// the default lies outside the initial range until the bounds are set.
        /// </summary>
        public class Index
        {
            public Index()
            {
                Default = 1;
                Minimum = Maximum = 0;
            }
            public int Default, Minimum, Maximum;
        }

        public class Speed
        {
            public Speed()
            {
                Default = 0;
                Minimum = Maximum = 0;
            }
            public double Default, Minimum, Maximum;
        }

        public class Density
        {
            public Density()
            {
                Default = Maximum = Minimum = 0;
            }
            public double Default, Minimum, Maximum;
        }

        public class Dwell
        {
            public Dwell()
            {
                Default = Minimum = Maximum = 0;
            }
            public double Default, Minimum, Maximum;
        }

        public class BackstitchStart
        {
            public BackstitchStart()
            {
                Default = Minimum = Maximum = 0;
            }
            public double Default, Minimum, Maximum;
        }

        public class BackstitchEnd
        {
            public BackstitchEnd()
            {
                Default = Minimum = Maximum = 0;
            }
            public double Default, Minimum, Maximum;
        }

        public class Oversews
        {
            public Oversews()
            {
                Default = Minimum = Maximum = 0;
            }
            public double Default, Minimum, Maximum;
        }

        /// <summary>
        /// Integer-valued like Index, but every value starts at zero.
        /// </summary>
        public class Count
        {
            public Count()
            {
                Default = Minimum = Maximum = 0;
            }
            public int Default, Minimum, Maximum;
        }

        public class Pitch
        {
            public Pitch()
            {
                Default = Minimum = Maximum = 0;
            }
            public double Default, Minimum, Maximum;
        }

        public class Width
        {
            public Width()
            {
                Default = Minimum = Maximum = 0;
            }
            public double Default, Minimum, Maximum;
        }
        #endregion
    }
}
