/*
 * Scales selected base curves about the centre of their combined bounding box, with separate
 * factors along X and Y. Reference and target sizes come from ScalePatternDialog in interactive
 * mode, and otherwise from four command-line options that start at the box's rounded X and Y
 * extents. ComputeTransformation turns the two size pairs into a planar scale, and each selected
 * base curve node is transformed between undo and redo snapshots of itself and its dependants.
 */
using System.Collections.Generic;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Eto.Forms;
using Rhino.Geometry;
using Rhino.DocObjects;
using System;

namespace FenreRio
{
  public class ScalePatternCmd : NodeEditCommand
  {
    /// <summary>
    /// Set by the constructor, so Instance returns the most recently built command object, or null
    /// before one exists.
    /// </summary>
    static ScalePatternCmd _instance;
    public ScalePatternCmd()
    {
      _instance = this;
    }

    public static ScalePatternCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "J_ScalePattern";

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      List<RhinoObject> rhinoObjects = new List<RhinoObject>();

      // Only base curve nodes are pickable while this lock is held.
      using (NodeLocker.AllExcept<BaseCurveNode>(doc))
      {
        // Let the user select the objects to scale
        using (CustomGetObject selection = new CustomGetObject(doc, mode))
        {
          selection.SetCommandPrompt(I18n.Tr("Please select the curves to scale"));
          if (selection.GetMultiple(1, 0) != Rhino.Input.GetResult.Object)
            return Result.Cancel;

          rhinoObjects = new List<RhinoObject>(selection.ObjectList);
        }
      }

      // Transform the selected objects
      List<Guid> rhinoIds = new List<Guid>();
      foreach (RhinoObject o in rhinoObjects)
      {
        rhinoIds.Add(o.Id);
      }
      BoundingBox globalbb = ComputeBoundingBox(rhinoObjects);

      double originLen = 0;
      double originWidth = 0;
      double targetLen = 0;
      double targetWid = 0;

      if (mode == RunMode.Interactive)
      {
        ScalePatternDialog dlg = new ScalePatternDialog(doc, rhinoIds, globalbb);
        if (!dlg.ShowSemiModalEto(doc))
          return Result.Cancel;

        originLen = dlg.OriginLen;
        originWidth = dlg.OriginWid;
        targetLen = dlg.TargetLen;
        targetWid = dlg.TargetWid;
      }
      else
      {
        using (GetOption gOption = new GetOption())
        {
          // Length is the X extent and width the Y extent, rounded to whole units, e.g. a box from
          // x = 10 to x = 130.4 gives 120. Targets start equal to the references, so pressing
          // Enter at once scales by 1.
          var originLenVal = Math.Round(globalbb.Max.X - globalbb.Min.X);
          var originWidVal = Math.Round(globalbb.Max.Y - globalbb.Min.Y);

          gOption.AcceptNothing(true);
          gOption.SetCommandPrompt(I18n.Tr("Choose reference and target measures"));
          var originLenOpt = new OptionDouble(originLenVal);
          gOption.AddOptionDouble("ReferenceLength", ref originLenOpt);
          var originWidOpt = new OptionDouble(originWidVal);
          gOption.AddOptionDouble("ReferenceWidth", ref originWidOpt);
          var targetLenOpt = new OptionDouble(originLenVal);
          gOption.AddOptionDouble("TargetLength", ref targetLenOpt);
          var targetWidOpt = new OptionDouble(originWidVal);
          gOption.AddOptionDouble("TargetWidth", ref targetWidOpt);

          // Get returns Option each time a value is changed, so prompting repeats until Enter or
          // another result; only Cancel stops the command, any other result goes on with the
          // current values.
          while (true)
          {
            var res = gOption.Get();
            if (res != Rhino.Input.GetResult.Option)
              break;
          }
          if (gOption.Result() == Rhino.Input.GetResult.Cancel)
          {
            return Result.Cancel;
          }
          
          originLen = originLenOpt.CurrentValue;
          originWidth = originWidOpt.CurrentValue;
          targetLen = targetLenOpt.CurrentValue;
          targetWid = targetWidOpt.CurrentValue;                    
        }
      }

      Transform xform = ComputeTransformation(originLen, originWidth, targetLen, targetWid, globalbb.Center);

      // Do the transformation
      foreach (RhinoObject rhinoObject in rhinoObjects)
      {
        // Objects whose node is not a base curve are skipped, with no snapshot.
        PatternNode node = NodeRegistry.AcquireNode(doc, rhinoObject);
        BaseCurveNode baseNode = node as BaseCurveNode;
        if (baseNode != null)
        {
          FillUndoSnapshot(node);
          // The set keeps a dependant reached through several paths to one snapshot; undo
          // snapshots are taken before Transform and redo snapshots after it.
          HashSet<DependantNode> dependants = new HashSet<DependantNode>();
          dependants.UnionWith(baseNode.GetDependants<DependantNode>(true));
          foreach (DependantNode depNode in dependants)
          {
            FillUndoSnapshot(depNode);
          }

          baseNode.Transform(doc, xform);

          FillRedoSnapshot(baseNode);
          foreach (DependantNode depNode in dependants)
          {
            FillRedoSnapshot(depNode);
          }
        }
      }

      doc.Views.Redraw();
      return Result.Success;
    }

    // Compute the smallest bounding box enclosing all objects
    public static BoundingBox ComputeBoundingBox(List<RhinoObject> objects)
    {
      // Each accurate box is merged into the running one, starting from Empty; an empty list
      // returns Empty.
      BoundingBox globalbb = BoundingBox.Empty;
      foreach (RhinoObject rhinoObject in objects)
      {
        globalbb.Union(rhinoObject.Geometry.GetBoundingBox(true));
      }
      return globalbb;
    }

    public static Transform ComputeTransformation(double originLen, double originwid, double targetLen, double targetWid, Point3d center)
    {
      // Each factor is target over reference, e.g. reference length 200 and target 250 give 1.25;
      // equal values give 1 without dividing, so two equal zero sizes do not produce 0/0.
      double xScale = targetLen == originLen ? 1 : targetLen / originLen;
      double yScale = targetWid == originwid ? 1 : targetWid / originwid;
      // Scaling in a plane through the box centre with a Z normal and a Z factor of 1 keeps the
      // centre fixed: a point 100 units right of it moves to 125 with xScale 1.25.
      return new Transform(Transform.Scale(new Plane(center, new Vector3d(0, 0, 1)), xScale, yScale, 1));
    }
  }
}
