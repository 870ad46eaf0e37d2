/*
 * Creates a constrained chain node in two stages. First the user picks items to add to or remove
 * from the chain. Then, if the chain's hints carry more than one reference parameter, the user
 * toggles whether the first and last segments are constrained to the objects they lie on. SafeRun
 * runs this input stage, cleans up and evaluates the node, and registers and selects it only if
 * evaluation succeeds; otherwise the node is deleted. Chains stay locked while input is gathered,
 * a preview conduit draws the current curve, and the start and end choices persist in settings
 * between runs.
 */
using System;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.ApplicationSettings;

namespace FenreRio
{
  [Rhino.Commands.CommandStyle(Style.ScriptRunner)]
  [System.Runtime.InteropServices.Guid("cc6c1e52-e1dc-40c3-993b-097f9918bf67")]
  public class ConstrainedChainCreateCmd : ExceptionSafeCommand
  {
    public ConstrainedChainCreateCmd() { Instance = this; }
    public static ConstrainedChainCreateCmd Instance { get; private set; }
    public override string EnglishName => "J_ConstrainedChainCreate";
    protected override string CommandContextHelpUrl => Utility.DocPath + @"\Pattern\constrainedchain.html";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var node = ConstrainedChainNode.Create(doc);
      Result r = ConstrainedChainCreation(node, doc, mode);
      if (r != Result.Success)
        return r;

      node.CleanUp();

      // Evaluation decides registration: a node that fails to evaluate is deleted rather than left
      // in the document unregistered.
      if (node.EvaluateNode(""))
      {
        NodeRegistry.RegisterNode(node, true);
        Utility.BringToFront(doc, node);
        doc.Objects.Select(node.RhinoId);
        doc.Views.Redraw();
        return Result.Success;
      }
      return Utility.DeleteNodeAndReturnFailure(node, doc);
    }


    internal Result ConstrainedChainCreation(ConstrainedChainNode chainNode, RhinoDoc doc, RunMode mode)
    {
      // The chain lock and the preview conduit are both scoped to the whole input stage, including
      // the constraint prompt.
      using (var locker = NodeLocker.LockChains(doc))
      {
        using (PreviewConduit conduit = new PreviewConduit(doc))
        {
          conduit.CurveThickness = 3;

          Result r = Result.Success;
          using (CustomGetObject go = new CustomGetObject(doc, mode))
          {
            go.SetCommandPrompt(I18n.Tr("Please select the item to add/remove to the chain"));
            // Only Cancel aborts; the conduit is switched off first so the preview stops drawing,
            // and then the unfinished node is deleted.
            if (go.GetChainHints(chainNode, conduit) == GetResult.Cancel)
            {
              conduit.Enabled = false;
              return Utility.DeleteNodeAndReturnFailure(chainNode, doc);
            }
          }
          conduit.Enabled = false;

          // CountSpan sums the reference parameters of every hint; with zero or one there is no
          // separate first and last segment to choose, so the chain is accepted as picked.
          if (CountSpan(chainNode) > 1)
            r = GetConstraintsOptions(chainNode, doc);

          return r;
        }
      }
    }

    internal Result GetConstraintsOptions(ConstrainedChainNode chainNode, RhinoDoc doc)
    {
      // The unconstrained curve is kept so its direction can be compared with the final curve at
      // the end.
      var originalCurve = chainNode.CreateGeometry(null, "", false);
      double startHintParam, endHintParam = 0;

      // Compute current constraints
      var segCurves = originalCurve.DuplicateSegments();
      // A single-segment curve has no distinct first and last segment, so no constraint is
      // offered.
      if (segCurves.Length < 2)
        return Result.Success;

      // The midpoint of the first segment finds the node that segment lies on and its hint
      // parameter; the last segment is handled the same way.
      var startNode = chainNode.GetNodeForPoint(segCurves[0].PointAtNormalizedLength(0.5), out startHintParam);
      var endNode = chainNode.GetNodeForPoint(segCurves[segCurves.Length - 1].PointAtNormalizedLength(0.5), out endHintParam);
      bool hasTwoHints = (CountSpan(chainNode) == 2);
      // isDCurve is set only for a closed curve with exactly two spans; in that case each toggle
      // sets the start and end constraints together to the same object.
      bool isDCurve = originalCurve.IsClosed & hasTwoHints;

      // Toggles default to Yes on first use and otherwise start from the values saved last time.
      var startHintOpt = new OptionToggle(Settings.GetBool(StartHintSettingsKey, true), "No", "Yes");
      var endHintOpt = new OptionToggle(Settings.GetBool(EndHintSettingsKey, true), "No", "Yes");

      using (PreviewConduit conduit = new PreviewConduit(doc))
      {
        conduit.CurveThickness = 3;
        conduit.CurveToDraw = chainNode.CreateGeometry(null, "", false);
        doc.Views.Redraw();

        using (var gOpt = new GetOption())
        {
          gOpt.SetCommandPrompt(I18n.Tr("Toggle first/last segment"));
          gOpt.AcceptNothing(true);
          int startOptIdx = gOpt.AddOptionToggle("Start", ref startHintOpt);
          int endOptIdx = gOpt.AddOptionToggle("End", ref endHintOpt);

          // Saved values are applied before the first prompt. With exactly two spans, only one end
          // may be constrained, so turning start on forces end off and shrinks the options to the
          // start toggle alone.
          if (startHintOpt.CurrentValue)
          {
            ToggleStartConstraint(chainNode, startNode.RhinoId, startHintParam, isDCurve, true);
            if (hasTwoHints)
            {
              endHintOpt.CurrentValue = false;
              SetSingleOption(gOpt, startHintOpt, endHintOpt, true, ref startOptIdx, ref endOptIdx);
            }
          }
          // With two spans, this branch runs only if start was saved as off, because otherwise end
          // was just forced off above.
          if (endHintOpt.CurrentValue)
          {
            ToggleEndConstraint(chainNode, endNode.RhinoId, endHintParam, isDCurve, true);
            if (hasTwoHints)
            {
              startHintOpt.CurrentValue = false;
              SetSingleOption(gOpt, startHintOpt, endHintOpt, false, ref startOptIdx, ref endOptIdx);
            }
          }

          // The previous values are kept so that each pass can detect which toggle actually
          // changed; res starts as Option so that the first pass draws the preview and prompts.
          bool oldSHint = startHintOpt.CurrentValue;
          bool oldEHint = endHintOpt.CurrentValue;
          var res = GetResult.Option;
          while (res == GetResult.Option)
          {
            int idx = gOpt.OptionIndex();
            if (idx == startOptIdx && startHintOpt.CurrentValue != oldSHint)
            {
              ToggleStartConstraint(chainNode, startNode.RhinoId, startHintParam, isDCurve, startHintOpt.CurrentValue);
              // With two spans, switching an end on leaves only that end's toggle on offer, and
              // switching it off brings both toggles back.
              if (hasTwoHints)
              {
                if (startHintOpt.CurrentValue)
                {
                  endHintOpt.CurrentValue = false;
                  SetSingleOption(gOpt, startHintOpt, endHintOpt, true, ref startOptIdx, ref endOptIdx);
                }
                else
                  SetDoubleOption(gOpt, startHintOpt, endHintOpt, ref startOptIdx, ref endOptIdx);
              }
            }
            else if (idx == endOptIdx && endHintOpt.CurrentValue != oldEHint)
            {
              ToggleEndConstraint(chainNode, endNode.RhinoId, endHintParam, isDCurve, endHintOpt.CurrentValue);
              if (hasTwoHints)
              { 
                if (endHintOpt.CurrentValue)
                {
                  startHintOpt.CurrentValue = false;
                  SetSingleOption(gOpt, startHintOpt, endHintOpt, false, ref startOptIdx, ref endOptIdx);
                }
                else
                  SetDoubleOption(gOpt, startHintOpt, endHintOpt, ref startOptIdx, ref endOptIdx);
              }
            }

            // The preview is rebuilt from the node after every change, and the values seen here
            // become the baseline for the next comparison.
            conduit.CurveToDraw = chainNode.CreateGeometry(null, "", false);
            oldSHint = startHintOpt.CurrentValue;
            oldEHint = endHintOpt.CurrentValue;
            doc.Views.Redraw();
            res = gOpt.Get();
          }
          // The toggle values are saved even when the prompt is cancelled.
          Settings.SetBool(StartHintSettingsKey, startHintOpt.CurrentValue);
          Settings.SetBool(EndHintSettingsKey, endHintOpt.CurrentValue);

          // Only Cancel abandons the node; pressing Enter (Nothing) falls through with the
          // constraints as currently toggled.
          if (gOpt.Result() == GetResult.Cancel)
          {
            chainNode.LostObjectConnection(doc);
            return Result.Cancel;
          }
        }

      }

      var curve = chainNode.CreateGeometry(null, "", false);
      // If the toggles reversed the generated curve, the constraints are swapped so that start and
      // end keep matching the original direction. This is skipped for isDCurve, where both ends
      // hold the same constraint.
      if (!isDCurve && !GeometryUtility.HaveCurvesSameDirection(originalCurve, curve))
        chainNode.SwapConstraints();

      return Result.Success;
    }

    /// <summary>
    /// PushHint is called in both branches before the constraint changes; switching off writes
    /// Guid.Empty and parameter 0.
    /// </summary>
    static void ToggleStartConstraint(ConstrainedChainNode node, Guid objId, double hintParam, bool isDCurve, bool newValue)
    {
      node.PushHint(objId, hintParam);
      if (newValue)
      {
        node.SetStartConstraint(objId, hintParam);
        if (isDCurve)
          node.SetEndConstraint(objId, hintParam);
      }
      else
      {
        node.SetStartConstraint(Guid.Empty, 0);
        if (isDCurve)
          node.SetEndConstraint(Guid.Empty, 0);
      }
    }

    /// <summary>
    /// Mirrors ToggleStartConstraint with the roles of the start and end constraints exchanged.
    /// </summary>
    static void ToggleEndConstraint(ConstrainedChainNode node, Guid objId, double hintParam, bool isDCurve, bool newValue)
    {
      node.PushHint(objId, hintParam);
      if (newValue)
      {
        node.SetEndConstraint(objId, hintParam);
        if(isDCurve)
          node.SetStartConstraint(objId, hintParam);
      }
      else
      {
        node.SetEndConstraint(Guid.Empty, 0);
        if (isDCurve)
          node.SetStartConstraint(Guid.Empty, 0);
      }
    }

    /// <summary>
    /// Clearing the options renumbers them, so the new indices are returned through ref for the
    /// loop's comparisons.
    /// </summary>
    private static void SetDoubleOption(GetOption gOpt, OptionToggle startHintOpt, OptionToggle endHintOpt, ref int startOptIdx, ref int endOptIdx)
    {
      gOpt.ClearCommandOptions();
      gOpt.SetCommandPrompt(I18n.Tr("Toggle first/last segment"));
      startOptIdx = gOpt.AddOptionToggle("Start", ref startHintOpt);
      endOptIdx = gOpt.AddOptionToggle("End", ref endHintOpt);
    }

    /// <summary>
    /// Only the chosen end's toggle is re-added; the other index is set to -1 so the loop's index
    /// checks cannot select the hidden toggle.
    /// </summary>
    private static void SetSingleOption(GetOption gOpt, OptionToggle startHintOpt, OptionToggle endHintOpt, bool isStartHint, ref int startOptIdx, ref int endOptIdx)
    {
      gOpt.ClearCommandOptions();
      if (isStartHint)
      {
        gOpt.SetCommandPrompt(I18n.Tr("Toggle first segment"));
        startOptIdx = gOpt.AddOptionToggle("Start", ref startHintOpt);
        endOptIdx = -1;
      }
      else
      {
        gOpt.SetCommandPrompt(I18n.Tr("Toggle last segment"));
        endOptIdx = gOpt.AddOptionToggle("End", ref endHintOpt);
        startOptIdx = -1;
      }
    }

    /// <summary>
    /// Counts spans across all hints, e.g. hints with 1 and 2 reference parameters give 3.
    /// </summary>
    static int CountSpan(ChainCurveNode chain)
    {
      int s = 0;
      foreach (var hint in chain.Hints)
      {
        s += hint.RefParam.Count;
      }
      return s;
    }

    /// <summary>
    /// Settings keys that remember the last start and end toggle choices across runs.
    /// </summary>
    const string StartHintSettingsKey = "cchain-start-hint";
    const string EndHintSettingsKey = "cchain-end-hint";
  }
}
