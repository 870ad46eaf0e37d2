/*
 * Builds a construction line as a straight segment laid off a parent curve. The node's distance
 * from the parent's start becomes a fraction of the parent's length, and that fraction is stored
 * on the node as NormalizedCache. The tangent at that point, rotated by the node's angle about Z,
 * gives the line's direction. GeometryData carries the node's values into that last step.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;


namespace IxdeTo;

public static class ConstructionUtils
{
    public class GeometryData
    {
        public double DistanceFromStart;
        public double Length;
        public double Angle = 90;
        public bool BothSides;
        public double NormalizedCache = -1;

        public GeometryData(double dist = 0.0, double len = 0.0, double angle = 90.0, bool bothsides = false,
            double normalizedCache = -1)
        {
            DistanceFromStart = dist;
            Length = len;
            Angle = angle;
            NormalizedCache = normalizedCache;
            BothSides = bothsides;
        }
    }

    /// <summary>
    /// Looks the parent up by ParentObjectId and passes its cached curve to the node's curve-taking
    /// CreateGeometry; non-PatternNodes or unregistered parents give null.
    /// </summary>
    public static Curve? CreateGeometry(this IConstructionLike node)
    {
        PatternNode? patternNode = node as PatternNode;
        if (patternNode == null)
        {
            return null;
        }

        var parentNode = NodeRegistry.Get(patternNode.GetDoc(), patternNode.ParentObjectId);
        if (parentNode == null)
        {
            return null;
        }

        Curve? parentCurve = parentNode.GetCachedCurve();
        return node.CreateGeometry(parentCurve);
    }

    public static Curve? CreateDistanceGeometry(IConstructionLike node, Curve target, string targetSize = "")
    {
        // Only an ungraded call recomputes the fraction; graded calls reuse the last one, keeping
        // the same relative position on a resized parent.
        if (String.IsNullOrEmpty(targetSize))
        {
            node.NormalizedCache = GetDistancePercentage(target, node.DistanceFromStart);
        }

        var data = new GeometryData(node.DistanceFromStart, node.Length, node.Angle, node.BothSides, node.NormalizedCache);
        return CreatePercentageGeometryFromData(target, data);
    }

    /// <summary>
    /// E.g. 30 on a 120-long curve gives 0.25; negative distances give 0, and 150 clamps to 1.
    /// </summary>
    public static double GetDistancePercentage(Curve target, double distanceFrom)
    {
        if (distanceFrom < 0.0)
        {
            distanceFrom = 0.0;
        }

        double totalLen = target.GetLength();
        double percentage = distanceFrom / totalLen; // at most 1
        if (percentage > 1.0)
        {
            percentage = 1.0;
        }

        return percentage;
    }

    public static Curve CreatePercentageGeometryFromData(Curve target, GeometryData data)
    {
        double len = data.Length;
        double ang = data.Angle;
        bool both = data.BothSides;
        var start = target.PointAtNormalizedLength(data.NormalizedCache);
        // The normalized point is turned back into a curve parameter so the unit tangent there can
        // be taken and rotated by Angle degrees about Z; Angle 90 gives a line perpendicular to
        // the tangent in the XY plane.
        target.ClosestPoint(start, out double t, 0.1);
        var l = target.TangentAt(t);
        l.Rotate(RhinoMath.ToRadians(ang), Vector3d.ZAxis);
        // Shifts the start back by Length and doubles the length, so Length 10 gives a 20-long
        // line centred on the point.
        if (both)
        {
            start -= l * len;
        }

        return new LineCurve(new Line(start, l, both ? len * 2.0 : len));
    }

    /// <summary>
    /// Assigns a progressive id on first use and returns the localized label with it, e.g.
    /// "construction line (3)"; non-PatternNodes get null.
    /// </summary>
    internal static string GenerateName(IConstructionLike node)
    {
        PatternNode? patternNode = node as PatternNode;
        if (patternNode == null)
        {
            return null;
        }

        if (patternNode.ProgressiveId == -1)
            patternNode.SetProgressiveId();

        return I18n.Tr("construction line") + " (" + patternNode.ProgressiveId.ToString() + ")";
    }


    public static Curve? GetFullCurve()
    {
        Logger.Info("Cannot partialize a construction line");
        return null;
    }
}
