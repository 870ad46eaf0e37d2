/*
 * Collects chain validation problems grouped by error type, each with the points and curves that
 * show where the problem is, and draws them in a Rhino viewport. Every AddError overload merges
 * into the single ErrorData entry for its type, so repeated reports of one type grow that entry's
 * lists rather than adding a new entry. Draw walks the entries and takes a point color, a curve
 * color and a point style for each type from static tables. GetErrorDescription gives the
 * user-facing text for a type, and ClearErrors empties the map so the reporter can be refilled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Collections;


namespace IxdeTo
{
    public class ChainErrorReporter
    {
        /// <summary>
        /// Undefined is explicitly 0, so default(ErrorType) and an unset field read as Undefined;
        /// the other members count upward from 1 in declaration order.
        /// </summary>
        public enum ErrorType
        {
            Undefined = 0,
            NotClosed,
            ConflictingHints,
            TrimIssue,
            JoinIssue,
            StartConstraintInvalid,
            EndConstraintInvalid,
            GradingIssue,
            ChainTooSmall
        }

        /// <summary>
        /// Holds one entry per ErrorType; the setter is private, so callers change the contents
        /// only through AddError and ClearErrors.
        /// </summary>
        public Dictionary<ErrorType, ErrorData> Errors { get; private set; } = new Dictionary<ErrorType, ErrorData>();

        public ChainErrorReporter()
        {
        }

        /// <summary>
        /// Starts the reporter with a single entry that holds the given lists.
        /// </summary>
        public ChainErrorReporter(ErrorType type, List<Point3d> points, List<Curve> curves)
        {
            AddError(type, points, curves);
        }

        public void ClearErrors()
        {
            Errors.Clear();
        }

        public void AddError(ErrorType type, Point3d point, Curve curve = null)
        {            
            // Forwards with an empty size, so an entry created through this overload has Size "".
            AddError(type, point, curve, "");
        }

        /// <summary>
        /// The size is stored only when this call creates the entry for the type. When the type
        /// already exists, the point and curve are appended and the size argument is dropped, so
        /// the first size reported for a type is the one kept.
        /// </summary>
        public void AddError(ErrorType type, Point3d point, Curve curve = null, string size = "")
        {            
            if (Errors.ContainsKey(type))
            {
                Errors[type].Points.Add(point);
                // A null curve still records the point, so an entry can hold more points than
                // curves.
                if (curve != null)
                {
                    Errors[type].Curves.Add(curve);
                }
            }
            else
            {
                var points = new List<Point3d> { point };
                var curves = new List<Curve>();
                if (curve != null)
                {
                    curves.Add(curve);
                }
                Errors[type] = new ErrorData(points, curves, size);
            }
        }

        public void AddError(ErrorType type, List<Point3d> points, List<Curve> curves)
        {
            if (Errors.ContainsKey(type))
            {
                Errors[type].Points.AddRange(points);
                Errors[type].Curves.AddRange(curves);
            }
            else
            {
                // The caller's list objects become the entry's lists rather than copies, so later
                // AddError calls for this type append into the same lists the caller passed in.
                Errors[type] = new ErrorData(points, curves);
            }
        }

        /// <summary>
        /// Each point is drawn with its type's marker shape, size and color, and each curve with
        /// its type's curve color at a width of Utility.ScalePixels(5).
        /// </summary>
        public void Draw(DisplayPipeline display)
        {
            foreach (var pair in Errors)
            {
                ErrorType type = pair.Key;
                var pointColor = m_pointColors[type];
                var curveColor = m_curveColors[type];
                // The tuple from m_pointStyles is deconstructed into the marker shape and its
                // pixel size.
                var (pointStyle, pointSize) = m_pointStyles[type];

                foreach (var point in pair.Value.Points)
                {
                    display.DrawPoint(point, pointStyle, pointSize, pointColor);
                }

                foreach (var curve in pair.Value.Curves)
                {
                    display.DrawCurve(curve, curveColor, Utility.ScalePixels(5));
                }
            }
        }

        /// <summary>
        /// Point colors by type. The three tables are static, so their values, including the
        /// ScalePixels sizes in m_pointStyles, are built once, when the class is first used.
        /// </summary>
        private static readonly new Dictionary<ErrorType, Color> m_pointColors = new Dictionary<ErrorType, Color>
        {
            { ErrorType.Undefined, Color.Blue },
            { ErrorType.NotClosed, Color.Red },
            { ErrorType.ConflictingHints, Color.Purple },
            { ErrorType.TrimIssue, Color.Orange },
            { ErrorType.JoinIssue, Color.DarkMagenta },
            { ErrorType.StartConstraintInvalid, Color.ForestGreen },
            { ErrorType.EndConstraintInvalid, Color.DarkRed },
            { ErrorType.GradingIssue, Color.Brown }
        };

        private static readonly new Dictionary<ErrorType, Color> m_curveColors = new Dictionary<ErrorType, Color>
        {
            { ErrorType.Undefined, Color.MediumBlue },
            { ErrorType.NotClosed, Color.IndianRed },
            { ErrorType.ConflictingHints, Color.MediumPurple },
            { ErrorType.TrimIssue, Color.Gold },
            { ErrorType.JoinIssue, Color.LimeGreen },
            { ErrorType.StartConstraintInvalid, Color.LawnGreen },
            { ErrorType.EndConstraintInvalid, Color.IndianRed },
            { ErrorType.GradingIssue, Color.SandyBrown }
        };

        /// <summary>
        /// Gives the marker shape and size for each type. ConflictingHints uses a size of
        /// ScalePixels(4), and every other listed type uses ScalePixels(5).
        /// </summary>
        private static readonly new Dictionary<ErrorType, Tuple<PointStyle, int>> m_pointStyles = new Dictionary<ErrorType, Tuple<PointStyle, int>>
        {
            { ErrorType.Undefined             , new Tuple<PointStyle, int>(PointStyle.Diamond      , Utility.ScalePixels(5)) },
            { ErrorType.NotClosed             , new Tuple<PointStyle, int>(PointStyle.SimpleArrowX , Utility.ScalePixels(5)) },
            { ErrorType.ConflictingHints      , new Tuple<PointStyle, int>(PointStyle.Asterisk     , Utility.ScalePixels(4)) },
            { ErrorType.TrimIssue             , new Tuple<PointStyle, int>(PointStyle.Hexagon      , Utility.ScalePixels(5)) },
            { ErrorType.JoinIssue             , new Tuple<PointStyle, int>(PointStyle.Hexagon      , Utility.ScalePixels(5)) },
            { ErrorType.StartConstraintInvalid, new Tuple<PointStyle, int>(PointStyle.Cross        , Utility.ScalePixels(5)) },
            { ErrorType.EndConstraintInvalid  , new Tuple<PointStyle, int>(PointStyle.Cross        , Utility.ScalePixels(5)) },
            { ErrorType.GradingIssue          , new Tuple<PointStyle, int>(PointStyle.Cross        , Utility.ScalePixels(5)) }
        };
  
        public class ErrorData
        {            
            public List<Point3d> Points { get; } = new List<Point3d>();
            public List<Curve> Curves { get; } = new List<Curve>();
            public string Size { get; } = "";

            /// <summary>
            /// The constructor replaces the empty lists from the property initializers with the
            /// given ones, so Points and Curves are exactly the references passed in, null
            /// included.
            /// </summary>
            public ErrorData(List<Point3d> points, List<Curve> curves, string size = "")
            {
                Points = points;
                Curves = curves;
                Size = size;
            }
        }

        /// <summary>
        /// Maps each type to a message passed through I18n.Tr. Types without a case of their own,
        /// Undefined and ChainTooSmall, fall to the default text.
        /// </summary>
        public static string GetErrorDescription(ChainErrorReporter.ErrorType type)
        {
            switch (type)
            {
            case ChainErrorReporter.ErrorType.NotClosed:
                return I18n.Tr("The boundary is not correctly closed.");
            case ChainErrorReporter.ErrorType.ConflictingHints:
                return I18n.Tr("Review picked points: some of them are creating conflicts.");
            case ChainErrorReporter.ErrorType.TrimIssue:
                return I18n.Tr("An issue with trimmed curves has been detected.");
            case ChainErrorReporter.ErrorType.JoinIssue:
                return I18n.Tr("An issue with joined curves has been detected.");
            case ChainErrorReporter.ErrorType.StartConstraintInvalid:
                return I18n.Tr("The constrained chain has an invalid start constraint.");
            case ChainErrorReporter.ErrorType.EndConstraintInvalid:
                return I18n.Tr("The constrained chain has an invalid end constraint.");
            case ChainErrorReporter.ErrorType.GradingIssue:
                return I18n.Tr("Some sizes may have an issue, an automatic fix has been applied.");
            default:
                return I18n.Tr("An unexpected error was detected on this chain.");
            }
        }
    }
}
