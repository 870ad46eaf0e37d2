/*
 * Turns a chosen base curve's anchor rule into a LockDistanceAnchorRule tied to a second, driving
 * base curve. Exec takes four picks in order: the curve to lock, a point on it, the driving curve,
 * and a point on that. Each point is stored as a normalized curve parameter. The new rule gets the
 * driving node's center and both points, and is assigned to the locked node. An undo record is
 * then registered holding the node, a clone of its previous rule and the new rule, which UndoRedo
 * reads back to reassign one or the other.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using IxdeTo;
using IxdeTo.Grade;
using System.Runtime.InteropServices;
using Tuple = System.Tuple;

namespace FenreRio
{
  [Guid("36801b48-115c-404a-ad04-7e9d605a73ae")]
  public class LockBaseLineCmd : GenericGradeCommand
  {
    /// <summary>
    /// Set by the constructor, so Instance returns the most recently constructed command object, or
    /// null before any exists.
    /// </summary>
    private static LockBaseLineCmd _instance;

    public LockBaseLineCmd()
    {
      _instance = this;
    }

    public static LockBaseLineCmd Instance => _instance;

    public override string EnglishName => "J_LockBaseLine";
    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "lockdistance.html");

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      GradeProcessor proc = GradeProcessor.FromDoc(doc);
      BaseCurveNode moveNode;
      using (NodeLocker.LockNodesExceptBaseCurves(doc))
      {
        using var go = new CustomGetObject(doc, mode);
        go.SetCommandPrompt(I18n.Tr("Please select the line to distance-lock"));
        if (go.Get() != GetResult.Object)
          return Result.Cancel;
        // The `as` cast yields null for a pick that is not a BaseCurveNode; that case is handled
        // after the using scope has ended.
        moveNode = NodeRegistry.AcquireNode(doc, go.Obj, false) as BaseCurveNode;
      }

      if (moveNode == null)
      {
        RhinoApp.WriteLine(I18n.Tr("Selected object is not a base curve"));
        return Result.Cancel;
      }

      // An existing lock-distance rule is replaced without asking. Only a SimpleAnchorRule with at
      // least one anchor point triggers the overwrite question.
      LockDistanceAnchorRule existing = moveNode.AnchorRule as LockDistanceAnchorRule;
      var anchor = moveNode.AnchorRule as SimpleAnchorRule;
      if (existing == null
          && anchor != null
          && anchor.AnchorPoints.Count > 0)
      {
        // Scripted runs cannot answer the dialog, so they stop with Result.Nothing instead of
        // overwriting.
        if (mode == RunMode.Interactive)
        {
          ShowMessageResult res = Dialogs.ShowMessage(I18n.Tr("Lines selected have other anchor rule, do you want overwrite?"),
            I18n.Tr("Warning"), ShowMessageButton.YesNo, ShowMessageIcon.Warning);
          if (res == ShowMessageResult.No)
            return Result.Nothing;
        }
        else
          return Result.Nothing;

      }

      GradeAnchorPoint movePoint = new GradeAnchorPoint();
      Curve moveCrv = moveNode.GetCachedCurve("");
      using (GetPoint picker = new GetPoint())
      {
        picker.Constrain(moveCrv, false);
        picker.SetCommandPrompt(I18n.Tr("Select the point where to lock the line"));
        if (picker.Get() != GetResult.Point)
          return Result.Cancel;
        double t;
        if (!moveCrv.ClosestPoint(picker.Point(), out t))
        {
          RhinoApp.WriteLine(I18n.Tr("Cannot retrieve the proper point on the curve"));
          return Result.Cancel;
        }

        // The raw parameter is stored as a 0..1 fraction of the domain, e.g. t = 15 on a domain of
        // [10, 20] becomes 0.5.
        double param = moveCrv.Domain.NormalizedParameterAt(t);
        movePoint.NormalParam = param;
      }

      BaseCurveNode driveNode;
      using (NodeLocker.LockNodesExceptBaseCurves(doc))
      {
        using (var pick = new CustomGetObject(doc, mode))
        {
          pick.SetCommandPrompt(I18n.Tr("Please select the line to use as driving for the locked one."));
          pick.DisablePreSelect();
          if (pick.Get() != GetResult.Object)
            return Result.Cancel;

          driveNode = NodeRegistry.AcquireNode(doc, pick.Obj, false) as BaseCurveNode;
        }
      }

      if (driveNode == null)
      {
        RhinoApp.WriteLine(I18n.Tr("Selected object is not a base curve"));
        return Result.Cancel;
      }

      Curve driveCrv = driveNode.GetCachedCurve("");

      GradeAnchorPoint lockPoint = new GradeAnchorPoint();
      // Captured once so the preview lambda draws with a fixed color.
      Color prevColor = NodeSettings.PreviewColor;
      using (GetPoint picker = new GetPoint())
      {
        picker.Constrain(driveCrv, false);
        picker.SetCommandPrompt(I18n.Tr("Select the point where to lock the line"));

        // The preview maps movePoint's normalized parameter back onto the first curve's domain and
        // draws an arrow from the cursor on the driving curve to that point.
        picker.DynamicDraw += (sender, evt) =>
        {
          Point3d movePt = moveCrv.PointAt(moveCrv.Domain.ParameterAt(movePoint.NormalParam));
          evt.Display.DrawPoint(movePt, prevColor);
          evt.Display.DrawPoint(evt.CurrentPoint, prevColor);
          evt.Display.DrawArrow(new Line(evt.CurrentPoint, movePt), prevColor);
        };

        if (picker.Get() != GetResult.Point)
          return Result.Cancel;
        double t;
        if (!driveCrv.ClosestPoint(picker.Point(), out t))
        {
          RhinoApp.WriteLine(I18n.Tr("Cannot retrieve the proper point on the curve"));
          return Result.Cancel;
        }

        double param = driveCrv.Domain.NormalizedParameterAt(t);
        lockPoint.NormalParam = param;
      }

      // register current rule
      Snapshot.Create(moveNode);

      // register old rule
      GradeAnchorRule oldRule = moveNode.AnchorRule.CloneRule(proc);

      // The lock rule reuses the center of the driving curve's own anchor rule, resolved through
      // the processor.
      GradeCenter driveCenter = proc.GetCenter((driveNode.AnchorRule).Center);
      // The list holds the driving-curve point first and the locked-curve point second.
      List<GradeAnchorPoint> anchors = new List<GradeAnchorPoint>() { lockPoint, movePoint };

      LockDistanceAnchorRule rule = new LockDistanceAnchorRule(driveCenter, anchors, driveNode.RhinoId);
      // If assignment fails, no undo record is registered and the command returns Cancel.
      if (!moveNode.AssignGradeAnchorRule(proc, rule))
      {
        if (mode == RunMode.Interactive)
          Dialogs.ShowMessage(I18n.Tr("Couldn't assign rule"), I18n.Tr("Error"), ShowMessageButton.OK, ShowMessageIcon.Error);
        return Result.Cancel;
      }

      // The tuple layout of node, previous rule and new rule must match the cast in UndoRedo.
      RegisterUndo(doc, "Lock base line", Tuple.Create(moveNode, oldRule, rule));

      return Result.Success;
    }

    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      base.UndoRedo(isRedo, doc, tag);
      // Recovers the tuple registered by Exec, in the same item order.
      Tuple<BaseCurveNode, GradeAnchorRule, LockDistanceAnchorRule> data = tag as Tuple<BaseCurveNode, GradeAnchorRule, LockDistanceAnchorRule>;
      GradeProcessor proc = GradeProcessor.FromDoc(doc);
      BaseCurveNode moveCrv = data.Item1;

      GradeAnchorRule refRule = data.Item2;
      LockDistanceAnchorRule lockRule = data.Item3;

      // Undo reassigns the cloned previous rule; redo reassigns the same lock rule instance
      // created in Exec.
      if (!isRedo)
      {
        moveCrv.AssignGradeAnchorRule(proc, refRule);
      }
      else
      {
        moveCrv.AssignGradeAnchorRule(proc, lockRule);
      }
    }
  }
}
