/*
 * Rotates a set of spring curves, together with reference curves, around centers the user picks
 * one level at a time, then merges each spring curve with its rotated copies into one trimmed
 * curve. SafeRun first collects the spring and reference curves. It then loops over a center and
 * two angle points: each rotation is applied to the latest level, or to the originals at the
 * start, and the results are stored in a SpringManager conduit that previews them. Undo pops the
 * last level from every list in step. When picking ends, Spring builds a forward and a backward
 * candidate for each spring curve, and the user picks one to add. The last level of reference
 * curves is added with a Hidden linetype, and the rotation centers are added as points if that
 * option is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using netDxf;

namespace FenreRio
{
  public class SpringRotateCurvesCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Settings keys that carry the two preview toggles from one run to the next.
    /// </summary>
    const string PreviewAllCurvesKey = "preview-all-crvs-key";
    const string AddRotationCentersKey = "add-rot-centers-key";
    static SpringRotateCurvesCmd _instance;
    public SpringRotateCurvesCmd()
    {
      // Instance returns whichever object was constructed last.
      _instance = this;
    }

    ///<summary>The only instance of the SpringRotateCurvesCmd command.</summary>
    public static SpringRotateCurvesCmd Instance => _instance;

    protected override string CommandContextHelpUrl =>
      Utility.DocPath + "\\Utility\\springcurves.html#spring_rotate";

    public override string EnglishName => "J_SpringRotateCurves";

    /// <summary>
    /// Walks the list in order, intersecting the current piece with the next curve. Forward mode
    /// keeps the piece from its start to the first hit and the next curve from that hit to its end;
    /// backward mode uses the last hit and the opposite halves. A pair with no hit, or whose first
    /// hit is an overlap, is skipped, so the following curve is tested against the same piece. C1
    /// breaks of every kept piece are recorded so the joined result can be split there and each
    /// span rebuilt on its own.
    /// </summary>
    Curve Spring(List<Curve> crvs, bool forward, int precision)
    {
      Curve lastCrv = crvs[0];
      List<Curve> allCrvs = new List<Curve>();
      List<Point3d> discontinuities = new List<Point3d>();
      for(int i=0; i<crvs.Count - 1; i++)
      {
        Curve crv2 = crvs[i+1];
        // Both the intersection and overlap tolerances are 0.001, and the overlap test looks at
        // the first event.
        if(FastIntersection.CurveCurve(lastCrv, crv2, 0.001, 0.001, out var x) && !x[0].IsOverlap)
        {
          Curve lastCrvTrimmed;
          if(forward)
          {
            lastCrvTrimmed = lastCrv.Trim(lastCrv.Domain.Min, x[0].ParameterA);
            lastCrv = crv2.Trim(x[0].ParameterB, crv2.Domain.Max);
          }
          else
          {
            lastCrvTrimmed = lastCrv.Trim(x[x.Count - 1].ParameterA, lastCrv.Domain.Max);
            lastCrv = crv2.Trim(crv2.Domain.Min, x[x.Count - 1].ParameterB);
          }
          // If the kept part is null nothing is added for it, but lastCrv has already moved on to
          // the trimmed next curve.
          if(lastCrvTrimmed == null)
            continue;
          allCrvs.Add(lastCrvTrimmed);
          double t = lastCrvTrimmed.Domain.T0;
          // GetNextDiscontinuity writes the break it finds back into t, so each pass resumes after
          // the previous break; it returns false once no break is left before T1.
          while (lastCrvTrimmed.GetNextDiscontinuity(Continuity.C1_continuous, t, lastCrvTrimmed.Domain.T1, out t))
          {
            discontinuities.Add(lastCrvTrimmed.PointAt(t));
          }
        }
      }
      // The final piece is never trimmed at its far end, so it keeps its whole tail; its breaks
      // are gathered in the block below.
      allCrvs.Add(lastCrv);
      {
        double t = lastCrv.Domain.T0;
        while (lastCrv.GetNextDiscontinuity(Continuity.C1_continuous, t, lastCrv.Domain.T1, out t))
        {
          discontinuities.Add(lastCrv.PointAt(t));
        }
      }
      var rcs = Curve.JoinCurves(allCrvs);
      // When the pieces do not close into one curve, only the first joined result is used.
      if (rcs.Length > 1)
      {
        Logger.Warning("More than a curve was joined");
      }

      if (rcs.Length < 1)
      {
        Logger.Error("Joined returned an empty curve");
        // With nothing joined, the first input curve is returned unchanged.
        return crvs[0];
      }

      var nurbsCurve = rcs[0].ToNurbsCurve();
      if (nurbsCurve == null)
      {
        Logger.Warning("Cannot convert result curve to NURBS");
        return rcs[0];
      }

      // Precision runs from 1 to 20, so coef runs from 0.1 to 2.0. At the default of 10, a
      // 40-point span keeps 40 points; at 5 it gets 20.
      var coef = 0.1 * precision;
      // The point count is rounded to the nearest integer. For example, 7 points × 0.1 gives 0.7,
      // which rounds to 1. The count is then raised to at least degree + 1.
      NurbsCurve RebuildToPrecision(NurbsCurve c) => c.Rebuild(Math.Max(c.Degree + 1, Convert.ToInt32(c.Points.Count * coef)), c.Degree, true);
      // Without breaks, the whole joined curve is rebuilt in one go.
      if (discontinuities.Count != 0)
      {
        var discontinuitiesPars = new List<double>(discontinuities.Count);
        foreach (var discontinuity in discontinuities)
        {
          // Each break point is projected back onto the joined curve; ClosestPoint returns false
          // for a point more than 0.1 away, and that break is dropped.
          if (nurbsCurve.ClosestPoint(discontinuity, out var pointPar, 0.1))
          {
            discontinuitiesPars.Add(pointPar);
          }
        }

        // Rebuilding each span separately keeps the corners at the breaks, which a single rebuild
        // would smooth over. Null spans are left in place and passed to the join as they are.
        var subCurves = nurbsCurve.Split(discontinuitiesPars);
        for (var j = 0; j < subCurves.Length; j++)
        {
          var sc = subCurves[j];
          if (sc == null)
          {
            continue;
          }

          var scnc = sc.ToNurbsCurve();
          if (scnc != null)
          {
            subCurves[j] = RebuildToPrecision(scnc);
          }
        }

        rcs = Curve.JoinCurves(subCurves);
        if (rcs.Length > 1)
        {
          Logger.Warning("More than a curve was joined");
        }

        if (rcs.Length < 1)
        {
          Logger.Error("Joined returned an empty curve");
          // If the rebuilt spans cannot be joined, the unsplit curve is rebuilt as a whole
          // instead.
          return RebuildToPrecision(nurbsCurve);
        }

        return rcs[0];
      }

      return RebuildToPrecision(nurbsCurve);
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      List<CurveObject> springCrvs = null;
      List<CurveObject> curves = null;
      GetResult res = GetResult.Cancel;
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the curves you want to spring"));
        // The first pick can take curves that are already selected; the second pick below turns
        // preselection off.
        res = go.GetMultiple(1, 0);
        if (res != GetResult.Object)
          return Result.Failure;
        springCrvs = go.ObjectList;
        if (springCrvs == null || springCrvs.Count == 0)
          return Result.Failure;

        var crvIds = springCrvs.Select(x => x.Id).ToList();
        // NodeLocker.List is given the spring curve ids, and its using scope covers only the
        // reference pick.
        using (NodeLocker.List(doc, crvIds))
        {
          go.DisablePreSelect();
          go.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the curves to use as reference"));
          res = go.GetMultiple(1, 0);
          if (res != GetResult.Object)
            return Result.Failure;
          curves = go.ObjectList;                                      
        }
      }

      res = GetResult.Point;
      // -1 means no rotation has been committed yet. Level k holds AllLevelSpringCrvs[i][k] and
      // LevelAlongCrvs[k], the result of the (k+1)-th rotation.
      int currLevel = -1;

      SpringManager springManager = new SpringManager(doc);
      RegisterConduit(springManager);
      springManager.DisplayAllCurves = Settings.GetBool(PreviewAllCurvesKey, false);
      springManager.DisplayRotationCenters = Settings.GetBool(AddRotationCentersKey, false);
      var previewColor = NodeSettings.PreviewColor;

      OptionToggle displayAllCrvOpt = new OptionToggle(Settings.GetBool(PreviewAllCurvesKey, false), "No", "Yes");
      OptionToggle displayRotCenters = new OptionToggle(Settings.GetBool(AddRotationCentersKey, false), "No", "Yes");

      // Enter or cancel ends the loop. A point, undo or option keeps it going.
      while ((res == GetResult.Point || res == GetResult.Undo || res == GetResult.Option))
      {
        // A fresh GetPoint on each pass keeps DynamicDraw handlers from piling up across
        // rotations.
        using (GetPoint gp = new GetPoint())
        {
          gp.SetCommandPrompt(IxdeTo.I18n.Tr("Select rotation center, enter to accept"));
          gp.AcceptNothing(true);
          gp.AcceptUndo(true);
          gp.AddOptionToggle("PreviewAllCurves", ref displayAllCrvOpt);
          gp.AddOptionToggle("AddRotationCenters", ref displayRotCenters);

          res = gp.Get();

          if(res == GetResult.Undo)
          {
            // Undo drops one entry from each list, so the lists stay aligned with currLevel. For
            // example, after two rotations currLevel is 1 and each list holds 2 entries; after
            // undo they hold 1 and currLevel is 0.
            if(currLevel >= 0)
            {
              //Remove Last Rotation Center
              springManager.RotationCenters.RemoveAt(springManager.RotationCenters.Count - 1);
              //Remove Last Level Curves
              springManager.LevelAlongCrvs.RemoveAt(springManager.LevelAlongCrvs.Count-1);

              for (int i = 0; i < springManager.AllLevelSpringCrvs.Count; i++)
              {
                springManager.AllLevelSpringCrvs[i].RemoveAt(springManager.AllLevelSpringCrvs[i].Count - 1);
              }
              currLevel--;
            }
            continue;
          }          
          if(res != GetResult.Point)
          {
            if (res == GetResult.Option)
            {
              springManager.DisplayAllCurves = displayAllCrvOpt.CurrentValue;
              springManager.DisplayRotationCenters = displayRotCenters.CurrentValue;
            }
            else
            {
              break;
            }
            continue;
          }
          
          gp.SetCommandPrompt(IxdeTo.I18n.Tr("Select first rotation point"));
          // The center is stored as soon as it is picked, before the two angle points.
          Point3d rotationCenter = gp.Point();
          springManager.RotationCenters.Add(rotationCenter);
          gp.DynamicDraw += (s, e) =>
          {
            e.Display.DrawLine(rotationCenter, e.CurrentPoint, previewColor);            
          };
          res = gp.Get();
          if (res == GetResult.Undo)
            continue;
          if (res != GetResult.Point)
          {
            if(res == GetResult.Option)
            {
              springManager.DisplayAllCurves = displayAllCrvOpt.CurrentValue;
              springManager.DisplayRotationCenters = displayRotCenters.CurrentValue;
            }
            else
            {
              break;
            }
            continue;
          }

          Point3d pointA = gp.Point();
          gp.SetCommandPrompt(IxdeTo.I18n.Tr("Select second rotation point"));
          gp.DynamicDraw += (s, e) =>
          {
            e.Display.DrawLine(rotationCenter, pointA, previewColor);
            e.Display.DrawLine(rotationCenter, e.CurrentPoint, previewColor);
            // Rotation turns the direction toward pointA onto the direction toward the cursor
            // about the center. The preview transforms duplicates, so stored geometry is never
            // changed.
            var rotTrans = Rhino.Geometry.Transform.Rotation(pointA - rotationCenter, e.CurrentPoint - rotationCenter, rotationCenter);

            List<Curve> crvs = new List<Curve>();
            // The preview draws the same source the commit below will rotate: the originals at
            // level -1, otherwise the latest level.
            if (currLevel < 0)
            {
              for (int i = 0; i < springCrvs.Count; i++)
              {
                crvs.Add(springCrvs[i].CurveGeometry);
              }
              foreach (var arc in curves)
              {
                crvs.Add(arc.CurveGeometry);
              }
            }
            else
            {
              for (int i = 0; i < springManager.AllLevelSpringCrvs.Count; i++)
              {
                crvs.Add(springManager.AllLevelSpringCrvs[i][currLevel]);
              }
              crvs.AddRange(springManager.LevelAlongCrvs[currLevel]);
            }

            foreach (var crv in crvs)
            {
              var rotatedCrv = crv.DuplicateCurve();
              rotatedCrv.Transform(rotTrans);

              e.Display.DrawCurve(rotatedCrv, previewColor);
            }
          };
          res = gp.Get();
          if (res == GetResult.Undo)
            continue;
          if (res != GetResult.Point)
          {
            if (res == GetResult.Option)
            {
              springManager.DisplayAllCurves = displayAllCrvOpt.CurrentValue;
              springManager.DisplayRotationCenters = displayRotCenters.CurrentValue;
            }
            else
            {
              break;
            }
            continue;
          }
          Point3d pointB = gp.Point();

          var transform = Rhino.Geometry.Transform.Rotation(pointA - rotationCenter, pointB - rotationCenter, rotationCenter);

          List<Curve> levelCrvs = new List<Curve>();
          // Each spring curve gets one new entry per level. The reference curves are handled only
          // when i is 0, so they are rotated once per level.
          for (int i = 0; i < springCrvs.Count; i++)
          {
            var springCrv = springCrvs[i];
            Curve curve;
            if (currLevel < 0)
            {
              curve = springCrv.CurveGeometry;
              if (i == 0)
              {
                foreach (var arc in curves)
                {
                  levelCrvs.Add(arc.CurveGeometry);
                }
              }
            }
            else
            {
              curve = springManager.AllLevelSpringCrvs[i][currLevel];
              if(i == 0)
              {                
                // This refers to the stored list, but the copies below are what get transformed
                // and stored, so the previous level stays intact.
                levelCrvs = springManager.LevelAlongCrvs[currLevel];
              }
            }
            var crv = curve.DuplicateCurve();
            crv.Transform(transform);

            if (currLevel < 0)
            {
              // On the first rotation, curve i may not have a slot yet, and Count == i means one
              // must be appended. After undoing back to -1, the slots remain but are empty, so the
              // curve is added to the existing slot.
              if (springManager.AllLevelSpringCrvs.Count == i)
              {
                springManager.AllLevelSpringCrvs.Add(new List<Curve>() { crv });
              }
              else
              {
                springManager.AllLevelSpringCrvs[i].Add(crv);
              }
            }
            else
            {
              springManager.AllLevelSpringCrvs[i].Add(crv);
            }

            if(i == 0)
            {
              List<Curve> levelCrvsTmp = new List<Curve>();
              foreach(var levelCrv in levelCrvs)
              {
                var lc = levelCrv.DuplicateCurve();
                lc.Transform(transform);
                levelCrvsTmp.Add(lc);
              }
              springManager.LevelAlongCrvs.Add(levelCrvsTmp);
            }
          }
          currLevel++;
        }        
        doc.Views.Redraw();
      }

      // Cancel, or no committed rotation, disables the conduit and adds nothing.
      if(res == GetResult.Cancel || springManager.AllLevelSpringCrvs.Count == 0 || springManager.LevelAlongCrvs.Count == 0)
      {
        springManager.Enabled = false;
        return Result.Cancel;
      }

      for(int it=0; it<springCrvs.Count; it++)
      {
        var springCrv = springCrvs[it];
        // MergingPhase hides the level previews in PostDrawObjects, so only the rotation centers
        // still draw.
        springManager.MergingPhase = true;
        doc.Views.Redraw();

        var joinCurves = new List<Curve>();
        joinCurves.Add(springCrv.CurveGeometry);
        // The order is the original curve, then its copy from each level in order, which is the
        // order Spring trims them in.
        joinCurves.AddRange(springManager.AllLevelSpringCrvs[it]);

        OptionInteger precision = new OptionInteger(10, 1,20);
        var originSpringCrv = springCrv.CurveGeometry;
        Curve forwardSpringCrv = Spring(joinCurves, true, precision.CurrentValue);
        Curve backwardSpringCrv = Spring(joinCurves, false, precision.CurrentValue);
        bool useForward = true;

        double length = springCrv.CurveGeometry.GetLength();
        // A candidate within 5% of the original length is preselected, and backward is tested
        // second, so it wins when both pass. For example, with length 100, forward 103 and
        // backward 98, backward is chosen.
        if(Math.Abs(forwardSpringCrv.GetLength() - length) < length * 0.05)
        {
          useForward = true;
        }
        if(Math.Abs(backwardSpringCrv.GetLength() - length) < length * 0.05)
        {
          useForward = false;
        }

        using (GetPoint gp = new GetPoint())
        {
          gp.SetCommandPrompt(IxdeTo.I18n.Tr("Please click on the curve to use as spring curve"));
          gp.AcceptNothing(true);
          gp.DynamicDraw += (s, e) =>
          {
            e.Display.DrawCurve(originSpringCrv, Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor, Utility.ScalePixels(3));
            // The candidate currently chosen is drawn 5 pixels wide and the other 3.
            e.Display.DrawCurve(forwardSpringCrv, springManager.GetColor(0), Utility.ScalePixels(useForward ? 5 : 3));
            e.Display.DrawCurve(backwardSpringCrv, springManager.GetColor(4),Utility.ScalePixels(useForward ? 3 : 5));
          };
          gp.AddOptionInteger("Precision", ref precision);
          res = gp.Get();

          while(res == GetResult.Point || res == GetResult.Option)
          {
            if(res == GetResult.Point)
            {
              Point3d thisPt = gp.Point();
              // A click within 1 unit of a candidate chooses it; forward is tested first.
              if(forwardSpringCrv.ClosestPoint(thisPt, out _, 1))
              {
                useForward = true;
              }
              else if(backwardSpringCrv.ClosestPoint(thisPt, out _, 1))
              {
                useForward = false;
              }
            }
            if(res == GetResult.Option)
            {              
              // Changing precision rebuilds both candidates from the same joinCurves.
              forwardSpringCrv = Spring(joinCurves, true, precision.CurrentValue);
              backwardSpringCrv = Spring(joinCurves, false, precision.CurrentValue);
            }
            res = gp.Get();
          }

          // Cancelling here stops the remaining curves, but any curves added in earlier passes
          // stay in the document.
          if (res == GetResult.Cancel)
          {
            springManager.Enabled = false;
            return Result.Cancel;
          }
        }
        doc.Objects.Add(useForward ? forwardSpringCrv : backwardSpringCrv);
      }
      springManager.Enabled = false;

      // Only the final level of reference curves is added, each given the Hidden linetype found by
      // name.
      foreach (var crv in springManager.LevelAlongCrvs.Last())
      {
        var id = doc.Objects.AddCurve(crv);
        var obj = Utility.FindObject(doc, id);
        obj.Attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
        obj.Attributes.LinetypeIndex = doc.Linetypes.Find("Hidden", true);
        obj.CommitChanges();
      }
      if (displayRotCenters.CurrentValue)
      {
        for (int i = 0; i < springManager.RotationCenters.Count; i++)
        {
          var rotationCenter = springManager.RotationCenters[i];
          // Each center point gets the same palette entry its preview used.
          var previewcolor = springManager.GetColor(i);
          var objattr = new Rhino.DocObjects.ObjectAttributes() { ObjectColor = previewcolor, ColorSource = ObjectColorSource.ColorFromObject };
          doc.Objects.AddPoint(rotationCenter, objattr);
        }
      }
      Settings.SetBool(PreviewAllCurvesKey, displayAllCrvOpt.CurrentValue);
      Settings.SetBool(AddRotationCentersKey, displayRotCenters.CurrentValue);

      return Result.Success;
    }

    /// <summary>
    /// Holds all level geometry for the command and draws it as a display conduit. The lists are
    /// filled and trimmed by SafeRun, and the flags switch what PostDrawObjects draws.
    /// </summary>
    class SpringManager : ZalmedexDisplayConduit
    {
      public bool DisplayAllCurves = false;
      public bool MergingPhase = false;
      public bool DisplayRotationCenters = false;
      public List<List<Curve>> AllLevelSpringCrvs = new List<List<Curve>>();
      public List<List<Curve>> LevelAlongCrvs = new List<List<Curve>>();
      public List<Point3d> RotationCenters = new List<Point3d>();

      /// <summary>
      /// Sixteen palette colors, chosen by level index modulo the count.
      /// </summary>
      static readonly List<System.Drawing.Color> LevelColors = new List<System.Drawing.Color>
      {
        netDxf.AciColor.FromCadIndex(1).ToColor(),
        netDxf.AciColor.FromCadIndex(2).ToColor(),
        netDxf.AciColor.FromCadIndex(3).ToColor(),
        netDxf.AciColor.FromCadIndex(4).ToColor(),
        netDxf.AciColor.FromCadIndex(5).ToColor(),
        netDxf.AciColor.FromCadIndex(6).ToColor(),
        netDxf.AciColor.FromCadIndex(7).ToColor(),
        netDxf.AciColor.FromCadIndex(8).ToColor(),
        netDxf.AciColor.FromCadIndex(9).ToColor(),
        netDxf.AciColor.FromCadIndex(10).ToColor(),
        netDxf.AciColor.FromCadIndex(11).ToColor(),
        netDxf.AciColor.FromCadIndex(12).ToColor(),
        netDxf.AciColor.FromCadIndex(13).ToColor(),
        netDxf.AciColor.FromCadIndex(14).ToColor(),
        netDxf.AciColor.FromCadIndex(15).ToColor(),
        netDxf.AciColor.FromCadIndex(16).ToColor()
      };

      public SpringManager(RhinoDoc doc) : base(doc)
      {
        Enabled = true;
      }

      protected override void PostDrawObjects(DrawEventArgs e)
      {
        if (!IsValidDoc(e))
          return;

        base.PostDrawObjects(e);
        var display = e.Display;
        if (AllLevelSpringCrvs.Count == 0)
          return;

        // With DisplayAllCurves off, only the levels of spring curve 0 are drawn. In the loop, j
        // is the spring curve and i is the level.
        int loopCount = DisplayAllCurves ? AllLevelSpringCrvs.Count : 1;

        for (int j = 0; j < loopCount; j++)
        {
          for (int i = 0; i < AllLevelSpringCrvs[j].Count; i++)
          {
            var levelCurveColor = LevelColors[i % LevelColors.Count];
            if (!MergingPhase)
            {
              // The reference curves of level i are drawn once for each spring curve drawn.
              foreach (var levelLine in LevelAlongCrvs[i])
              {
                display.DrawCurve(levelLine, levelCurveColor);
              }
            }            

            if (!MergingPhase)
            {
              display.DrawCurve(AllLevelSpringCrvs[j][i], levelCurveColor, Utility.ScalePixels(3));
            }
          }
        }
        if (DisplayRotationCenters)
        {
          for (int i = 0; i < RotationCenters.Count; i++)
          {
            var center = RotationCenters[i];
            var previewColor = LevelColors[i % LevelColors.Count];
            e.Display.DrawPoint(center, previewColor);
          }
        }
      }

      public System.Drawing.Color GetColor(int index)
      {
        // Indices wrap around, so 17 gives the same color as 1.
        int newIndex = index % LevelColors.Count;
        return LevelColors[newIndex];
      }

    }   
  }
}
