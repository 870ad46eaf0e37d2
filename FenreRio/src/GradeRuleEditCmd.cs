/*
 * Lets the user pick one base curve, edit the anchor rule that grades it, and record the change
 * for undo. Exec holds a node lock while the curve is picked, clones the current rule, then
 * dispatches on the rule's runtime type to the simple, two-center or multi-center editor. Each
 * editor works through a dialog when interactive; when scripted it runs a macro command or
 * command-line prompts. Each editor then assigns a new rule to the node. Exec clones the rule a
 * second time, so UndoRedo can reassign either the before or the after copy.
 */
namespace FenreRio;

using IxdeTo.Grade;
using IxdeTo;
using global::FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using System;
using System.Collections.Generic;
using System.IO;

using static IxdeTo.I18n;
using static IxdeTo.Utility;

/// <summary>
/// The command used to change the grade rule a curve is using.
/// </summary>
public class GradeRuleEditCmd : GenericGradeCommand
{
  /// <summary>
  /// Each construction overwrites this shared field, so Instance returns the most recently created
  /// command object.
  /// </summary>
  private static GradeRuleEditCmd? _instance;
  public GradeRuleEditCmd()
  {
    _instance = this;
  }

  /// <summary>
  /// Gets the current instance of the command.
  /// </summary>
  public static GradeRuleEditCmd? Instance => _instance;

  /// <inheritdoc/>
  public override string EnglishName => "J_GradeRuleEdit";

  /// <inheritdoc/>
  protected override string? CommandContextHelpUrl =>
    Path.Combine(IxdeTo.Utility.DocPath, "Grade", "graderules.html#rule_edit");

  /// <inheritdoc/>
  protected internal override Result Exec(RhinoDoc doc, RunMode mode)
  {
    var processor = GradeProcessor.FromDoc(doc);
    // Each cancel path below calls this again with false before it returns.
    CenterHideShowRedraw(doc, true);
    SortedList<GradeAnchorPoint, string> anchorPoints = [];

    // select target curve and check grade rule.
    BaseCurveNode? baseCrv = null;
    // The lock is held only for the pick; it ends with this using block, before any rule editing
    // starts.
    using (NodeLocker.LockNodesExceptBaseCurves(doc))
    {
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(Tr("Select the target curve"));
        if (go.Get() != GetResult.Object)
        {
          CenterHideShowRedraw(doc, false);
          return Rhino.Commands.Result.Cancel;
        }

        // A picked object that is not a BaseCurveNode yields null here and is rejected below.
        baseCrv = go.GetNode() as BaseCurveNode;
      }
    }

    if (baseCrv == null)
    {
      RhinoApp.WriteLine(Tr("Selected curve is not a base curve"));
      CenterHideShowRedraw(doc, false);
      return Rhino.Commands.Result.Cancel;
    }

    // Backup current rule.
    _ = Snapshot.Create(baseCrv);
    // Taken before any editor runs, so it keeps the rule as it was after an editor replaces
    // node.AnchorRule.
    var oldRule = baseCrv.AnchorRule.CloneRule(processor);
    _ = baseCrv.GetCachedCurve();

    var currentRule = baseCrv.AnchorRule;
    var multiRule = currentRule as MultipleCenterRule;
    var simpleRule = currentRule as SimpleAnchorRule;
    var twoCenterRule = currentRule as AnchorToTwoCenterRule;
    // Cancels when the rule is neither a multi-center nor a two-center rule and is also not a
    // simple rule with a named center.
    if (simpleRule == null || string.IsNullOrEmpty(simpleRule.Center))
    {
      // No grading rule loaded yet.
      if (multiRule == null && twoCenterRule == null)
      {
        RhinoApp.WriteLine(Tr("Base curve selected has no grade rule assigned"));
        CenterHideShowRedraw(doc, false);
        return Rhino.Commands.Result.Cancel;
      }
    }
    // The checks run in this order, so a rule that matches more than one type goes to the first
    // matching editor.
    if (simpleRule != null)
    {
      SimpleAnchorRuleEdit(doc, mode, baseCrv, simpleRule);
    }
    else if (twoCenterRule != null)
    {
      TwoCenterAnchorRuleEdit(doc, mode, baseCrv, twoCenterRule);
    }
    else if (multiRule != null)
    {
      MultiCenterRuleEdit(doc, mode, baseCrv, multiRule);
    }

    // A cancelled dialog leaves node.AnchorRule unchanged, so both clones then describe the same
    // rule.
    var newRule = baseCrv.AnchorRule.CloneRule(processor);
    // UndoRedo receives this tuple back as its tag and casts it to the same three element types.
    RegisterUndo(doc, "Grade rule edit", Tuple.Create(baseCrv, oldRule, newRule));
    return Result.Success;
  }

  /// <summary>
  /// Edits a single-center rule: with AnchorPointDialog when interactive, or otherwise by running
  /// AnchorBaseLineCmd as a macro on this one node with the current center.
  /// </summary>
  private void SimpleAnchorRuleEdit(RhinoDoc doc, RunMode mode, BaseCurveNode node,
    GradeAnchorRule rule)
  {
    var processor = GradeProcessor.FromDoc(doc);
    string oldCenterName = rule.Center;
    GradeCenter? center = processor.GetCenter(oldCenterName);

    if (mode == RunMode.Interactive)
    {
      using var dialog = new AnchorPointDialog(node, center);

      _ = dialog.ShowSemiModalEto(doc, RhinoEtoApp.MainWindow);

      if (dialog.DialogResult != Eto.Forms.DialogResult.Ok)
      {
        return;
      }

      // The dialog's center replaces the current one only when it is set; otherwise the old center
      // stays.
      if (dialog.Center != null) { center = dialog.Center; }
      // The new rule takes its anchor points from the dialog, not from the old rule.
      var newRule = new SimpleAnchorRule(center, dialog.AnchorPoints);
      _ = node.AssignGradeAnchorRule(processor, newRule);
    }
    else
    {
      AnchorBaseLineCmd.RunAsMacro([node], center!, processor);
    }
  }

  /// <summary>
  /// Reads both centers from the first two entries of the rule's sorted point-to-center list, so
  /// the rule must hold at least two pairs.
  /// </summary>
  private void TwoCenterAnchorRuleEdit(RhinoDoc doc, RunMode mode, BaseCurveNode node,
    AnchorToTwoCenterRule rule)
  {
    var processor = GradeProcessor.FromDoc(doc);
    var pointCenterPairs = rule.AnchorCenterPairs;

    string firstCenterName = pointCenterPairs.Values[0];
    GradeCenter? firstCenter = processor.GetCenter(firstCenterName);
    string secondCenterName = pointCenterPairs.Values[1];
    GradeCenter? secondCenter = processor.GetCenter(secondCenterName);
    List<GradeAnchorPoint> anchorPoints = [];
    // Copies every key in sort order; the dialog later overwrites only the first two.
    for (int i = 0; i < pointCenterPairs.Count; i++)
    {
      anchorPoints.Add(pointCenterPairs.Keys[i]);
    }

    if (mode == RunMode.Interactive)
    {
      using var dialog = new AnchorToTwoCenterDialog(node, firstCenter!, secondCenter!, anchorPoints);

      // Leaves the rule unchanged when the dialog fails to show or is not confirmed with OK.
      if (!dialog.ShowSemiModalEto(doc, null) ||
        dialog.DialogResult != Eto.Forms.DialogResult.Ok)
      {
        return;
      }

      anchorPoints[0] = dialog.FirstPoint;
      anchorPoints[1] = dialog.SecondPoint;
      firstCenter = dialog.FirstCenter;
      secondCenter = dialog.SecondCenter;

      var newRule = new AnchorToTwoCenterRule(firstCenter, secondCenter, anchorPoints[0], anchorPoints[1]);
      _ = node.AssignGradeAnchorRule(processor, newRule);
    }
    else
    {
      AnchorTwoCenterCmd.RunAsMacro(node, firstCenter!, secondCenter!,
        anchorPoints, processor);
    }
  }

  /// <summary>
  /// Edits a rule with any number of point-to-center pairs, through MultiCenterAnchorDialog or a
  /// command-line loop, and then assigns a rule rebuilt from the pair list.
  /// </summary>
  private void MultiCenterRuleEdit(RhinoDoc doc, RunMode mode, BaseCurveNode node,
    MultipleCenterRule rule)
  {
    var processor = GradeProcessor.FromDoc(doc);

    // Get sorted list of anchor points.
    var pointCenterPairs = rule.AnchorCenterPairs;
    if (mode == RunMode.Interactive)
    {
      using var dialog = new MultiCenterAnchorDialog(processor, node, pointCenterPairs);

      if (!dialog.ShowSemiModalEto(doc, null) ||
        dialog.DialogResult != Eto.Forms.DialogResult.Ok)
      {
        return;
      }

      _ = dialog.AnchorMode;
    }
    else
    {
      // The scripted loop works as follows: the Index option selects a pair, a number sets that
      // pair's parameter, a string sets its center, and pressing Enter ends the loop.
      int count = pointCenterPairs.Count;
      OptionInteger pointIndex = new(1);
      OptionDouble scaleAmount = new(1.0);
      // Starts on the first pair, in sort order.
      int index = 0;
      using (GetNumber getNumber = new())
      {
        getNumber.AcceptString(true);
        getNumber.AddOptionInteger("Index", ref pointIndex);
        getNumber.AddOptionDouble("ScaleAmount", ref scaleAmount);
        getNumber.AcceptNothing(true);
        GetResult result = GetResult.Option;
        while (result != GetResult.Nothing)
        {
          result = getNumber.Get();

          // Index is 1-based and wraps in both directions; with 4 pairs, 5 gives ((4 % 4) + 4) % 4
          // = 0, and 0 gives ((-1 % 4) + 4) % 4 = 3.
          if (result == GetResult.Option)
          {
            // Select the anchor point by its index.
            index = ((pointIndex.CurrentValue - 1) % count + count) % count;
          }

          if (result == GetResult.Number)
          {
            // Change the normalized parameter of the current selected anchor point.
            double anchorParam = getNumber.Number();
            // The typed value is clamped to 0..1; for example, 1.3 becomes 1.0 and -0.2 becomes
            // 0.0.
            if (anchorParam > 1.0)
            {
              anchorParam = 1.0;
            }

            if (anchorParam < 0.0)
            {
              anchorParam = 0.0;
            }

            string center = pointCenterPairs.Values[index];
            GradeAnchorPoint point = pointCenterPairs.Keys[index];
            // The replacement point takes the current ScaleAmount option value, not the old
            // point's scale.
            GradeAnchorPoint anchorPoint = new()
            {
              NormalParam = anchorParam,
              ScaleAmount = scaleAmount.CurrentValue
            };
            // After re-adding, the sort order may move this point, so index is looked up again to
            // keep referring to it.
            pointCenterPairs.RemoveAt(index);
            pointCenterPairs.Add(anchorPoint, center);
            index = pointCenterPairs.IndexOfKey(anchorPoint);
          }

          // Keeps the selected point and changes only its center name; the name is not checked
          // against known centers here.
          if (result == GetResult.String)
          {
            // Change grade center of the current selected anchor point.
            string centerName = getNumber.StringResult();

            GradeAnchorPoint anchorPoint = pointCenterPairs.Keys[index];
            // The point is re-added under the same key, so its sorted position and the index do
            // not change.
            pointCenterPairs.RemoveAt(index);
            pointCenterPairs.Add(anchorPoint, centerName);
          }
        }
      }
    }

    // In both modes the rule is built from pointCenterPairs, the list taken from the old rule.
    var newRule = new MultipleCenterRule(pointCenterPairs);
    _ = node.AssignGradeAnchorRule(processor, newRule);
  }

  /// <summary>
  /// Undo reassigns the rule cloned before the edit, and redo reassigns the one cloned after it; a
  /// tag of any other shape fails at the deconstruction.
  /// </summary>
  protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
  {
    base.UndoRedo(isRedo, doc, tag);
    var data = tag as Tuple<BaseCurveNode, GradeAnchorRule, GradeAnchorRule>;
    var processor = GradeProcessor.FromDoc(doc);
    (var node, var oldRule, var newRule) = data!;
    if (!isRedo)
    {
      _ = node.AssignGradeAnchorRule(processor, oldRule);
      return;
    }

    _ = node.AssignGradeAnchorRule(processor, newRule);
  }
}
