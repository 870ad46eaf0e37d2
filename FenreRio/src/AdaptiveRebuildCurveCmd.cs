/*
 * Rebuilds or refits the selected curves in a Rhino document and puts the results in place of the
 * originals. The command gathers the curves and reads the saved options, or takes them from a
 * dialog in interactive runs, and stores them back. It then either fits each curve or hands the
 * whole list to Rebuild. Rebuild sends a single-segment curve straight to a uniform rebuild. A
 * polycurve goes to AdaptiveRebuild, which groups consecutive segments wherever the tangent turns
 * past the cutoff angle, gets each group's point count from GetDistributedPoints, rebuilds the
 * groups and joins the pieces, and results are matched to originals by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("04a06d93-784d-4e69-8096-01d06a984dab")]
#pragma warning disable CS0618 // Type or member is obsolete
  public class AdaptiveRebuildCurveCmd : ExceptionSafeCommand
#pragma warning restore CS0618 // Type or member is obsolete
  {
    private static AdaptiveRebuildCurveCmd _instance;
    /// <summary>
    /// Keys for the values kept in the plugin settings, so the last choices seed the next run.
    /// </summary>
    private const string IsRefitKey = "refit-curve";
    private const string PointCountKey = "point-count";
    private const string AngleThresholdKey = "angle-threshold";
    private const string DegreeKey = "degree";

    public AdaptiveRebuildCurveCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the AdaptiveRebuildCurveCmd command.</summary>
    public static AdaptiveRebuildCurveCmd Instance => _instance;

    /// <summary>
    /// Returns the english command name.
    /// </summary>
    public override string EnglishName => "J_AdaptiveRebuildCurve";

    protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + @"\Utility\adaptiverebuild.html";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select curves to rebuild"));

        // Saved values seed the options, with no refit, 45 degrees, 10 points and degree 3 as the
        // given fallbacks.
        var isRefitOption = new OptionToggle(Settings.GetBool(IsRefitKey, false), "No", "Yes");
        var angleOption = new OptionDouble(Settings.GetDouble(AngleThresholdKey, 45.0));
        var pointCountOption = new OptionInteger(Settings.GetInteger(PointCountKey, 10));
        var degreeOption = new OptionInteger(Settings.GetInteger(DegreeKey, 3));
        // Command-line options are offered only in scripted runs; interactive runs take the same
        // values from the dialog instead.
        if (mode == RunMode.Scripted)
        {
          go.AddOptionToggle("Refit", ref isRefitOption);
          go.AddOptionDouble("CutoffAngle", ref angleOption);
          go.AddOptionInteger("RebuildPoints", ref pointCountOption);
          go.AddOptionInteger("RebuildDegree", ref degreeOption);
        }

        var res = GetResult.Option;
        // GetMultiple(1, 0) asks for at least one object with no upper limit; choosing an option
        // returns Option, so the prompt repeats until the get ends another way.
        while (res == GetResult.Option)
          res = go.GetMultiple(1, 0);

        var objects = new List<ObjRef>();
        var curvesToRebuild = new List<Curve>();
        for (int i = 0; i < go.ObjectCount; i++)
        {
          var obj = go.ObjectAt(i);
          // Each object is deselected, and its curve is stored at the same index as its ObjRef,
          // because results are later paired with originals by index.
          obj.Object().Select(false);
          objects.Add(obj);
          curvesToRebuild.Add(obj.Curve());
        }

        // Any end of the get that leaves no objects fails here, before the rebuild is reached.
        if (curvesToRebuild.Count == 0)
        {
          RhinoApp.WriteLine(I18n.Tr("No curves selected"));
          return Result.Failure;
        }

        bool isRefit = isRefitOption.CurrentValue;
        double angle = angleOption.CurrentValue;
        int pointCount = pointCountOption.CurrentValue;
        int curveDegree = degreeOption.CurrentValue;

        if (mode == RunMode.Interactive)
        {
          // The dialog starts from the current values, and the values it ends with replace them;
          // if it is not confirmed, the views are redrawn and the command cancels without changing
          // the document.
          using (var dlg = new AdaptiveRebuildDialog(doc, curvesToRebuild))
          {
            dlg.PointCount = pointCount;
            dlg.Angle = angle;
            dlg.Degree = curveDegree;

            if ( !EtoUtils.ShowSemiModalEto(dlg, doc, null) )
            {
              doc.Views.Redraw();
              return Result.Cancel;
            }

            angle = dlg.Angle;
            pointCount = dlg.PointCount;
            curveDegree = dlg.Degree;
            isRefit = dlg.IsRefit;
          }
        }

        // The values are saved before the rebuild, so they are kept whatever the rebuild produces.
        Settings.SetBool(IsRefitKey, isRefit);
        Settings.SetDouble(AngleThresholdKey, angle);
        Settings.SetInteger(PointCountKey, pointCount);
        Settings.SetInteger(DegreeKey, curveDegree);

        var rebuiltCurves = new List<Curve>();
        int count = 0;
        int missingPoints = 0;
        if (isRefit)
        {
          for (int i = 0; i < curvesToRebuild.Count; i++)
          {
            // Refit keeps the degree and uses a fixed fitting tolerance of 0.01; a curve that fails
            // to fit is kept as it was, so each original stays matched with its own result.
            rebuiltCurves.Add(curvesToRebuild[i].Fit(curveDegree, 0.01, RhinoMath.ToRadians(angle)) ?? curvesToRebuild[i]);
            count++;
          }
        }
        else
        {
          rebuiltCurves = Rebuild(doc, curvesToRebuild, angle, pointCount, curveDegree, out missingPoints);
          // Rebuild can return more curves than it received, because a polycurve may yield several
          // joined pieces, or fewer, because a single curve that fails is dropped; only the
          // overlapping count is replaced in place.
          count = Math.Min(rebuiltCurves.Count, objects.Count);
        }

        for (int i = 0; i < count; i++)
        {
          // Copying the original domain keeps the curve's parameter range the same as before the
          // replace.
          rebuiltCurves[i].Domain = curvesToRebuild[i].Domain;
          doc.Objects.Replace(objects[i].ObjectId, rebuiltCurves[i]);
        }
        // Results beyond the number of originals become new document curves, each passed to
        // NodeRegistry.AcquireNode with false.
        for (int i = count; i < rebuiltCurves.Count; i++)
        {
          var id = doc.Objects.AddCurve(rebuiltCurves[i]);
          var rhObj = Utility.FindObject(doc, id);
          NodeRegistry.AcquireNode(doc, rhObj, false);
        }

        // Originals left without a result are deleted, so the document ends with as many curves as
        // the rebuild produced.
        for (int i = count; i < objects.Count; i++)
          Utility.DeleteRhinoObject(doc, objects[i].ObjectId);

        // missingPoints is positive only when the requested count was below degree + 1 points per
        // group; the warning goes to a dialog interactively and to the command line in scripts.
        if (missingPoints > 0)
        {
          string message = I18n.Tr("Selected number of points was insufficient to rebuild the curve.");
          message += $" {missingPoints} " + I18n.Tr("points were added");

          if (mode == RunMode.Interactive)
            Dialogs.ShowMessage(message, I18n.Tr("Insufficient point"), ShowMessageButton.OK, ShowMessageIcon.Warning);
          else
            RhinoApp.WriteLine(message);
        }
        doc.Views.Redraw();
        return Result.Success;
      }
    }

    /// <summary>
    /// Processes the curves in order and appends zero, one or several results for each. Each
    /// polycurve's AdaptiveRebuild call assigns missingPoints, so the value returned comes from the
    /// last polycurve, or is 0 if there was none.
    /// </summary>
    internal static List<Curve> Rebuild(RhinoDoc doc, List<Curve> curves, double angle, int pointCount, int curveDegree, out int missingPoints)
    {
      var rebuiltCurves = new List<Curve>();
      missingPoints = 0;
      foreach (var curve in curves)
      {
        // Only curves that split into more than one segment take the adaptive path, which needs at
        // least two segments.
        var segments = curve.DuplicateSegments();
        if (segments.Length > 1)
        {
          var divided = AdaptiveRebuild(segments, doc, angle, pointCount, curveDegree, out missingPoints);
          rebuiltCurves.AddRange(divided);
        }
        else
        {
          // Open single-segment curves keep their end tangents, while closed ones are rebuilt
          // without that constraint. A null result is reported and dropped, which moves every
          // later result up one position.
          var rebuiltCurve = Rebuild(curve, pointCount, curveDegree, !curve.IsClosed);
          if (rebuiltCurve != null)
            rebuiltCurves.Add(rebuiltCurve);
          else
            RhinoApp.WriteLine(I18n.Tr("Cannot rebuild selected curve"));
        }
      }
      return rebuiltCurves;
    }

    private static Curve[] AdaptiveRebuild(Curve[] curves, RhinoDoc doc, double threshold, int pointCount, int curveDegree, out int missingPoints)
    {
      // The chain counts as closed when the first segment's start touches either end of any later
      // segment, within 0.01 per coordinate.
      var curuveStart = curves[0].PointAtStart;
      var isClosed = false;
      int i = 1;
      while (!isClosed && i < curves.Length)
      {
        if (Close(curuveStart, curves[i].PointAtStart) || Close(curuveStart, curves[i].PointAtEnd))
          isClosed = true;
        i++;
      }

      Point3d lastPt;
      // lastPt starts at whichever end of the first segment touches the second segment.
      if (Close(curves[0].PointAtStart, curves[1].PointAtStart) || Close(curves[0].PointAtStart, curves[1].PointAtEnd))
      {
        lastPt = curves[0].PointAtStart;
      }
      else
      {
        lastPt = curves[0].PointAtEnd;
      }
      int segmentStartIndex = 0;
      var thresholdRad = RhinoMath.ToRadians(threshold);
      var segments = new List<IndexPair>();
      // Closed chains also test the joint from the last segment back to the first, since nextIndex
      // wraps to 0; open chains stop one joint short.
      int curveCount = isClosed ? curves.Length : curves.Length - 1;
      for (int j = 0; j < curveCount; j++)
      {
        int nextIndex = j < curves.Length - 1 ? j + 1 : 0;
        var curve = curves[j];
        var next = curves[nextIndex];
        // Tangents are taken at the end of each segment nearest lastPt; afterwards lastPt moves to
        // the current segment's end farther from it.
        double param = GetCloserEndParam(curve, lastPt);
        double nextParam = GetCloserEndParam(next, lastPt);

        var tan = curve.TangentAt(param);
        var nextTan = next.TangentAt(nextParam);

        // A turn sharper than the cutoff ends the current group at j and starts the next one at
        // nextIndex. Example: four open segments, a 90 degree turn between the second and third,
        // and a 45 degree cutoff record group (0,1) and start the next group at 2.
        if (Vector3d.VectorAngle(tan, nextTan) > thresholdRad)
        {
          segments.Add(new IndexPair(segmentStartIndex, j));
          segmentStartIndex = nextIndex;
        }

        lastPt = curve.PointAt(GetFartherEndParam(curve, lastPt));
      }
      // With no break, the whole chain is one group; otherwise a trailing group is added unless
      // the last recorded group already ends at the final segment, which gives (0,1) and (2,3) in
      // the example.
      if (segments.Count == 0)
        segments.Add(new IndexPair(0, curves.Length - 1));
      if (segments[segments.Count - 1].J != curves.Length - 1)
        segments.Add(new IndexPair(segmentStartIndex, curves.Length - 1));

      var rebuiltCurves = new List<Curve>();
      // The point counts come back keyed by each group's start index.
      var distributedPts = GetDistributedPoints(curves.ToList(), pointCount, segments, curveDegree, out missingPoints);

      foreach (var segment in segments)
      {
        if (segment.J - segment.I > 0)
        {
          // A closed chain that forms a single group subtracts segment count + 1 from the count. A
          // closed chain with several groups adds one, and so does any open group after the first.
          int totalPtCount = distributedPts[segment.I];
          if (isClosed)
          {
            // Example: a closed four-segment chain with 8 points and degree 3 gives 8 - 5 = 3,
            // which is at most 4, so the count falls back to 8 - 2 = 6; with 10 points it stays at
            // 5.
            if (segments.Count == 1)
            {
              totalPtCount -= curves.Length + 1;
              if (totalPtCount <= curveDegree + 1)
              {
                if (pointCount == (curveDegree + 1) || (pointCount == curveDegree + 2))
                  totalPtCount = pointCount;
                else
                  totalPtCount = pointCount - 2;
              }
            }
            else
            {
              totalPtCount++;
            }
          }
          else if (segment.I != 0)
          {
            totalPtCount++;
          }

          // The group's segments are joined with a 0.01 tolerance, and each joined piece is
          // rebuilt with the same count; a piece that cannot be rebuilt is kept unchanged.
          foreach (var curve in Slice(curves, segment.I, segment.J).JoinCurves(0.01, false))
          {
            var rebuilt = Rebuild(curve, totalPtCount, curveDegree);
            if (rebuilt != null)
              rebuiltCurves.Add(rebuilt);
            else
              rebuiltCurves.Add(curve);
          }
        }
        else
        {
          Curve rebuilt;
          // A one-segment group gets one extra point when it is not the first group or when the
          // chain is closed.
          if ((segment.I > 0) | isClosed)
            rebuilt = Rebuild(curves[segment.I], distributedPts[segment.I] + 1, curveDegree);
          else
            rebuilt = Rebuild(curves[segment.I], distributedPts[segment.I], curveDegree);

          if (rebuilt != null)
            rebuiltCurves.Add(rebuilt);
          else
            rebuiltCurves.Add(curves[segment.I]);
        }
      }

      // The results are rejoined at 2.1 times the model tolerance, so adjacent rebuilt groups
      // whose ends meet become one curve again.
      return rebuiltCurves.JoinCurves(doc.ModelAbsoluteTolerance * 2.1, false);
    }

    /// <summary>
    /// Shares pointCount among the groups in proportion to their length, rounding each share and
    /// raising it to at least degree + 1. When the request is below that total minimum,
    /// missingPoints holds the shortfall and the budget is raised to the minimum; a negative
    /// missingPoints means there was no shortfall.
    /// </summary>
    internal static Dictionary<int, int> GetDistributedPoints(List<Curve> curves, int pointCount, List<IndexPair> segments, int curveDegree, out int missingPoints)
    {
      var lengths = new List<double>();
      double totalLength = 0;
      var segmentCount = segments.Count;
      var minPointCount = curveDegree + 1;
      var minPointCountSum = segments.Count * minPointCount;
      var initalCount = pointCount;
      missingPoints = minPointCountSum - initalCount;

      // remainingCount tracks how much of the budget is still unassigned and goes negative when
      // the shares overshoot it.
      var remainingCount = pointCount > minPointCountSum ? pointCount : minPointCountSum;
      if (pointCount < minPointCountSum)
        pointCount = minPointCountSum;

      foreach (var crv in curves)
      {
        var length = crv.GetLength();
        lengths.Add(length);
        totalLength += length;
      }

      var partPointCounts = new List<double>();
      foreach (var pair in segments)
      {
        if (pair.J - pair.I > 0)
        {
          double ptCount = 0;
          for (int i = pair.I; i <= pair.J; i++)
          {
            // A group's share is the budget times its segments' length divided by the total length
            // of all segments.
            var part = pointCount * lengths[i] / totalLength;
            ptCount += part;
          }
          ptCount = Math.Round(ptCount);

          if (ptCount < minPointCount )
            ptCount += minPointCount - ptCount;

          remainingCount -= (int)ptCount;
          partPointCounts.Add(ptCount);
        }
        else
        {
          double ptCount = Math.Round(pointCount * lengths[pair.I] / totalLength);
          if (ptCount < minPointCount)
            ptCount += minPointCount - ptCount;
          remainingCount -= (int)ptCount;
          partPointCounts.Add(ptCount);
        }
      }

      var sumParts = partPointCounts.Sum();

      // Rounding and the minimum can overshoot the budget; counts are then taken back one at a
      // time, first group first, never below degree + 1. Example: a budget of 10, degree 3 and
      // lengths 30 and 70 give 3, raised to 4, and 7, a sum of 11 and a remaining count of -1, so
      // the second group drops to 6.
      if (remainingCount < 0 && sumParts > pointCount)
      {
        for (int i = 0; i < partPointCounts.Count; i++)
        {
          while (remainingCount != 0 && partPointCounts[i] > curveDegree + 1)
          {
            partPointCounts[i] -= 1;
            remainingCount++;
          }
        }
      }

      // The keys are group start indices, which match the lookups by segment start in
      // AdaptiveRebuild.
      var dictionary = new Dictionary<int, int>();
      for (int i = 0; i < segmentCount; i++)
        dictionary.Add(segments[i].I, (int)partPointCounts[i]);

      return dictionary;
    }

    /// <summary>
    /// Find curve end closer to the passed point
    /// </summary>
    /// <param name="curve"></param>
    /// <param name="point"></param>
    /// <returns>Curve parameter used to query the desired end</returns>
    private static double GetCloserEndParam(Curve curve, Point3d point)
    {
      var domain = curve.Domain;
      var pt0 = curve.PointAt(domain.T0);
      var pt1 = curve.PointAt(domain.T1);

      // A point equally far from both ends gets T1, and GetFartherEndParam also returns T1 on a
      // tie.
      if (point.DistanceTo(pt0) < point.DistanceTo(pt1))
        return domain.T0;
      return domain.T1;
    }

    /// <summary>
    /// Find curve end far from the passed point
    /// </summary>
    /// <param name="curve"></param>
    /// <param name="point"></param>
    /// <returns>Curve parameter used to query the desired end</returns>
    private static double GetFartherEndParam(Curve curve, Point3d point)
    {
      var domain = curve.Domain;
      var pt0 = curve.PointAt(domain.T0);
      var pt1 = curve.PointAt(domain.T1);

      if (point.DistanceTo(pt0) > point.DistanceTo(pt1))
        return domain.T0;
      return domain.T1;
    }

    private static List<T> Slice<T>(IEnumerable<T> list, int firstIndex, int secondIndex)
    {
      var sliced = new List<T>();
      // Both indices are inclusive, and indices past the end of the list are skipped.
      for (int i = firstIndex; i <= secondIndex && i < list.Count(); i++)
        sliced.Add(list.ElementAt(i));
      return sliced;
    }

    private static Curve Rebuild(Curve curve, int pointCount, int curveDegree, bool preserveTangents = true)
    {
      // A curve that is straight within 0.01 becomes a plain two-point line whatever count is
      // asked; otherwise a null from Rebuild passes through to the caller.
      if (!curve.IsLinear(0.01))
        return curve.Rebuild(pointCount, curveDegree, preserveTangents);
      return new LineCurve(curve.PointAtStart, curve.PointAtEnd);
    }

    private static bool Close(Point3d self, Point3d other)
    {
      // Points match when every coordinate is within 0.01, which is a per-axis test rather than a
      // distance.
      return RhinoMath.EpsilonEquals(self.X, other.X, 1e-2)
          && RhinoMath.EpsilonEquals(self.Y, other.Y, 1e-2)
          && RhinoMath.EpsilonEquals(self.Z, other.Z, 1e-2);
    }
  }
}
