/*
 * Creates combined copies of a named pattern part, one for each chosen grading size. The command
 * asks for a part name and rejects unknown parts, auto parts, and pattern parts whose area is
 * within 0.01 of zero. It then gets the mirror mode and the external and internal allowances,
 * either from a dialog or from command-line options. A MultipleSizesCombiner runs on a background
 * task that is handed to a modal progress dialog. After it completes, each size whose result has
 * at least two curves becomes new Rhino curves, boundary nodes and a new part, and all created
 * parts go into one undo record.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("355cdea7-dc23-4dad-a8b3-e29b0cf0b66d")]
  [CommandStyle(Style.Hidden)]
  public class PartCombineCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Set by the constructor, so it holds the most recently constructed command object.
    /// </summary>
    private static PartCombineCmd _instance;

    ///<summary>The only instance of the PartCombineCmd command.</summary>
    public static PartCombineCmd Instance => _instance;

    public override string EnglishName => "J_CombinePart";
    public PartCombineCmd()
    {
      _instance = this;
    }

    /// <summary>
    /// Settings keys that keep the last mirror choice and external allowance between runs; the
    /// internal allowance is not stored and is read from the part instead.
    /// </summary>
    private const string MirroredKey = "combinepart_mirror";
    private const string AllowanceKey = "combinepart_allowance";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var partManager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));

      var getPartStr = String.Empty;
      using (var gb = new GetString())
      {
        gb.SetCommandPrompt(I18n.Tr("Please specify part name to combine"));

        // Any result other than a typed string, including Enter or Escape, ends the command before
        // anything changes.
        if (gb.Get() != GetResult.String)
        {
          return Result.Cancel;
        }
        getPartStr = gb.StringResult();
      }

      var foundPart = partManager.Get(getPartStr);
      if (foundPart == null)
      {
        RhinoApp.WriteLine(I18n.Tr("No part with that name found!"));
        return Result.Cancel;
      }
      else if (foundPart is AutoPart)
      {
        RhinoApp.WriteLine(I18n.Tr("Cannot combine auto parts"));
        return Result.Cancel;
      }

      var asPatternPart = foundPart as PatternPart;
      if (asPatternPart != null)
      {
        //bail out when area is zero
        if (RhinoMath.EpsilonEquals(asPatternPart.GetArea(), 0.0, 0.01))
        {
          RhinoApp.WriteLine(I18n.Tr("Cannot combine part having area equal to zero."));
          return Result.Cancel;
        }
      }

      var mirrored = Settings.GetBool(MirroredKey, false);
      var extAllowance = Settings.GetDouble(AllowanceKey, 0.0);
      var intAllowance = asPatternPart.Properties[PatternPart.AllowancePropName].ToDouble(0.0);


      var sizeNames = new List<string>();
      var gradeProcessor = IxdeTo.Grade.GradeProcessor.FromDoc(doc);
      // Only the interactive dialog supplies checked sizes; the scripted branch leaves sizeNames
      // empty, so the fallback below picks the size.
      if (mode == RunMode.Interactive)
      {
        using (var dlg = new CombinePartDialog(mirrored, extAllowance, intAllowance, gradeProcessor))
        {
          if (!dlg.ShowModalEto())
          {
            return Result.Cancel;
          }
          sizeNames = dlg.CheckedSizes;
          mirrored = dlg.Mirrored;
          extAllowance = dlg.ExtAllowance;
          intAllowance = dlg.IntAllowance;
        }
      }
      else
      {
        using (var go = new GetOption())
        {
          // AcceptNothing lets Enter finish with the current values. Each option pick returns
          // GetResult.Option and loops back to Get, so only a non-option result ends the prompt.
          go.AcceptNothing(true);

          var mirrorToggle = new OptionToggle(mirrored, "Rotated", "Mirrored");
          go.AddOptionToggle("Mode", ref mirrorToggle);

          // Both allowances are limited to the range 0.0 to 50.0 on the command line.
          var extAllowanceDouble = new OptionDouble(extAllowance, 0.0, 50.0);
          go.AddOptionDouble("ExtAllowance", ref extAllowanceDouble);

          var intAllowanceDouble = new OptionDouble(intAllowance, 0.0, 50.0);
          go.AddOptionDouble("IntAllowance", ref intAllowanceDouble);

          var result = go.Get();
          while (result == GetResult.Option)
          {
            result = go.Get();
          }

          // Only an explicit cancel aborts; finishing with nothing keeps the option values as set.
          if (result == GetResult.Cancel)
          {
            return Result.Cancel;
          }

          mirrored = mirrorToggle.CurrentValue;
          extAllowance = extAllowanceDouble.CurrentValue;
          intAllowance = intAllowanceDouble.CurrentValue;
        }
      }

      // The chosen values are stored before combining, so they persist even if the combine is
      // cancelled afterwards.
      Settings.SetBool(MirroredKey, mirrored);
      Settings.SetDouble(AllowanceKey, extAllowance);

      // With no size chosen, the combine runs once for the grading table's sample size, or for an
      // empty size name when the document has no table.
      if (sizeNames.Count == 0)
      {
        sizeNames.Add(gradeProcessor.Table == null ? String.Empty : gradeProcessor.Table.SampleSizeName);
      }

      var bgTask = default(System.Threading.Tasks.Task);

      bool hasBeenCancelled = false;
      var combiner = new MultipleSizesCombiner(doc, asPatternPart, sizeNames, mirrored, extAllowance, intAllowance);

      var curvesDict = new Dictionary<string, List<Curve>>();

      CancellationTokenSource tokenSource;
      using (var dialog = new BlockingCombinerDialog(foundPart.Name, sizeNames.Count == 1))
      {
        dialog.ProgressBar.MaxValue = sizeNames.Count;
        tokenSource = new CancellationTokenSource();
        var ct = tokenSource.Token;
        // The task is created but not started here; it is handed to the dialog together with the
        // token source. Because curvesDict is reassigned inside the lambda, it is read only after
        // the dialog closes.
        bgTask = new System.Threading.Tasks.Task(() =>
        {
          curvesDict = combiner.CombineAll(tokenSource, dialog.ProgressBar);
        }, ct);
        dialog.BackgroundTask = bgTask;
        dialog.TokenSource = tokenSource;

        dialog.ShowModalEto();
        // Any termination status other than RunToCompletion ends the command before any object or
        // part is created.
        if (dialog.TaskStatus != BlockingDialog.TerminationStatus.RunToCompletion)
        {
          hasBeenCancelled = true;
        }
      }

      if (hasBeenCancelled)
      {
        return Result.Cancel;
      }

      foundPart.IsActive = false;
      var issuesFound = false;
      var undoData = new List<PartEditCmd.PatternEditData>();
      foreach (var kv in curvesDict)
      {
        // A size whose result is null or has fewer than two curves is skipped and reported once.
        // For example, with sizes S, M and L where M yields one curve, only S and L get parts.
        if (kv.Value == null || kv.Value.Count < 2)
        {
          issuesFound = true;
          continue;
        }

        PartEditCmd.PatternEditData patternEdit;
        CreateCombinedPart(doc, getPartStr, kv.Key, kv.Value, out patternEdit);
        undoData.Add(patternEdit);
      }

      if (issuesFound)
      {
        RhinoApp.WriteLine(I18n.Tr("It was not possible to combine some parts"));
      }

      // One undo record holds every created part, so a single undo removes the parts for all
      // sizes.
      RegisterUndo(doc, "Undo combined parts creation", undoData);
      doc.Views.Redraw();

      return Result.Success;
    }

    /// <summary>
    /// Adds each curve to the document, acquires a node for it, and wraps it in a boundary node
    /// hinted at the curve's domain start. Only boundary nodes that evaluate are registered,
    /// brought to front and added to the new part. Returns false as soon as an added curve cannot
    /// be found again, leaving partData at its default.
    /// </summary>
    private bool CreateCombinedPart(RhinoDoc doc, string originalPartName, string size, List<Curve> curves, out PartEditCmd.PatternEditData partData)
    {
      partData = default(PartEditCmd.PatternEditData);

      var processedNodes = new List<PatternNode>();
      foreach (var crv in curves)
      {
        var objGuid = doc.Objects.AddCurve(crv);
        var rhObj = doc.Objects.Find(objGuid);
        if (rhObj == null)
        {
          return false;
        }

        NodeRegistry.AcquireNode(doc, rhObj, false);

        var bnd = BoundaryNode.Create(doc);
        bnd.PushHint(objGuid, crv.Domain.Min);
        if (bnd.EvaluateNode(String.Empty))
        {
          NodeRegistry.RegisterNode(bnd, false);
          Utility.BringToFront(doc, bnd);
          processedNodes.Add(bnd);
        }
      }

      var partManager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
      // The new part is derived from the original part's name and the size being combined.
      var newPart = partManager.CreateCombinedFromPart(originalPartName, size);
      foreach (var node in processedNodes)
      {
        newPart.AddNode(node);
      }

      // The snapshot records the name, nodes, properties and semantic that UndoRedo uses to
      // restore the part.
      partData = new PartEditCmd.PatternEditData(newPart);
      return true;
    }

    /// <summary>
    /// Undo removes every created part by its recorded name. Redo re-adds the recorded nodes,
    /// properties and semantic to each stored part object before adding it back to the manager. The
    /// Rhino curves themselves are not touched here.
    /// </summary>
    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      var partManager = PartManager.AcquireFromDoc(doc);
      var data = (List<PartEditCmd.PatternEditData>)tag;
      if (!isRedo)
      {
        foreach (var d in data)
        {
          partManager.Remove(d.Name);
        }
      }
      else
      {
        foreach (var d in data)
        {
          var part = d.Part;
          foreach (var node in d.Nodes)
          {
            part.AddNode(node);
          }
          foreach (var key in d.Properties)
          {
            part.Properties.Set(key, d.Properties[key]);
          }
          part.SetSemantic(d.Semantic);
          partManager.Add(part);
        }
      }
    }
  }
}
