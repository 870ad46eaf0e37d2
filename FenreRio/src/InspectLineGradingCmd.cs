/*
 * Lets the user pick base curves one after another and shows each one's grading through a
 * LineGradeInfoConduit. While a curve is shown, grade center points that its rule does not use are
 * hidden. Picking repeats until the get stops returning an object. The conduit is then disabled,
 * and each center point that was touched gets back the visibility it had before the command. Undo
 * also unpins all pinned graded lines before the base undo runs.
 */
namespace FenreRio;

using IxdeTo;
using IxdeTo.Grade;
using global::FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using static IxdeTo.I18n;
using static IxdeTo.Utility;

/// <summary>
/// The command to inspect the anchor points on a selected base curve.
/// </summary>
[Guid("05604A30-0B6B-4BB1-8824-0B60D1274AED")]
public class InspectLineGradingCmd : GenericGradeCommand
{
  private static InspectLineGradingCmd? _instance;
  public InspectLineGradingCmd()
  {
    _instance = this;
  }

  /// <summary>
  /// Gets the current instance of the command.
  /// </summary>
  public static InspectLineGradingCmd? Instance => _instance;

  /// <inheritdoc/>
  public override string EnglishName => "J_InspectLineGrading";

  /// <inheritdoc/>
  protected override string? CommandContextHelpUrl =>
    Path.Combine(IxdeTo.Utility.DocPath, "Grade", "anchorinspect.html#inspect_line");

  /// <inheritdoc/>
  protected internal override Result Exec(RhinoDoc doc, RunMode mode)
  {
    using (NodeLocker.LockNodesExceptBaseCurves(doc))
    {
      using CustomGetObject go = new(doc, mode);
      go.SetCommandPrompt(Tr("Please select the line to inspect"));
      go.EnableTransparentCommands(false);

      LineGradeInfoConduit conduit = new(doc);
      RegisterConduit(conduit);
      conduit.Enabled = true;
      // Only the first visibility seen for each point node is stored, so repeated picks do not
      // overwrite the state to restore.
      Dictionary<GradePointNode, bool> oldVis = [];
      while (go.Get() == GetResult.Object)
      {
        var node = go.GetNode() as BaseCurveNode;
        // The conduit shows only the most recently picked curve.
        conduit.BaseCurves = [node!];

        // If the curve has anchor points...
        var usedCenters = node!.AnchorRule?.GetUsedCenter();
        if (usedCenters != null)
        {
          // Empty names are replaced in place, so the Contains check below still matches a center
          // point.
          for (int i = 0; i < usedCenters.Count; i++)
          {
            if (string.IsNullOrEmpty(usedCenters[i]))
            {
              // For global rules, the center is empty, so use the default local center to visualize.
              usedCenters[i] = node.IsUpper ?
                GradeCenter.UpperCenterName : GradeCenter.SoleCenterName;
            }
          }

          // Set anchor points visibility.
          foreach (var c in m_processor!.Centers)
          {
            // Each center's point node is looked up in the picked curve's document; centers
            // without a node are skipped.
            var grade = NodeRegistry.Get<GradePointNode>(node.DocId, c.PointId);
            if (grade != null)
            {
              if (grade != null)
              {
                if (!oldVis.ContainsKey(grade))
                {
                  oldVis.Add(grade, grade.IsVisible);
                }

                // Visible only when its name is among the used centers, so centers shown for an
                // earlier pick are hidden again.
                grade.SetVisibility(usedCenters.Contains(c.Name));
              }
            }
          }
        }

        go.DisablePreSelect();
      }

      conduit.Enabled = false;
      foreach (var kv in oldVis)
      {
        kv.Key.SetVisibility(kv.Value);
      }

      return Result.Success;
    }
  }

  /// <summary>
  /// On undo, pinned graded lines are cleared before the base class undo; redo runs only the base
  /// undo.
  /// </summary>
  protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
  {
    if (!isRedo)
    {
      GradedLinePinningConduit.UnpinAll(doc);
    }

    base.UndoRedo(isRedo, doc, tag);
  }
}
