/*
 * Loads a size table, and optionally grade centers, from a .jgt file into the document's grade
 * processor, with undo support. SafeRun first serializes the current processor into a byte buffer
 * and snapshots every active base curve. The file name and center option come from a file dialog
 * and a message box, or from a string prompt when scripted. When centers are loaded, the processor
 * is cleared and each base curve gets an empty simple rule, which is snapshotted again. The
 * processor is then serialized a second time for redo.
 */
namespace FenreRio;

using IxdeTo;
using IxdeTo.Grade;
using global::FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using static IxdeTo.I18n;

/// <summary>
/// The command to load grading info (size table and grade centers) from a .jgt file.
/// </summary>
[Guid("9e19334b-ea13-4910-8cbd-7ce14985bc00")]
public class LoadGradingInfoCmd : ExceptionSafeCommand
{
  private static LoadGradingInfoCmd? _instance;
  public LoadGradingInfoCmd()
  {
    _instance = this;
  }

  /// <summary>
  /// Gets the current instance of the command.
  /// </summary>
  public static LoadGradingInfoCmd? Instance => _instance;

  /// <inheritdoc/>
  public override string EnglishName => "J_LoadGradingInfo";

  /// <inheritdoc/>
  protected override string? CommandContextHelpUrl =>
    Path.Combine(IxdeTo.Utility.DocPath, "Grade", "gradetable.html#save_load");

  /// <inheritdoc/>
  protected override Result SafeRun(RhinoDoc doc, RunMode mode)
  {
    string? inputFile = null;
    bool reloadCenters = true;
    var oldProc = GradeProcessor.FromDoc(doc);
    // A fixed 102400-byte buffer; the state after loading uses a buffer of the same size.
    byte[] oldMem = new byte[102400];

    var pairs = NodeRegistry.GetAllActive<BaseCurveNode>(IxdeTo.Utility.GetIdFromDoc(doc));
    List<Snapshot> baseSnapShots = [];
    using (var writer = PatternWriter.FromMemory(oldMem))
    {
      oldProc.Write(writer);
    }

    // Taken before any change, these snapshots become the undo state for every base curve.
    for (int i = 0; i < pairs.Count; i++)
    {
      var node = pairs[i] as BaseCurveNode;
      baseSnapShots.Add(Snapshot.Create(node!));
    }

    if (mode == RunMode.Interactive)
    {
      OpenFileDialog fileDlg = new();
      fileDlg.Filter = "Zalmedex grading table|*.jgt";
      bool showResult = fileDlg.ShowOpenDialog();
      // FileName is read before the result check; on cancel the command returns without using it.
      inputFile = fileDlg.FileName;
      if (!showResult)
      {
        return Result.Cancel;
      }

      reloadCenters = Dialogs.ShowMessage(Tr("Add also grading centers?"),
        Tr("Load grading table option"), ShowMessageButton.YesNo,
        ShowMessageIcon.Question) == ShowMessageResult.Yes;
    }
    else
    {
      OptionToggle yesNo = new(false, "No", "Yes");
      using GetString getFileName = new();
      getFileName.SetCommandPrompt("Set the input file");
      getFileName.AddOptionToggle("LoadCenters", ref yesNo);

      var result = getFileName.Get();
      // An option click only flips the LoadCenters toggle and prompts again; any other result
      // leaves the loop.
      while (result == GetResult.Option)
      {
        result = getFileName.Get();
      }

      if (result != GetResult.String)
      {
        return Result.Cancel;
      }

      inputFile = getFileName.StringResult();
      reloadCenters = yesNo.CurrentValue;
    }

    // Both modes reach this check, so the name must point to an existing file.
    if (string.IsNullOrEmpty(inputFile) || !File.Exists(inputFile))
    {
      RhinoApp.WriteLine(Tr("Please enter a valid file name"));
      return Result.Cancel;
    }

    List<Snapshot> resetSnapshots = [];
    var proc = oldProc;
    if (reloadCenters)
    {
      // With centers loaded, the processor returned by ClearAndRestore is used; otherwise the
      // current one receives the file's data.
      proc = GradeProcessor.ClearAndRestore(doc);
    }

    using (var reader = new PatternReader(inputFile))
    {
      proc!.Read(reader, reloadCenters, true);
      if (reloadCenters)
      {
        foreach (var node in pairs)
        {
          var baseCrv = node as BaseCurveNode;
          // Each base curve gets an empty SimpleAnchorRule and an empty grade-like group, and the
          // result is snapshotted for redo.
          _ = baseCrv!.AssignGradeAnchorRule(proc, new SimpleAnchorRule());
          baseCrv.GradeLikeGroup = "";
          resetSnapshots.Add(Snapshot.Create(baseCrv));
        }

        doc.Views.Redraw();
      }
    }

    byte[] newMem = new byte[102400];
    using (var writer = PatternWriter.FromMemory(newMem))
    {
      proc!.Write(writer);
    }

    PatternUtility.ClearAllGradedCaches(doc);
    GradeTablePanel.Refresh();
    // The tuple order (old buffer, old snapshots, new buffer, new snapshots) must match the cast
    // in UndoRedo.
    RegisterUndo(doc, "Load grading info", Tuple.Create(oldMem, baseSnapShots, newMem, resetSnapshots));
    return Result.Success;
  }

  protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
  {
    (var oldMem, var baseSnapShots, var newMem, var newSnapShots) =
      (tag as Tuple<byte[], List<Snapshot>, byte[], List<Snapshot>>)!;
    // Both directions start from a cleared processor and read a whole buffer with the center flag
    // set.
    var proc = GradeProcessor.ClearAndRestore(doc);
    if (!isRedo)
    {
      GradedLinePinningConduit.UnpinAll(doc);
      using (var reader = PatternReader.FromMemory(oldMem))
      {
        proc!.Read(reader, true, false);
      }

      for (int i = 0; i < baseSnapShots.Count; i++)
      {
        baseSnapShots[i].Restore();
        // Each snapshot is retaken after restoring, so the list holds current snapshots for the
        // next undo or redo.
        baseSnapShots[i] = Snapshot.Create(baseSnapShots[i].Node);
      }
    }
    else
    {
      using (var reader = PatternReader.FromMemory(newMem))
      {
        proc!.Read(reader, true, false);
      }

      for (int i = 0; i < newSnapShots.Count; i++)
      {
        newSnapShots[i].Restore();
        newSnapShots[i] = Snapshot.Create(newSnapShots[i].Node);
      }
    }

    GradeTablePanel.Refresh();
  }
}
