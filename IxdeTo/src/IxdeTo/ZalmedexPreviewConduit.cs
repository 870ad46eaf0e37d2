/*
 * Draws temporary preview geometry in Rhino viewports for one document. The base conduit stores
 * its document and lets subclasses ignore draw events from other documents by comparing document
 * ids. PreviewConduit exposes public collections that callers fill before calling Redraw. It draws
 * faint colored bands under the scene objects, boundary, chain and arrow overlays in the
 * foreground, and preview curves, points and markers after the objects. It enables itself when
 * constructed, and Dispose disables it.
 */
using IxdeTo.Grade;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace IxdeTo
{
  public class ZalmedexDisplayConduit : DisplayConduit
  {
    protected RhinoDoc m_doc;
    protected ZalmedexDisplayConduit(RhinoDoc doc) : base()
    {
      m_doc = doc;
    }
    /// <summary>
    /// True only when the event's document has the same id as the stored one; events with no
    /// document are rejected.
    /// </summary>
    protected bool IsValidDoc(DrawEventArgs e)
    {
      if (e.RhinoDoc == null)
        return false;
      return Utility.GetIdFromDoc(e.RhinoDoc) == Utility.GetIdFromDoc(m_doc);
    }
  }
  public class PreviewConduit : ZalmedexDisplayConduit, IDisposable
  {

    public List<Curve> CurveList = new List<Curve>();
    public Color CurveColor;

    /// <summary>
    /// Starts at 1 with no scaling; values assigned through the property go through
    /// Utility.ScalePixels first.
    /// </summary>
    private int m_curveThickness = 1;
    public int CurveThickness { get => m_curveThickness; set => m_curveThickness = Utility.ScalePixels(value); }
    /// <summary>
    /// Write-only shortcut that replaces CurveList with the single given curve, or just empties it
    /// when given null.
    /// </summary>
    public Curve CurveToDraw { set { CurveList.Clear(); if (value != null) CurveList.Add(value); } }
    public Curve DottedCurve;
    public LineCurve SolidRedLine;
    public List<List<Point3d>> DottedPolylines = new List<List<Point3d>>();
    public List<Point3d> PointsToDraw = new List<Point3d>();
    public List<Line> ArrowToDraw = new List<Line>();
    public Dictionary<Curve, Color> ColoredCurves = new Dictionary<Curve, Color>();
    public List<Curve> HighlightCurve;
    public List<Curve> BoundCurves = new List<Curve>();
    public List<Curve> ChainCurves = new List<Curve>();

    public PreviewConduit(RhinoDoc doc) : base(doc)
    {
      // Enabled at once, so drawing starts as soon as the conduit is built.
      Enabled = true;
    }

    protected override void PreDrawObjects(DrawEventArgs e)
    {
      if (!IsValidDoc(e))
        return;
      foreach (var kvp in ColoredCurves)
      {
        // Draw the light background
        Color c = Color.FromArgb(50, kvp.Value);
        // Alpha 50 of 255 with a scaled width of 5 pixels gives a faint wide band that the
        // document objects are then drawn over.
        e.Display.DrawCurve(kvp.Key, c, Utility.ScalePixels(5));
      }
      base.PreDrawObjects(e);
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
      if (!IsValidDoc(e))
        return;
      // Boundary and chain curves share the chain thickness from NodeSettings, unscaled here;
      // arrows get a scaled 25-pixel head.
      Color boundaryColor = NodeSettings.BoundaryColor;
      int thickness = NodeSettings.ChainThickness;
      foreach (Curve c in BoundCurves)
      {
        e.Display.DrawCurve(c, boundaryColor, thickness);
      }
      Color chainColor = NodeSettings.ChainColor;
      foreach (Curve c in ChainCurves)
      {
        e.Display.DrawCurve(c, chainColor, thickness);
      }
      foreach (Line line in ArrowToDraw)
      {
        e.Display.DrawArrow(line, NodeSettings.ChainBuildArrowColor, Utility.ScalePixels(25), 0);
      }
      base.DrawForeground(e);
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
      if (!IsValidDoc(e))
        return;
      base.PostDrawObjects(e);
      Color usedColor = NodeSettings.PreviewColor;
      foreach (Curve c in CurveList)
      {
        e.Display.DrawCurve(c, usedColor, CurveThickness);
      }
      foreach (List<Point3d> list in DottedPolylines)
      {
        e.Display.DrawDottedPolyline(list, usedColor, false);
      }
      foreach (Point3d point in PointsToDraw)
      {
        e.Display.DrawPoint(point, PointStyle.RoundActivePoint, Utility.ScalePixels(3), usedColor);
      }
      if (HighlightCurve != null)
      {
        // Uses the RGB complement of the preview color with full opacity, so preview (255, 200, 0)
        // gives a highlight of (0, 55, 255).
        Color highlighColor = Color.FromArgb(255 - usedColor.R, 255 - usedColor.G, 255 - usedColor.B);
        foreach (Curve c in HighlightCurve)
        {
          e.Display.DrawCurve(c, highlighColor, CurveThickness);

        }
      }
      if (DottedCurve != null)
      {
        // Splits the parameter domain into 150 equal steps and draws a dotted line between the end
        // points of each; a domain from 0 to 3 gives steps of 0.02.
        double tDist = (DottedCurve.Domain.Max - DottedCurve.Domain.Min) / 150;
        double t = DottedCurve.Domain.Min;
        for (int i = 0; i < 150; i++)
        {
          e.Display.DrawDottedLine(DottedCurve.PointAt(t), DottedCurve.PointAt(t + tDist), usedColor);
          t += tDist;
        }
      }
      if (SolidRedLine != null)
      {
        // Fixed red with a 2-pixel point size that is not passed through ScalePixels.
        e.Display.DrawLine(SolidRedLine.Line, Color.Red);
        e.Display.DrawPoint(SolidRedLine.PointAtStart, PointStyle.RoundControlPoint, 2, Color.Red);
        e.Display.DrawPoint(SolidRedLine.PointAtEnd, PointStyle.RoundControlPoint, 2, Color.Red);
      }
    }
    public void Redraw()
    {
      m_doc.Views.Redraw();
    }
    public void Dispose()
    {
      Enabled = false;
    }
    /// <summary>
    /// Clears only arrows, points, preview curves and dotted polylines; ColoredCurves, BoundCurves,
    /// ChainCurves, HighlightCurve, DottedCurve and SolidRedLine keep their contents.
    /// </summary>
    public void ClearLists()
    {
      ArrowToDraw.Clear();
      PointsToDraw.Clear();
      CurveList.Clear();
      DottedPolylines.Clear();
    }
  }
}
