/*
 * Prepares a pattern part for nesting assessment. LoadCurve reads the part's uninflated contour
 * and builds an allowance copy through the subclass's ApplyAllowance. Initialize turns both curves
 * into NFP polygons, shifts them so the inflated polygon's lower bounding-box corner sits at the
 * origin, then rotates them to the minimum-bounding-box angle, and writes that shift and rotation
 * into every per-part transform. GetTransformsFromPlacements composes placement results onto those
 * transforms, and RetrieveTransformedCurves applies them to copies of both curves. m_numberOfParts
 * must be set and LoadCurve must succeed before Initialize runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using DeepNestLib;
using CostingPersistency;
using Eto.Forms;
using Eto.Drawing;

namespace IxdeTo.Parts
{
  public abstract class BasePartAssesser
  {
    /// <summary>
    /// Sets the size of m_curveTrafos and of the array built from placements.
    /// </summary>
    protected int m_numberOfParts;
    protected const double AssessmentTolerance = 0.05;
    protected string m_partName;
    protected string m_sizeName;

    /// <summary>
    /// Initialize resets each entry to identity before composing the part's normalising shift and
    /// rotation.
    /// </summary>
    protected Transform[] m_curveTrafos; // rototranslations applied to each part

    protected Curve m_allowanceCurve; // part contour plus allowance
    protected Curve m_noAllowanceCurve; // part uninflated contour
    protected double m_internalAllowance;

    protected PlacementMode m_mode;
    protected abstract Curve ApplyAllowance(PartManager partManager, Curve curve);

    protected List<Curve> m_bestPlacementsWithAllowance = new List<Curve>();

    /// <summary>
    /// Stays -1 until LoadCurve succeeds; after that it holds the length of the allowance curve.
    /// </summary>
    protected double m_correctCurveLength = -1;

    protected NoFitPolygonManager m_NFPmanager = new NoFitPolygonManager();

    public BasePartAssesser(RhinoDoc doc, PatternPart part, string size = "")
    {
      this.m_partName = part.Name;
      this.m_sizeName = size;
    }

    /// <summary>
    /// Returns false and leaves both curves unchanged when no uninflated contour exists. The
    /// duplicate keeps m_noAllowanceCurve separate from the curve handed to ApplyAllowance.
    /// </summary>
    protected bool LoadCurve(RhinoDoc doc)
    {
      PartManager partManager = PartManager.AcquireFromDoc(doc);
      Curve nonInflatedCurve = NestingUtils.GetNoAllowanceCurve(partManager, this.m_partName, this.m_sizeName);
      if (nonInflatedCurve == null)
      {
        return false;
      }

      this.m_noAllowanceCurve = nonInflatedCurve.DuplicateCurve();
      this.m_allowanceCurve = ApplyAllowance(partManager, nonInflatedCurve);

      this.m_correctCurveLength = this.m_allowanceCurve.GetLength();
      return true;
    }

    protected void Initialize()
    {
      this.m_curveTrafos = new Transform[m_numberOfParts];
      for(int i  = 0; i < m_numberOfParts; i++)
      {
        this.m_curveTrafos[i] = Transform.Identity;
      }

      var nonInflatedNFP = NestingUtils.GetNFPFromCurve(this.m_noAllowanceCurve);

      NFP inflatedNFP;
      // With zero allowance the inflated polygon is copied from the uninflated one instead of
      // converting m_allowanceCurve.
      if (this.m_internalAllowance == 0)
      {
        inflatedNFP = new NFP(nonInflatedNFP);
      }
      else
      {
        inflatedNFP = NestingUtils.GetNFPFromCurve(this.m_allowanceCurve);
      }

      // move to lower corner
      SvgPoint lowerCorner = inflatedNFP.BoundingBox()[0];
      // Both polygons take the same shift, the inflated polygon's lower corner, so they stay
      // aligned; a corner at (3, -2) moves every point by (-3, 2).
      nonInflatedNFP = nonInflatedNFP.GetTranslated(-lowerCorner.X, -lowerCorner.Y);
      inflatedNFP = inflatedNFP.GetTranslated(-lowerCorner.X, -lowerCorner.Y);
      var translation = Transform.Translation(new Vector3d(-lowerCorner.X, -lowerCorner.Y, 0));

      SvgPoint[] aabb;
      int rotation = GeometryUtil.GetMinimumBoundingBoxRotation(inflatedNFP, out aabb);
      nonInflatedNFP = GeometryUtil.RotatePolygon(nonInflatedNFP, rotation);
      inflatedNFP = GeometryUtil.RotatePolygon(inflatedNFP, rotation);
      // The rotation comes back in degrees and is converted to radians about the origin, matching
      // the polygon rotation that followed the shift.
      var rotTrafo = Transform.Rotation(rotation * Math.PI / 180, Point3d.Origin);

      m_NFPmanager.NonInflatedPart = new NFP(nonInflatedNFP);
      m_NFPmanager.Area = m_NFPmanager.NonInflatedPart.GetArea();
      m_NFPmanager.PartToAssess = new NFP(inflatedNFP);
      m_NFPmanager.RotatedPartToAssess = GetOtherPieceToNest();

      for(int i  = 0; i < m_numberOfParts; i++)
      {
        // With this product the translation acts first, then the rotation, then the existing
        // transform, which is the same order applied to the polygons.
        this.m_curveTrafos[i] = this.m_curveTrafos[i]*rotTrafo*translation;
      }
    }

    /// <summary>
    /// Supplies the second piece for the NFP manager; subclasses may override it to nest a
    /// different piece.
    /// </summary>
    protected virtual NFP GetOtherPieceToNest()
    {
      return GeometryUtil.RotatePolygon(m_NFPmanager.PartToAssess, 180);
    }

    protected List<Curve> RetrieveTransformedCurves(out List<Curve> allowanceCurves)
    {
      var result = new List<Curve>();
      allowanceCurves = new List<Curve>();

      // Outputs a collections of transformed curves
      foreach (Transform curveTrafo in m_curveTrafos)
      {
        Curve geometry = m_noAllowanceCurve.DuplicateCurve();
        geometry.Transform(curveTrafo);
        result.Add(geometry);
        // With no positive allowance, the allowance list holds the very same curve objects as the
        // result list.
        if (this.m_internalAllowance > 0)
        {
          Curve allGeometry = m_allowanceCurve.DuplicateCurve();
          allGeometry.Transform(curveTrafo);
          allowanceCurves.Add(allGeometry);
        }
        else
        {
          allowanceCurves.Add(geometry);
        }
      }

      return result;
    }

    protected void RemoveDuplicates(ref NFP nfp, double tol = 0.01)
    {
      int i = 0;

      // i advances only when no point is removed, so a run of near-identical points collapses to
      // its first point. The last point is never compared with the first.
      while (i < nfp.Length - 1)
      {
        if ((nfp[i + 1] - nfp[i]).Length < tol)
        {
          // consecutive duplicate points, remove
          nfp.RemovePointAt(i + 1);
        }
        else { i++; }
      }
    }

    protected SvgPoint ToSvgPoint(Point3d point3d)
    {
      return new SvgPoint(point3d.X, point3d.Y);
    }

    protected Point3d ToPoint3d(SvgPoint svgPoint)
    {
      return new Point3d(svgPoint.X, svgPoint.Y, 0);
    }

    /// <summary>
    /// For each pair of neighbouring sample points, wrapping last to first, adds the meeting point
    /// of their tangent lines when it lies within distanceTol of the curve and of the first point
    /// and is not inside the curve. Otherwise it adds the first point. A kink point is added as it
    /// is, and a pair of kinks adds nothing more. The first vertex is repeated at the end to close
    /// the polygon.
    /// </summary>
    protected NFP FindCircumscribedPolygon(List<SvgPoint> pointsOnCurve, Curve curve, double distanceTol = 2)
    {
      var nfp = new NFP();
      for (int i = 0; i < pointsOnCurve.Count; i++)
      {
        var currSvg = pointsOnCurve[i];
        var nextIndex = i + 1;
        if (i == pointsOnCurve.Count - 1)
        {
          nextIndex = 0;
        }

        var nextSvg = pointsOnCurve[nextIndex];

        Point3d pt0 = ToPoint3d(currSvg);
        double t0;
        curve.ClosestPoint(pt0, out t0);
        Point3d pt1 = ToPoint3d(nextSvg);
        double t1;
        curve.ClosestPoint(pt1, out t1);

        var tan0 = curve.TangentAt(t0);
        var tan1 = curve.TangentAt(t1);

        if (IsKink(curve, t0))
        {
          nfp.AddPoint(new SvgPoint(pt0.X, pt0.Y));
          if (IsKink(curve, t1))
          {
            continue;
          }
        }

        int length = 5;

        Line line0 = new Line(pt0 - length * tan0, pt0 + length * tan0);
        Line line1 = new Line(pt1 - length * tan1, pt1 + length * tan1);

        Point3d intersection = pt0;
        double intPar0;
        double intPar1;
        if (Intersection.LineLine(line0, line1, out intPar0, out intPar1))
        {
          Point3d intPoint0 = line0.PointAt(intPar0);

          double tCurve0;
          curve.ClosestPoint(intPoint0, out tCurve0);
          Point3d ptCurve0 = curve.PointAt(tCurve0);
          double curveDistance = intPoint0.DistanceTo(ptCurve0);

          double intPointDistFromCurve = intPoint0.DistanceTo(pt0);

          if (curveDistance < distanceTol
            && intPointDistFromCurve < distanceTol
            && curve.Contains(intPoint0, Plane.WorldXY) != PointContainment.Inside)
          {
            intersection = intPoint0;
          }
        }

        nfp.AddPoint(ToSvgPoint(intersection));
      }

      nfp.AddPoint(nfp[0]);

      return nfp;
    }

    /// <summary>
    /// Reports a kink when the first derivatives taken from above and from below the parameter
    /// differ by a vector longer than tol.
    /// </summary>
    protected bool IsKink(Curve curve, double param, double tol = 0.2)
    {
      var derivInplus = curve.DerivativeAt(param, 1, CurveEvaluationSide.Above); // +
      var derivInminus = curve.DerivativeAt(param, 1, CurveEvaluationSide.Below);

      if ((derivInplus[1] - derivInminus[1]).Length > tol)
      {
        return true;
      }

      return false;
    }

    protected Transform[] GetTransformsFromPlacements(List<PlacementItem> placements, Transform[] oldTransforms)
    {
      var transforms = new Transform[m_numberOfParts];
      // Iterates over oldTransforms, so placements needs at least that many items.
      for (int i = 0; i < oldTransforms.Length; i++)
      {
        var placement = placements[i];

        // Any nonzero placement rotation is treated as a half turn about world Z. The translation
        // is applied after it, and both come after the old transform.
        var rotation = Transform.Rotation(placement.rotation == 0 ? 0.0 : Math.PI, new Vector3d(0, 0, 1), Point3d.Origin);
        var translation = Transform.Translation(new Vector3d(placement.X, placement.Y, 0));
        var composedTransform = translation * rotation * oldTransforms[i];
        transforms[i] = composedTransform;
      }

      return transforms;
    }
  }
}
