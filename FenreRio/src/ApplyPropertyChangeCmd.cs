/*
 * Applies a property collection that is handed over through PrepareCommand before the command
 * runs. Evaluating the collection produces the undo snapshots. Each node then gets a redo snapshot
 * and is selected. The pending collection is cleared after a successful apply, so a run without
 * PrepareCommand only redraws.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace FenreRio
{
  [CommandStyle(Style.ScriptRunner | Style.DoNotRepeat)]
  [SuppressMessage("Microsoft.Interoperability", "CA1408:DoNotUseAutoDualMapForDllImport")]
  [System.Runtime.InteropServices.Guid("ade785cd-d5b7-459d-912f-f41a95db7020")]
  public class ApplyPropertyChangeCmd : NodeEditCommand
  {
    /// <summary>
    /// Holds the pending collection. Null means there is nothing to apply.
    /// </summary>
    IxdeTo.DependantNode.NodePropertyCollection m_propertiesToApply;
    static ApplyPropertyChangeCmd _instance;

    public ApplyPropertyChangeCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the ApplyPropertyChange command.</summary>
    public static ApplyPropertyChangeCmd Instance => _instance;

    public override string EnglishName => "J_ApplyPropertyChange";

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      if (m_propertiesToApply != null)
      {
        List<Snapshot> snapshots = m_propertiesToApply.EvaluateAll();
        // A null result means evaluation failed. The command returns Failure and keeps the
        // collection pending.
        if (snapshots == null)
        {
          RhinoApp.WriteLine(I18n.Tr("Cannot validate entities with the given data"));
          return Result.Failure;
        }
        // The snapshots from EvaluateAll become the undo state directly, instead of being filled
        // per node.
        UndoSnapshot = snapshots;
        foreach (IxdeTo.DependantNode n in m_propertiesToApply.Nodes)
        {
          FillRedoSnapshot(n);
          doc.Objects.Select(n.RhinoId);
        }

        m_propertiesToApply = null;
      }
      doc.Views.Redraw();
      return Result.Success;
    }

    internal void PrepareCommand(IxdeTo.DependantNode.NodePropertyCollection propCollection)
    {
      m_propertiesToApply = propCollection;
    }
  }
}
