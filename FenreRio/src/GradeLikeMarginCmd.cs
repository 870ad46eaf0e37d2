/*
 * Makes one base curve grade like a master curve's margin. With every node except base curves
 * locked, the user picks the child curve and then the master. A GradeLikeMarginRule built from the
 * master and its anchor centre is assigned to the child. The child's previous rule is kept with
 * the new one, so UndoRedo can switch between them with the same AssignGradeAnchorRule call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using IxdeTo;
using IxdeTo.Grade;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("5464f5b1-01f0-4d01-870e-e2f91ef61375")]
  public class GradeLikeMarginCmd : GenericGradeCommand
  {
    static GradeLikeMarginCmd _instance;
    public GradeLikeMarginCmd()
    {
      _instance = this;
    }

    public static GradeLikeMarginCmd Instance => _instance;

    public override string EnglishName => "J_GradeLikeMargin";

    protected override string CommandContextHelpUrl => Path.Combine (Utility.DocPath, "Grade", "lockdistance.html#grade_like_margin");

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      GradeProcessor processor = GradeProcessor.FromDoc(doc);

      BaseCurveNode rootCurve = null;
      BaseCurveNode childCurve = null;
      GradeAnchorRule anchorRule = null;

      // The lock lasts only for the two picks; disposing it at the end of the using block releases
      // the other nodes before the rule is assigned.
      using (NodeLocker.LockNodesExceptBaseCurves(doc))
      {
        using (CustomGetObject go = new CustomGetObject(doc, mode))
        {
          go.SetCommandPrompt( I18n.Tr("Please select curve to grade like"));
          go.DisablePreSelect();

          var rc = go.Get();
          if (rc != GetResult.Object)
            return Result.Failure;

          childCurve = go.GetNode(true) as BaseCurveNode;
          if (childCurve == null)
          {
            RhinoApp.WriteLine( I18n.Tr("Selected line is not a base curve"));
            return Result.Failure;
          }
          else
          {
            // The current rule is captured before anything changes, so undo can restore it.
            anchorRule = childCurve.AnchorRule;
            var defaultRule = anchorRule as SimpleAnchorRule;
            // The child counts as free only when its rule is a SimpleAnchorRule and it has no
            // anchor points; anything else needs confirmation, and scripted runs cancel because
            // they cannot ask.
            if (defaultRule == null || (defaultRule != null && childCurve.AnchorPoints.Count != 0))
            {
              if (mode == RunMode.Interactive)
              {
                var dr = Dialogs.ShowMessage( I18n.Tr("Lines selected have other anchor rule, do you want overwrite?"),
                    I18n.Tr("Warning"), ShowMessageButton.YesNo, ShowMessageIcon.Warning);
                if (dr == ShowMessageResult.No)
                  return Result.Cancel;
              }
              else
              {
                return Result.Cancel;
              }
            }
          }
        }

        using (CustomGetObject go = new CustomGetObject(doc, mode))
        {
          go.SetCommandPrompt( I18n.Tr("Please select master curve to follow"));
          go.DisablePreSelect();

          var rc = go.Get();
          if (rc != GetResult.Object)
            return Result.Failure;

          // A pick that is not a base curve leaves rootCurve null, which is reported after the
          // locks are released.
          rootCurve = go.GetNode(true) as BaseCurveNode;
        }
      }

      if (rootCurve == null)
      {
        RhinoApp.WriteLine( I18n.Tr("Nodes were not valid"));
        return Result.Failure;
      }

      // Comparing Rhino ids rejects picking the same curve as both child and master.
      if (rootCurve.RhinoId == childCurve.RhinoId)
      {
        RhinoApp.WriteLine( I18n.Tr("Cannot assign a line to itself"));
        return Result.Failure;
      }

      // The rule takes the master's anchor centre as the processor computes it at this moment.
      var rootCenter = rootCurve.GetAnchorCenter (processor);
      GradeLikeMarginRule rule = new GradeLikeMarginRule (rootCurve, rootCenter);
      // When assignment fails, no undo is registered, so the undo stack holds only rules that were
      // actually applied.
      if (!childCurve.AssignGradeAnchorRule(processor, rule))
      {
        if (mode == RunMode.Interactive)
        {
          Dialogs.ShowMessage( I18n.Tr("Couldn't assign rule"),
            I18n.Tr("Error"), ShowMessageButton.OK, ShowMessageIcon.Error);
        }
        return Result.Failure;
      }

      // Stores the child, its previous rule and the new rule; the previous rule may be of any
      // GradeAnchorRule type.
      RegisterUndo(doc, "Grade like margin", Tuple.Create(childCurve, anchorRule, rule));
      return Result.Success;
    }

    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      base.UndoRedo(isRedo, doc, tag);

      var data = tag as Tuple<BaseCurveNode, GradeAnchorRule, GradeLikeMarginRule>;
      var processor = GradeProcessor.FromDoc(doc);
      var childCurve = data.Item1;
      var originalRule = data.Item2;
      var rule = data.Item3;
      // Redo reassigns the new rule and undo puts back the previous one; the result of
      // AssignGradeAnchorRule is not checked here.
      if (isRedo)
      {
        childCurve.AssignGradeAnchorRule (processor, rule);
      }
      else
      {
        childCurve.AssignGradeAnchorRule(processor, originalRule);
      }
    }
  }
}
