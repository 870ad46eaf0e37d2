/*
 * Traces the image bitmap of a layer's material into Rhino curves, previews them and, on OK, adds
 * them to the document. A change to either stepper restarts a 0.6-second timer. When it fires,
 * DrawPreview runs AutoTrace under the activity indicator with a cancellation token. AutoTrace
 * shrinks the bitmap, binarizes it, runs Potrace, maps the result into model space through the
 * layer's image remapping and joins it into CurveList. When the trace completes, a temporary
 * display conduit draws CurveList. BrushTrace and CouldBeConnected rework CurveList in place by
 * refitting selected closed curves and merging near-parallel fits, so CurveList is the state
 * shared by every step.
 */
using Eto.Forms;
using IxdeTo;
using IxdeTo.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace FenreRio.UX
{
  public partial class AutoTraceDialog : PatternNodeEtoDialog
  {
    private RhinoDoc m_doc;
    private Layer m_layer;
    /// <summary>
    /// Supplies the layer's material texture and the remap transform that places traced pixels in
    /// model space.
    /// </summary>
    private ImageScanManagerBase m_imageScanManager;

    // UI Components local to this dialog
    private Label m_resolutionLbl;
    private CustomEtoNumericStepper m_resolutionStepper;
    private Label m_blackThresholdLbl;
    private CustomEtoNumericStepper m_blackThresholdStepper;
    private CustomActivityIndicator m_activityDrawable;
    private Button m_cancelBtn;
    private Button m_okBtn;

    /// <summary>
    /// Integer copy of the resolution stepper. AutoTrace turns it into the bitmap scale factor.
    /// </summary>
    internal int ResolutFactor = 2;
    /// <summary>
    /// Fraction from 0 to 1. The stepper shows it as a percent.
    /// </summary>
    internal double BlackThreshold = 0.8;
    /// <summary>
    /// Set by AutoTrace from the bitmap it loads. The conversion methods divide by it, so they must
    /// run after that load.
    /// </summary>
    private float m_imageDpi;

    /// <summary>
    /// Latest trace result. AutoTrace replaces it whole, BrushTrace edits it, and OK adds its
    /// curves to the document.
    /// </summary>
    internal List<Curve> CurveList = new List<Curve>();
    /// <summary>
    /// AutoTrace's out parameter sets this to a new empty list on every trace.
    /// </summary>
    internal List<Curve> FittedList = new List<Curve>();

    /// <summary>
    /// Debounce timer, so that a burst of stepper changes starts only one trace.
    /// </summary>
    private UITimer m_delayTimer = new UITimer();

    public AutoTraceDialog(RhinoDoc doc, Layer layer, ImageScanManagerBase imageScanManager)
    {
      m_doc = doc;
      m_layer = layer;
      m_imageScanManager = imageScanManager;

      // Creates the controls. Every later line in the constructor dereferences them, so this call
      // must come first.
      InitializeComponent();

      ID = "AutoTraceWindow";
      LocalizeForm();
      Title = I18n.Tr("AutoTracing Options");

      m_okBtn.Click += OnOkButtonClick;
      m_cancelBtn.Click += OnCloseBtnClick;

      // Runs before the ValueChanged handlers are attached, so setting the stepper values here
      // does not start the timer. The first preview comes from FillForm's own DrawPreview call.
      FillForm();

      m_delayTimer.Interval = .6;
      // Stop then Start restarts the countdown, so the trace runs only 0.6 s after the last
      // change.
      m_resolutionStepper.ValueChanged += (s, e) =>
      {
        m_delayTimer.Stop();
        m_delayTimer.Start();
      };
      m_blackThresholdStepper.ValueChanged += (s, e) =>
      {
        m_delayTimer.Stop();
        m_delayTimer.Start();
      };

      m_delayTimer.Elapsed += (s, e) =>
      {
        // Stopping first makes each countdown fire only once.
        m_delayTimer.Stop();
        DrawPreview();
      };

      // The conduit is enabled only inside this using block, because its Dispose sets Enabled to
      // false. The redraw and RhinoApp.Wait make Rhino draw CurveList while the conduit is still
      // on.
      m_activityDrawable.CompletedCallback = () =>
      {
        using (var previewconduit = new AutoTracePreview(m_doc)
        {
          CurveList = CurveList
        })
        {
          m_doc.Views.Redraw();
          RhinoApp.Wait();
        }
      };
    }

    public override void SetDefaultButton()
    {
      // Makes Enter activate OK.
      DefaultButton = m_okBtn;
    }

    protected void LocalizeForm()
    {
      Title = I18n.Tr("AutoTracing Options");
      m_resolutionLbl.Text = I18n.Tr("Resolution accuracy");
      m_blackThresholdLbl.Text = I18n.Tr("Black threshold");
    }

    /// <summary>
    /// Converts the fraction to a percent, so 0.8 shows as 80. Then it starts the first trace.
    /// </summary>
    protected override void FillForm()
    {
      m_resolutionStepper.Value = ResolutFactor;
      m_blackThresholdStepper.Value = BlackThreshold * 100;

      DrawPreview();
    }

    protected override void MapEvents()
    {
    }

    /// <summary>
    /// Reads both steppers before the new trace starts. The cast truncates, so 2.5 becomes 2, and a
    /// threshold of 80 becomes 0.8.
    /// </summary>
    private void DrawPreview(object? sender = null, EventArgs? e = null)
    {
      m_activityDrawable.StopAnimation();

      ResolutFactor = (int)m_resolutionStepper.Value;
      BlackThreshold = m_blackThresholdStepper.Value / 100;

      m_activityDrawable.StartAnimation((token) =>
      {
        // The out argument replaces FittedList with the empty list that AutoTrace creates.
        AutoTrace(m_layer, ResolutFactor, BlackThreshold, out FittedList, token);
      });
    }

    /// <summary>
    /// Shows CurveList once through a conduit that is switched off again when the using block ends.
    /// </summary>
    private void DrawPreviewBrush(object? sender = null, EventArgs? e = null)
    {
      using (var previewconduit = new AutoTracePreview(m_doc)
      {
        CurveList = CurveList
      })
      {
        m_doc.Views.Redraw();
      };
    }

    private void OnCloseBtnClick(object? sender, EventArgs e)
    {
      m_doc.Views.Redraw();
      Close();
    }
    /// <summary>
    /// Adds each traced curve to the document with default attributes, then redraws so it shows at
    /// once.
    /// </summary>
    private void OnOkButtonClick(object? sender, EventArgs e)
    {
      for (int i = 0; i < CurveList.Count; i++)
      {
        m_doc.Objects.AddCurve(CurveList[i]);
      }

      m_doc.Views.Redraw();

      Close();
    }
    private void OnBrushBtnClick(object? sender, EventArgs e)
    {
      // Hands BrushTrace, with the current FittedList, to PatternNodePushButton, then previews
      // CurveList.
      PatternNodePushButton((s, args) =>
      {
        BrushTrace(FittedList);
      });

      DrawPreviewBrush(sender, e);
    }

    #region Utilities...
    /// <summary>
    /// Each costly stage is followed by a cancellation check. ThrowIfCancellationRequested throws
    /// OperationCanceledException, so a cancelled run never reaches the next stage, and CurveList
    /// is changed only at the end.
    /// </summary>
    internal void AutoTrace(Layer layer, double resolutionFactor, double blackthreshold, out List<Curve> fittedList, CancellationToken token)
    {
      fittedList = new List<Curve>();
      // Scale applied to the bitmap. A factor of 2 gives 3² / 121 ≈ 0.074, and the maximum of 10
      // gives 121 / 121 = 1, the full size.
      double inflationFactor = Math.Pow(resolutionFactor + 1, 2) / 121;
      var tex = m_imageScanManager.GetMaterialForLayerNamed(layer.Name).GetBitmapTexture();

      if (token.IsCancellationRequested)
      {
        token.ThrowIfCancellationRequested();
        return;
      }
      // The using block disposes only the loaded bitmap. The resized copy is not disposed here.
      using (var origBmp = new Bitmap(tex.FileReference.FullPath))
      {
        m_imageDpi = origBmp.HorizontalResolution;
        var blackBmp = Utility.ResizeBitmap(origBmp,
          (int)Math.Floor(origBmp.Width * inflationFactor), (int)Math.Floor(origBmp.Height * inflationFactor));
        if (token.IsCancellationRequested)
        {
          token.ThrowIfCancellationRequested();
          return;
        }
        // Maps the fraction onto a 0–254 gray level, so 0.8 gives floor(203.2) = 203.
        var binaryData = Potrace.BitMapToBinary(blackBmp, (int)Math.Floor(blackthreshold * 254));
        if (token.IsCancellationRequested)
        {
          token.ThrowIfCancellationRequested();
          return;
        }
        var returnList = new ArrayList();
        // Fills returnList with lists of Potrace.Curve arrays. ConvertToCurveList reads it in that
        // nested shape.
        Potrace.potrace_trace(binaryData, returnList);
        if (token.IsCancellationRequested)
        {
          token.ThrowIfCancellationRequested();
          return;
        }
        // Passes the original bitmap size, because GetMeshPoint divides Potrace coordinates by the
        // scale factor to get back to original pixels.
        CurveList = ConvertToCurveList(layer, returnList, inflationFactor, origBmp.Width, origBmp.Height);
        if (token.IsCancellationRequested)
        {
          token.ThrowIfCancellationRequested();
          return;
        }
      }
    }

    /// <summary>
    /// Adds CurveList to the document only to get object ids for BrushUtils' selection, then
    /// deletes those objects again. Each selected closed curve is either kept, when it is already
    /// in prevFittedCurves, or refitted. The curves it stood for are then replaced in CurveList by
    /// the merged fits.
    /// </summary>
    internal void BrushTrace(List<Curve> prevFittedCurves)
    {
      List<Guid> ids = new List<Guid>();
      for (int i = 0; i < CurveList.Count; i++)
      {
        var guid = m_doc.Objects.AddCurve(CurveList[i]);
        ids.Add(guid);
      }
      List<Curve> newCrvs = new List<Curve>();
      List<Curve> fittedCrvs = new List<Curve>();

      BrushUtils brushUtils = new BrushUtils(m_doc);

      bool b = brushUtils.GetClosedCurvesSelected(m_doc, CurveList, ids);

      // clear
      for (int i = 0; i < ids.Count; i++)
      {
        m_doc.Objects.Delete(ids[i], true);
      }

      // This return comes after the deletion, so the temporary objects are removed even when
      // nothing is selected.
      if (!b) return;

      foreach (PatternNode node in brushUtils.NodesToFit)
      {
        var curve = node.GetCachedCurve();
        newCrvs.Add(curve);
      }

      // check previously fitted curves if exist or not, if not then fit it
      var toRemove = new List<Curve>();
      for (int i = 0; i < newCrvs.Count; i++)
      {
        if (prevFittedCurves.Contains(newCrvs[i]))
        {
          // DictFitList maps the index of a node's curve to the index of its source in CurveList.
          int id_i = brushUtils.DictFitList[i];
          fittedCrvs.Add(newCrvs[i]);
          // Removals are collected and applied after the loop, so the CurveList indices that
          // DictFitList gives stay valid while the loop runs.
          toRemove.Add(CurveList[id_i]);
          continue;
        }

        Curve fittedSegment;
        // A false result means too few sample points or a failed solve. The curve is then left in
        // CurveList unchanged.
        if (GetFittingCurve(newCrvs[i], out fittedSegment))
        {
          if (fittedSegment is null) continue;
          int id_i = brushUtils.DictFitList[i];

          fittedCrvs.Add(fittedSegment);
          toRemove.Add(CurveList[id_i]);
        }
      }

      foreach (Curve crv in toRemove)
      {
        CurveList.Remove(crv);
      }

      // Rewrites fittedCrvs in place, merging groups, before the fits are added to CurveList.
      CouldBeConnected(fittedCrvs);

      CurveList.AddRange(fittedCrvs);
    }

    /// <summary>
    /// Each unordered pair is tested once. A curve joins fittedCurvesChecked before its inner loop,
    /// which also skips pairing a curve with itself. TangentAt returns unit tangents, so each dot
    /// product is a cosine. Taking its absolute value ignores direction, and 0.9 accepts angles
    /// under about 25.8°. Pairs that pass are grouped transitively, and each group is replaced by
    /// one interpolated curve.
    /// </summary>
    internal void CouldBeConnected(List<Curve> fittedCurves)
    {
      double cosine_threshold = .9;
      double precentage_along_scurve_0 = .1;
      double precentage_along_scurve_1 = .9;

      var chain_of_points_connections = new HashSet<HashSet<Curve>>();

      var fittedCurvesChecked = new List<Curve>();

      for (int i = 0; i < fittedCurves.Count; i++)
      {
        var curve0 = fittedCurves[i];
        fittedCurvesChecked.Add(curve0);

        for (int j = 0; j < fittedCurves.Count; j++)
        {
          var curve1 = fittedCurves[j];
          if (fittedCurvesChecked.Contains(curve1)) continue;

          // Parameters at 10% and 90% of each domain. For a domain of [0, 4] these are 0.4 and
          // 3.6.
          double t0 = curve0.Domain.Min + (curve0.Domain.Max - curve0.Domain.Min) * precentage_along_scurve_0;
          double t1 = curve1.Domain.Min + (curve1.Domain.Max - curve1.Domain.Min) * precentage_along_scurve_0;
          double t2 = curve0.Domain.Min + (curve0.Domain.Max - curve0.Domain.Min) * precentage_along_scurve_1;
          double t3 = curve1.Domain.Min + (curve1.Domain.Max - curve1.Domain.Min) * precentage_along_scurve_1;
          
          Vector3d tan00_0 = curve0.TangentAt(t0);
          Vector3d tan0_1 = curve1.TangentAt(t1);
          Vector3d tan1_0 = curve0.TangentAt(t2);
          Vector3d tan1_1 = curve1.TangentAt(t3);
          
          double dot00 = Vector3d.Multiply(tan00_0, tan0_1);
          double dot11 = Vector3d.Multiply(tan1_0, tan1_1);
          double dot01 = Vector3d.Multiply(tan00_0, tan1_1);
          double dot10 = Vector3d.Multiply(tan1_0, tan0_1);

          if (Math.Abs(dot00) > cosine_threshold ||
            Math.Abs(dot01) > cosine_threshold ||
            Math.Abs(dot10) > cosine_threshold ||
            Math.Abs(dot11) > cosine_threshold)
          {
            var pointsToConnect = new HashSet<Point3d>();
            pointsToConnect.Add(curve0.PointAt(t0));
            pointsToConnect.Add(curve0.PointAt(t2));
            pointsToConnect.Add(curve1.PointAt(t1));
            pointsToConnect.Add(curve1.PointAt(t3));

            bool exist = false;
            HashSet<Curve>? merged = null;
            // Every group that holds either curve is merged into the first one found. The others
            // are unioned into it and dropped. ToList takes a snapshot, because sets are removed
            // during the loop.
            foreach (var set in chain_of_points_connections.Where(s => s.Contains(curve0) || s.Contains(curve1)).ToList())
            {
              if (merged == null)
              {
                merged = set;
                set.Add(curve0);
                set.Add(curve1);
                exist = true;
              }
              else
              {
                merged.UnionWith(set);
                chain_of_points_connections.Remove(set);
              }
            }
            // Neither curve was in a group, so the pair starts a new group.
            if (!exist)
              chain_of_points_connections.Add(new HashSet<Curve>() { curve0, curve1 });
          }
        }
      }

      // Each group becomes one curve through the start, middle and end points of its members, and
      // those members leave fittedCurves.
      foreach (var connection in chain_of_points_connections)
      {
        var list = new List<Point3d>();
        foreach (var crv in connection)
        {
          list.Add(crv.PointAt(crv.Domain.Min));
          list.Add(crv.PointAt(crv.Domain.Mid));
          list.Add(crv.PointAt(crv.Domain.Max));
          fittedCurves.Remove(crv);
        }
        Curve crvDummy = SortAndInterpolate(list);
        fittedCurves.Add(crvDummy);
      }
    }

    /// <summary>
    /// Orders the points by a greedy nearest-neighbour walk and then interpolates a degree-3 curve
    /// through them. For points at x = 0, 1, 2 and 5, the farthest pair is 0 and 5. The walk starts
    /// at the one that comes first in the list, 0, then steps to 1, 2 and 5.
    /// </summary>
    private Curve SortAndInterpolate(List<Point3d> points)
    {
      var sortedP = new List<Point3d>();
      var sortedD = new Dictionary<double, List<Point3d>>();
      var testedP = new List<Point3d>();

      foreach (Point3d p0 in points)
      {
        testedP.Add(p0);
        foreach (Point3d p1 in points)
        {
          // testedP holds p0 and the points before it, so each pair is measured once and no point
          // is paired with itself.
          if (testedP.Contains(p1)) continue;

          // Keyed by distance, so of two pairs at exactly the same distance only the last is kept.
          sortedD[p0.DistanceTo(p1)] = new List<Point3d>() { p0, p1 };
        }
      }
      var maxKey = MathHelper.Max(new List<double>(sortedD.Keys));

      // The walk starts from one end of the farthest-apart pair and then steps to the nearest point
      // not yet taken. This orders the points roughly along the chain.
      var oppositePoint = sortedD[maxKey][0];
      sortedP.Add(oppositePoint);
      sortedD.Remove(maxKey);

      while (sortedP.Count < points.Count)
      {
        double shortestDistance = double.MaxValue;
        Point3d nearest = oppositePoint;
        foreach (var point in points)
        {
          if (sortedP.Contains(point)) continue;
          double d = oppositePoint.DistanceTo(point);
          if (d < shortestDistance)
          {
            shortestDistance = d;
            nearest = point;
          }
        }
        // If only points equal to ones already taken remain, Contains skips them all and the walk
        // stops. The curve can then have fewer points than the input.
        if (shortestDistance == double.MaxValue) break;
        sortedP.Add(nearest);

        oppositePoint = sortedP[sortedP.Count - 1];
      }

      return Curve.CreateInterpolatedCurve(sortedP, 3);
    }

    /// <summary>
    /// Samples points from crv and fits a curve to them by least squares, solving x and y
    /// separately against one system matrix. The sample count minus one is nPoints, and 60% of it
    /// is used for control points. For example, 11 samples give nPoints = 10 and 6 control points.
    /// At least 4 are needed, so at least 8 samples. The control polygon is the first sample,
    /// nControlPoints − 1 solved points and the last sample. A BezierCurve has degree one less than
    /// its point count, so here degreeP only feeds the parameter and knot calculations.
    /// </summary>
    private bool GetFittingCurve(Curve crv, out Curve? fittingCrv)
    {
      fittingCrv = null;
      var pts = new List<Point3d>();
      pts = TraceUtils.GetFittingPoints(crv);
      var nPoints = pts.Count - 1;
      int nControlPoints = (int)Math.Floor(0.6 * nPoints);
      if (nControlPoints < 4) return false;
      var degreeP = 3;
      var xPoint = new List<double>();
      var yPoint = new List<double>();
      for (int i = 0; i < nPoints + 1; i++)
      {
        xPoint.Add(pts[i].X);
        yPoint.Add(pts[i].Y);
      }
      var evalPar = TraceUtils.ComputeEvalPar(degreeP, nControlPoints, nPoints, pts);
      var knots = TraceUtils.ComputeKnots(degreeP, nControlPoints, nPoints, evalPar);
      var systMatr = TraceUtils.ComputeSystemMatrix(degreeP, nControlPoints, nPoints, knots, evalPar);
      double[] cXPoints;
      if (!TraceUtils.ApproxCntrlPnts(degreeP, nControlPoints, nPoints, knots, evalPar, xPoint, systMatr, out cXPoints)) return false;
      double[] cYPoints;
      if (!TraceUtils.ApproxCntrlPnts(degreeP, nControlPoints, nPoints, knots, evalPar, yPoint, systMatr, out cYPoints)) return false;
      var controlPoints = new List<Point2d>() { new Point2d(xPoint[0], yPoint[0]) };
      for (int i = 0; i < nControlPoints - 1; i++)
      {
        controlPoints.Add(new Point2d(cXPoints[i], cYPoints[i]));
      }
      controlPoints.Add(new Point2d(xPoint[nPoints], yPoint[nPoints]));
      var bezier = new BezierCurve(controlPoints);
      fittingCrv = bezier.ToNurbsCurve();

      fittingCrv = fittingCrv;
      return true;
    }
    #endregion

    #region Potrace conversion
    /// <summary>
    /// Divides by resMulti to get back to original-bitmap pixels, measures from the image centre
    /// and flips y. For example, with width 200 and resMulti 0.5, x = 50 becomes pixel 100, which
    /// is 0 from the centre.
    /// </summary>
    private static Point3d GetMeshPoint(double potracePntX, double potracePntY, double resMulti, int bmpWidth, int bmpHeight, double pixelToModelUnitScale)
    {
      return new Point3d((potracePntX / resMulti - bmpWidth * 0.5) * pixelToModelUnitScale,
          (bmpHeight * 0.5 - potracePntY / resMulti) * pixelToModelUnitScale,
          0.0);
    }
    private Curve ConvertCurveFromPotrace(Layer layer, Potrace.Curve crv, double resMulti, int originalBmpWidth, int originalBmpHeight)
    {
      var remap = m_imageScanManager.ImageScanRemappings[layer];
      // One image pixel is 1/DPI inch at the bitmap's own resolution, as the image mesh is sized,
      // then converted to model units. Example: 96 DPI in millimetres gives 25.4 / 96, about
      // 0.265 mm per pixel.
      double pixelToModelUnitScale = RhinoMath.UnitScale(UnitSystem.Inches, m_doc.ModelUnitSystem) / m_imageDpi;

      Point3d ptA = GetMeshPoint(crv.A.x, crv.A.y, resMulti, originalBmpWidth, originalBmpHeight, pixelToModelUnitScale);
      Point3d ptC0 = GetMeshPoint(crv.ControlPointA.x, crv.ControlPointA.y, resMulti, originalBmpWidth, originalBmpHeight, pixelToModelUnitScale);
      Point3d ptC1 = GetMeshPoint(crv.ControlPointB.x, crv.ControlPointB.y, resMulti, originalBmpWidth, originalBmpHeight, pixelToModelUnitScale);
      Point3d ptB = GetMeshPoint(crv.B.x, crv.B.y, resMulti, originalBmpWidth, originalBmpHeight, pixelToModelUnitScale);

      // The remap places the points in model space. Converting to Point2d afterwards drops any Z
      // the transform adds.
      ptA.Transform(remap.Transform);
      ptC0.Transform(remap.Transform);
      ptB.Transform(remap.Transform);
      ptC1.Transform(remap.Transform);

      // Potrace gives a cubic segment as two end points and two control points, in the order A,
      // control A, control B, B.
      BezierCurve nurbs = new BezierCurve(new List<Point2d>() { new Point2d(ptA), new Point2d(ptC0), new Point2d(ptC1), new Point2d(ptB) });
      return nurbs.ToNurbsCurve();
    }
    /// <summary>
    /// Same mapping as the cubic case, for a straight Potrace segment.
    /// </summary>
    private Curve ConvertLineFromPotrace(Layer layer, Potrace.Curve crv, double resMulti, int originalBmpWidth, int originalBmpHeight)
    {
      var remap = m_imageScanManager.ImageScanRemappings[layer];
      double pixelToModelUnitScale = RhinoMath.UnitScale(UnitSystem.Inches, m_doc.ModelUnitSystem) / m_imageDpi;

      Point3d ptA = GetMeshPoint(crv.A.x, crv.A.y, resMulti, originalBmpWidth, originalBmpHeight, pixelToModelUnitScale);
      Point3d ptB = GetMeshPoint(crv.B.x, crv.B.y, resMulti, originalBmpWidth, originalBmpHeight, pixelToModelUnitScale);

      ptA.Transform(remap.Transform);
      ptB.Transform(remap.Transform);

      return new LineCurve(new Point2d(ptA), new Point2d(ptB));
    }
    /// <summary>
    /// Turns every segment into a curve, whatever its kind, then joins the segments that meet end
    /// to end, so each outline comes back as connected curves.
    /// </summary>
    private List<Curve> ConvertToCurveList(Layer layer, ArrayList listOfCurveArrays, double resMulti, int originalBmpWidth, int originalBmpHeigth)
    {
      var list = new List<Curve>();
      for (int i = 0; i < listOfCurveArrays.Count; i++)
      {
        var curveArray1 = listOfCurveArrays[i] as ArrayList;
        foreach (var potraceCurves in curveArray1)
        {
          var potraceCurve = potraceCurves as Potrace.Curve[];
          foreach (var c in potraceCurve)
          {
            if (c.Kind == Potrace.CurveKind.POTRACE_CURVETO)
              list.Add(ConvertCurveFromPotrace(layer, c, resMulti, originalBmpWidth, originalBmpHeigth));
            else
              list.Add(ConvertLineFromPotrace(layer, c, resMulti, originalBmpWidth, originalBmpHeigth));
          }
        }
      }

      return new List<Curve>(Curve.JoinCurves(list));
    }
    #endregion
    /// <summary>
    /// Draws CurveList and SegmentList in black at width 1 while Enabled. Dispose turns it off, so
    /// wrapping it in using limits the preview to that block.
    /// </summary>
    public class AutoTracePreview : ZalmedexDisplayConduit, IDisposable
    {
      public List<Rhino.Geometry.Curve> CurveList = new List<Rhino.Geometry.Curve>();
      public List<Rhino.Geometry.Curve> SegmentList = new List<Rhino.Geometry.Curve>();

      public AutoTracePreview(RhinoDoc doc) : base(doc)
      {
        Enabled = true;
      }

      protected override void PostDrawObjects(Rhino.Display.DrawEventArgs e)
      {
        if (!IsValidDoc(e)) return;
        base.PostDrawObjects(e);
        foreach (var curve in CurveList)
        {
          e.Display.DrawCurve(curve, Color.Black, 1);
        }

        foreach (var curve in SegmentList)
        {
          e.Display.DrawCurve(curve, Color.Black, 1);
        }
      }

      public void Dispose()
      {
        Enabled = false;
      }
    }
  }
}
