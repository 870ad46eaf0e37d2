/*
 * Renders a preview image of a border template on a fixed scene: a 50-unit base line along X, with
 * a 100-unit vertical line at each end representing the neighbouring edges. Each template feature
 * (margin, markers, stabs, notches, corner smoothing) is built into its own cached field by a Get
 * method. GroupCurves pairs every non-null curve with its feature colour, and GetCurrentImage
 * draws the result. UpdateAll or UpdateComponent must run before drawing, or only the base line is
 * present. When a margin exists, it replaces the base line for the distance notch and the
 * smoothing, so the margin must be computed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using System.Drawing;
using IxdeTo.Parts;
using System.Drawing.Drawing2D;
using IxdeTo;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;

namespace FenreRio
{
  class BorderTemplateViewer
  {
    private BorderTemplate m_template;

    /// <summary>
    /// Cached feature geometry. A null field means the feature is off and is left out of the image.
    /// </summary>
    private Curve m_marginCurve;
    private List<Curve> m_markerCurves;
    private List<Curve> m_stabCurves;
    private Curve[] m_isectNotchCurves;
    private Curve m_distNotchCurve;
    private Curve[] m_smoothCurves;
    
    /// <summary>
    /// Fixed preview scene, built once by InitBaseNodes. Every feature is rebuilt against these
    /// curves.
    /// </summary>
    private Curve m_previewBaseCurve;
    private Curve m_previewPrevCurve;
    private Curve m_previewNextCurve;

    public BorderTemplateViewer(BorderTemplate template)
    {
      m_template = template;
      InitBaseNodes();
    }

    private void InitBaseNodes()
    {
      var from = new Point3d(0, 0, 0);
      var to = new Point3d(50, 0, 0);
      m_previewBaseCurve = new LineCurve(from, to);
      // Both neighbour lines run from y=-50 to y=50, so their domain Max lies at the +Y end and
      // their Min at the -Y end. GetSmoothCurves relies on this.
      m_previewPrevCurve = new LineCurve(new Point3d(from.X, -50, 0), new Point3d(from.X, 50, 0));
      m_previewNextCurve = new LineCurve(new Point3d(to.X, -50, 0), new Point3d(to.X, 50, 0));
    }

    internal void UpdateAll()
    {
      // The margin comes first because GetDistNotchCurve and GetSmoothCurves build on
      // m_marginCurve when it exists.
      m_marginCurve = GetMarginCurve();
      m_markerCurves = GetMarkerCurves();
      m_stabCurves = GetStabCurves();
      m_isectNotchCurves = GetIsectNotchCurves();
      m_distNotchCurve = GetDistNotchCurve();
      m_smoothCurves = GetSmoothCurves();
    }

    internal void UpdateComponent(NodeSemantic nodeType)
    {
      switch (nodeType)
      {
        case NodeSemantic.Stab:
          m_stabCurves = GetStabCurves();
          break;

        case NodeSemantic.Notch:
          m_isectNotchCurves = GetIsectNotchCurves();
          m_distNotchCurve = GetDistNotchCurve();
          break;

        case NodeSemantic.CornerSmooth:
          m_smoothCurves = GetSmoothCurves();
          break;

        // Only the margin is rebuilt here. The distance notch and smoothing keep the geometry
        // built on the previous margin until their own case or UpdateAll runs.
        case NodeSemantic.Margin:
          m_marginCurve = GetMarginCurve();
          break;

        case NodeSemantic.Marker:
          m_markerCurves = GetMarkerCurves();
          break;
      }
    }

    /// <summary>
    /// Draw all curves and returns generated image
    /// </summary>
    public Image GetCurrentImage(Size imgSize)
    {
      var curves = GroupCurves();
      // Dictionary Keys and Values list entries in the same order, so curves2[i] keeps its colour
      // colors[i].
      var curves2 = new List<Curve>(curves.Keys);
      var colors = new List<Color>(curves.Values);

      var img = new Bitmap(imgSize.Width, imgSize.Height);

      var emptyList = new List<Rhino.DocObjects.AnnotationObjectBase>();
      var emptyList2 = new List<ProcessingApplication>();

      var option = new PartThumbnailOptions(img.Size.Height, -1, IxdeTo.Parts.PartThumbnailOptions.Mark.None, false, false, null, false);


      Utility.RenderSmooth(Graphics.FromImage(img), curves2, colors, emptyList, option, false, emptyList2);
      return img;
    }

    private Dictionary<Curve, Color> GroupCurves()
    {
      var ret = new Dictionary<Curve, Color>();

      var baseColor = Utility.GetForegroundColor();
      // The base line is always drawn, in the foreground colour. Every other feature is added only
      // when its field is non-null.
      ret.Add(m_previewBaseCurve, baseColor);

      if (m_marginCurve != null)
        ret.Add(m_marginCurve, NodeSettings.MarginColor);

      if (m_markerCurves != null)
      {
        foreach (var item in m_markerCurves)
          ret.Add(item, NodeSettings.MarkerColor);
      }

      if (m_stabCurves != null)
      {
        foreach (var item in m_stabCurves)
          ret.Add(item, NodeSettings.StabColor);
      }

      if (m_isectNotchCurves != null)
      {
        foreach (var item in m_isectNotchCurves)
          ret.Add(item, NodeSettings.NotchColor);
      }

      if (m_distNotchCurve != null)
        ret.Add(m_distNotchCurve, NodeSettings.NotchColor);

      if (m_smoothCurves != null)
      {
        foreach (var item in m_smoothCurves)
          ret.Add(item, NodeSettings.SmoothColor);
      }

      return ret;
    }


    private Curve GetMarginCurve()
    {
      var offset = m_template.MarginOffset;

      // A zero offset means no margin. The distance notch and smoothing then use the base line
      // instead.
      if (offset == 0)
        return null;

      // Both offset points, at parameters 0 and 1, carry the template's offset value.
      var offsetPts = new List<MarginNode.OffsetPoint> { new MarginNode.OffsetPoint(0, offset), new MarginNode.OffsetPoint(1, offset) };
      var appData = new MarginNode.GeometryData() { OffsetPts = offsetPts, Flip = m_template.MarginFlip, TrimSelfIntersections = false };

      return MarginNode.CreateGeometryFromData(m_previewBaseCurve, appData, 0, true);
    }

    private List<Curve> GetMarkerCurves()
    {
      var totalMarkers = m_template.MarkerNum;
      

      if (totalMarkers == 0)
        return null;
      // Marker height is clamped to at least 0.1, so a template height of 0 or -3 still previews
      // as 0.1.
      var appData = new MarkerNode.GeometryData()
        {
          MarkerHeight = Math.Max(m_template.MarkerHeight, 0.1),
          CapSize = 2,
          CapFlip = true,
          BaselineOffset = m_template.MarkerOffset,
          OffsetFlip = m_template.MarkerFlip,
          Shape = IxdeTo.MarkerNode.ShapeType.Square
        };

        // The distance lists start empty, and the out parameter lists are not read afterwards.
        var distFromStart = new List<double>();
        var distFromEnd = new List<double>();
        List<double> startParams = null;
        List<double> endParams = null;

        return MarkerNode.CreateEqualGeometries(m_previewBaseCurve, totalMarkers, appData, 50, 50,
          ref distFromStart,
          ref distFromEnd,
          out startParams,
          out endParams
        );
      
    }


    private List<Curve> GetStabCurves()
    {
      int totalStabs = m_template.StabNum;

      if (totalStabs == 0)
        return null;

      var crv = m_previewBaseCurve;
      
      // Stabs are spread over the whole line, with no distance kept from either end.
      var appData = new IxdeTo.MultiObjectNode.GeometryData()
        {
          ObjectCount = totalStabs,
          DistanceFromStart = 0,
          DistanceFromEnd = 0,
          HalfStartEndDistance = false,
          Flip = m_template.StabFlip,
          Offset = m_template.StabOffset
        };

      return StabNode.CreateGeometryFromData(crv, appData, m_template.StabRadius);
      
    }

    private Curve[] GetIsectNotchCurves()
    {
      var shape = m_template.IsectNotchShape;

      // A null, empty or "-" shape name means no intersection notch.
      if (string.IsNullOrEmpty(shape) || shape == "-")
        return null;

      var appData = new NotchNode.GeometryData
      {
        Shape = BorderTemplate.NotchNameToShape(shape),
        Width = m_template.IsectNotchWidth,
        Height = m_template.IsectNotchHeight,
        IsectHint = m_previewBaseCurve.Domain.Mid,
        Flip = m_template.IsectNotchFlip,
        SmoothRadius = 0,
        IsNormal = false
      };

      var curves = new Curve[2];

      // One notch is built at each end, where a neighbour line meets the base. The flag is
      // inverted for the second call, so the end at x=50 gets the opposite setting. The first
      // curve is already built, so changing appData afterwards does not affect it.
      curves[0] = NotchNode.CreateIntersectionBasedGeometry(m_previewPrevCurve, m_previewBaseCurve, appData, false);
      appData.Flip = !appData.Flip;
      curves[1] = NotchNode.CreateIntersectionBasedGeometry(m_previewNextCurve, m_previewBaseCurve, appData, false);

      return curves;
    }

    private Curve GetDistNotchCurve()
    {
      var shape = m_template.DistNotchShape;

      if (string.IsNullOrEmpty(shape) || shape == "-")
        return null;

      // The flip is DistNotchFlip XOR MarginFlip. With both true the notch is built unflipped;
      // with exactly one true it is flipped.
      var appData = new NotchNode.GeometryData
      {
        Shape = BorderTemplate.NotchNameToShape(shape),
        Width = m_template.DistNotchWidth,
        Height = m_template.DistNotchHeight,
        SmoothRadius = 0,
        IsNormal = false,
        Flip = m_template.DistNotchFlip ^ m_template.MarginFlip
      };

      var baseCurve = (m_marginCurve == null) ? m_previewBaseCurve : m_marginCurve;
      // The notch sits at half the base length, e.g. 25 on the 50-unit line when there is no
      // margin.
      var end = baseCurve.GetLength() * 0.5;

      return NotchNode.CreateDistanceBasedGeometry(baseCurve, appData, true, end);
    }

    private Curve[] GetSmoothCurves()
    {
      double distA = m_template.SmoothDistBase;
      double distB = m_template.SmoothDistOther;

      // Smoothing needs both distances, so zero in either turns it off.
      if (distA == 0 || distB == 0)
        return null;

      // Any shape name other than "Radius" gives a chamfer.
      var sort = (m_template.SmoothShape == "Radius") ? SmoothCornerNode.Sort.Radius : SmoothCornerNode.Sort.Chamfer;
      var baseCurve = (m_marginCurve == null) ? m_previewBaseCurve : m_marginCurve;

      double intersectStart = m_previewPrevCurve.Domain.Max;
      double intersectEnd = m_previewNextCurve.Domain.Max;

      // With a flipped margin, the corners are taken at the -Y ends of the neighbour lines instead
      // of the +Y ends.
      if (m_marginCurve != null && m_template.MarginFlip)
      {
        intersectStart = m_previewPrevCurve.Domain.Min;
        intersectEnd = m_previewNextCurve.Domain.Min;
      }
      var crv1 = new SmoothCornerNode.GeometryData()
      {
        SmoothType = sort,
        SignedDistA = distA,
        SignedDistB = distB,
        CurveAParam = baseCurve.Domain.Mid,
        CurveBParam = intersectStart
      };

      var smooth1 = SmoothCornerNode.CreateTwoCurvesGeometry(baseCurve, m_previewPrevCurve, crv1);

      var crv2 = crv1;
      // The second corner lies at the far end of the base, so distance A is negated. smooth1 is
      // already built, so editing crv2 leaves it unchanged.
      crv2.SignedDistA = -distA;
      crv2.CurveBParam = intersectEnd;

      var smooth2 = SmoothCornerNode.CreateTwoCurvesGeometry(baseCurve, m_previewNextCurve, crv2);
      var ret = new Curve[2];
      ret[0] = smooth1;
      ret[1] = smooth2;

      return ret;
    }
  }
}
